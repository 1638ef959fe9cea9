namespace Ignition.Core.ViewModels
{
    /// <summary>
    /// The device information bar: part number, firmware version and serial.
    /// </summary>
    public class DeviceInfoViewModel : PropertyChangedBase
    {
        private string _PartNumber;
        private string _FirmwareVersion;
        private string _Serial;

        public string PartNumber { get => _PartNumber; set => Set(ref _PartNumber, value); }
        public string FirmwareVersion { get => _FirmwareVersion; set => Set(ref _FirmwareVersion, value); }
        public string Serial { get => _Serial; set => Set(ref _Serial, value); }
    }
}
