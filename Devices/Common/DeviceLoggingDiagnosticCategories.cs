using Common;
using Common.Interfaces;

namespace Devices.Common
{
    public static class DeviceLoggingDiagnosticCategories
    {
        public const string ProtocolStreamReaderProperties = "dev_rd_props";            
        public const string ProtocolToolkit = "dev_tkit";
        public const string ProtocolToolkitL2 = "dev_tkit2";
        public const string ProtocolCoordinator = "Device.Coordinator";
        public const string PROGRAMMER = "Device.Programmer";
        public const string RAW_READ = "Device.RawRead";
        public const string RAW_READ_SMALL = "Device.RawReadSmall";
        public const string RAW_WRITE = "Device.RawWrite";
        public const string RAW_WRITE_SMALL = "Device.RawWriteSmall";
        public const string READ_THREAD = "Device.ReadThread";
        public const string CONNECTIONS = "Device.Connections";
        public const string DEVICE_AUTHENTICATION = "Device.Authentication";
        public const string MESSAGE_PARSING = "Device.MessageParsing";

        /// <summary> Global override (if exists) TimeoutManager config disableAll var is set to true </summary>
        public const string DISABLE_TIMEOUTS = "Devices.Common_DisableTimeouts";

        /// <summary> Number of Bytes per raw I/O log message sent to the log file </summary>
        public static int RawLogSmallSize
        {
            // this is not really a category per se but it is a setting needed by the categories above
            get { return int.Parse(DILocator.Instance.One<IApplicationSettingsReader>().GetSetting("Diag_" + "Device.RawLogSmallSize") ?? "64"); }
        }
    }
}
