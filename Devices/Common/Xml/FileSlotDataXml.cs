/*
 * Wraps one FileSlotData and exposes its name, checksum and software level. Missing data gives an
 * empty string or 0. FileDescription is created lazily and cached. When the wrapped data is null,
 * FileDescription wraps null as well, so callers always get a non-null description object whose
 * values are empty.
 */
namespace Devices.Common.Xml
{
    using global::Devices.Common.Models;
    using global::Devices.Common.Xml;
    using global::Devices.Common.Xml.Interfaces;

    public class FileSlotDataXml : IFileSlotDataXml
    {
        private FileSlotData _fileSlotData;

        /// <summary>
        /// Null until FileDescription is first read, then reused.
        /// </summary>
        private IFileDescriptionXml _fileDescriptionXml;

        public FileSlotDataXml(FileSlotData fileSlotData)
        {
            _fileSlotData = fileSlotData;
            _fileDescriptionXml = null;
        }

        public string Name
        {
            get
            {
                string ret = "";
                if (_fileSlotData != null)
                {
                    ret = _fileSlotData.Name;
                }
                return ret;
            }
        }

        public int Checksum
        {
            get
            {
                int ret = 0;
                if (_fileSlotData != null)
                {
                    ret = _fileSlotData.Checksum;
                }
                return ret;
            }
        }

        public string SoftwareLevel
        {
            get
            {
                string ret = "";
                if (_fileSlotData != null)
                {
                    ret = _fileSlotData.SoftwareLevel;
                }
                return ret;
            }
        }

        public IFileDescriptionXml FileDescription
        {
            get
            {
                if (_fileDescriptionXml == null)
                {
                    // Default wrapper over null, replaced below when data exists.
                    // FileDescriptionXml itself copes with a null Description, so no further check
                    // is needed.
                    _fileDescriptionXml = new FileDescriptionXml(null);

                    if (_fileSlotData != null)
                    {
                        _fileDescriptionXml = new FileDescriptionXml(_fileSlotData.Description);
                    }
                }

                return _fileDescriptionXml;
            }
        }
    }
}
