/*
 * Write-only properties through which work reports title, message and progress.
 */
namespace Ignition.Core.Interfaces
{
    public interface IShowsProgress
    {
        string Title { set; }
        string Message { set; }
        int Progress { set; }
    }
}
