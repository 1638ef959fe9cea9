/*
 * Wraps one FileSlot and exposes its number, enabled flag, file id and best-match flag. These
 * default to 0 or false when the slot is null. FileSlotData is built lazily and cached, falling
 * back to a wrapper over null. The chain FileSlotData, FileDescription, Customizations therefore
 * never yields null, even for a slot with no data.
 */
namespace Devices.Common.Xml
{
    using global::Devices.Common.Models;
    using global::Devices.Common.Xml;
    using global::Devices.Common.Xml.Interfaces;

    public class FileSlotXml : IFileSlotXml
    {
        private FileSlot _fileSlot;

        /// <summary>
        /// Null until FileSlotData is first read, then reused.
        /// </summary>
        private IFileSlotDataXml _fileSlotDataXml;

        public FileSlotXml(FileSlot fileSlot)
        {
            _fileSlot = fileSlot;
            _fileSlotDataXml = null;
        }

        public int Number
        {
            get
            {
                int ret = 0;
                if (_fileSlot != null)
                {
                    ret = _fileSlot.Number;
                }
                return ret;
            }
        }

        public bool Enabled
        {
            get
            {
                bool ret = false;
                if (_fileSlot != null)
                {
                    ret = _fileSlot.Enabled;
                }
                return ret;
            }
        }

        /// <summary>
        /// Exposed as FileID but read from the model's FID member.
        /// </summary>
        public int FileID
        {
            get
            {
                int ret = 0;
                if (_fileSlot != null)
                {
                    ret = _fileSlot.FID;
                }
                return ret;
            }
        }

        public bool IsBestMatch
        {
            get
            {
                bool ret = false;
                if (_fileSlot != null)
                {
                    ret = _fileSlot.IsBestMatch;
                }
                return ret;
            }
        }

        public IFileSlotDataXml FileSlotData
        {
            get
            {
                // A null slot, or a slot without FileSlotData, leaves the placeholder
                // FileSlotDataXml(null), whose getters return empty or 0.
                if (_fileSlotDataXml == null)
                {
                    _fileSlotDataXml = new FileSlotDataXml(null);

                    if (_fileSlot != null)
                    {
                        if (_fileSlot.FileSlotData != null)
                        {
                            _fileSlotDataXml = new FileSlotDataXml(_fileSlot.FileSlotData);
                        }
                    }
                }

                return _fileSlotDataXml;
            }
        }
    }
}
