using System.ComponentModel;
#region IDiscreteValueViewModel
namespace Common.Interfaces
{
    ///<summary>
    /// Interface representing a discrete value that changes over time
    ///</summary>
    public interface IDiscreteValueViewModel<T> : INotifyPropertyChanged
    {
        /// <summary>
        /// The current value of the discrete value
        /// </summary>
        T CurrentValue { get; set; }

        /// <summary>
        /// Timestamp (if the value is being displayed over time)
        /// </summary>
        float CurrentTimestamp { get; set; }

    }
}
#endregion IDiscreteValueViewModel
