#region IInputBindingManager
namespace Common.Interfaces
{
    /// <summary>
    /// Interface for objects that manage input bindings to commands
    /// </summary>
    public interface IInputBindingManager
    {
        void AddCommandMapping( string commandName, string binding );
    }
}
#endregion IInputBindingManager
