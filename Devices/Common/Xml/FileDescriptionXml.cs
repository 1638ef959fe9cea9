/*
 * Wraps one FileSlotDataDescription and exposes its text and its customizations. Text returns
 * empty when the wrapped object is null. Customizations is built on first access as a list of
 * CustomizationXml, one per entry, then cached. The list is never null, only possibly empty.
 */
namespace Devices.Common.Xml
{
    using System.Collections.Generic;

    using global::Devices.Common.Models;
    using global::Devices.Common.Xml;
    using global::Devices.Common.Xml.Interfaces;

    public class FileDescriptionXml : IFileDescriptionXml
    {
        private FileSlotDataDescription _fileSlotDataDescription;

        /// <summary>
        /// Null means not yet built. Once built, the same list is returned on every later access.
        /// </summary>
        private IList<ICustomizationXml> _customizationXmlList;

        public FileDescriptionXml(FileSlotDataDescription fileSlotDataDescription)
        {
            _fileSlotDataDescription = fileSlotDataDescription;
            _customizationXmlList = null;
        }

        public string Text
        {
            get
            {
                string ret = "";
                if (_fileSlotDataDescription != null)
                {
                    ret = _fileSlotDataDescription.Text;
                }
                return ret;
            }
        }

        public IList<ICustomizationXml> Customizations
        {
            get
            {
                // The list is assigned before the null checks, so a null description or a missing
                // Customizations collection still yields an empty list.
                if (_customizationXmlList == null)
                {
                    _customizationXmlList = new List<ICustomizationXml>();

                    if (_fileSlotDataDescription != null)
                    {
                        if (_fileSlotDataDescription.Customizations != null)
                        {
                            if (_fileSlotDataDescription.Customizations.Count > 0)
                            {
                                foreach (FileSlotCustomization fileSlotCustomization in _fileSlotDataDescription.Customizations)
                                {
                                    _customizationXmlList.Add(new CustomizationXml(fileSlotCustomization));
                                }
                            }
                        }
                    }
                }

                return _customizationXmlList;
            }
        }
    }
}
