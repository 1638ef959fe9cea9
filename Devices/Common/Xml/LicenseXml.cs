/*
 * Immutable holder for the credit counts that DeviceInfoXml.License has already parsed. By that
 * point, missing or unparsable values have become 0.
 */
namespace Devices.Common.Xml
{
    using global::Devices.Common.Xml.Interfaces;

    public class LicenseXml : ILicenseXml
    {
        private int _creditsAvailable;

        private int _creditsused;

        public LicenseXml(int creditsAvailable, int creditsUsed)
        {
            _creditsAvailable = creditsAvailable;
            _creditsused = creditsUsed;
        }

        public int CreditsAvailable
        {
            get { return _creditsAvailable; }
        }

        public int CreditsUsed
        {
            get { return _creditsused; }
        }
    }
}
