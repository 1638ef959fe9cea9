/*
 * Carries one device log entry as four settable values, which either constructor fills.
 */
namespace Ignition.Core.Models
{
    /// <summary>
    /// A log entry about one device, sent to the update service's log.
    /// </summary>
    public class SimpleMessageClass
    {
        public SimpleMessageClass(string serialNumber, string message, string[] details, string status)
        {
            SerialNumber = serialNumber;
            Message = message;
            Details = details;
            Status = status;
        }

        /// <summary>
        /// Takes the message before the serial number, the reverse of the main constructor's order,
        /// and leaves Details null.
        /// </summary>
        public SimpleMessageClass(string message, string serialNumber, string status)
            : this(serialNumber, message, null, status)
        {
        }

        public string SerialNumber { get; set; }
        public string Message { get; set; }
        public string[] Details { get; set; }
        public string Status { get; set; }
    }
}
