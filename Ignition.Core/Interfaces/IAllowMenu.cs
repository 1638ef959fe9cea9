namespace Ignition.Core.Interfaces
{
    /// <summary>
    /// Marks a screen during which the gear menu may be used.
    /// </summary>
    public interface IAllowMenu
    {
    }
}
