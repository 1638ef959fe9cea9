/*
 * Wraps one deserialized FileSlotCustomization and exposes its type, manufacturer, model and
 * subtype as strings. FileDescriptionXml.Customizations creates one instance per customization
 * entry. Every getter returns an empty string when the wrapped object is null. Manufacturer, Model
 * and Subtype also fall back to empty when their nested element is missing, while Type is passed
 * through exactly as stored.
 */
namespace Devices.Common.Xml
{
    using global::Devices.Common.Models;
    using global::Devices.Common.Xml;
    using global::Devices.Common.Xml.Interfaces;

    public class CustomizationXml : ICustomizationXml
    {
        /// <summary>
        /// May be null. Each getter checks it first, so a wrapper built around null still answers
        /// with empty strings.
        /// </summary>
        private FileSlotCustomization _fileSlotCustomization;

        public CustomizationXml(FileSlotCustomization fileSlotCustomization)
        {
            _fileSlotCustomization = fileSlotCustomization;
        }

        public string Type
        {
            get
            {
                string ret = "";
                if (_fileSlotCustomization != null)
                {
                    ret = _fileSlotCustomization.Type;
                }
                return ret;
            }
        }

        public string Manufacturer
        {
            get
            {
                string ret = "";
                if (_fileSlotCustomization != null)
                {
                    // The nested element is absent when the XML has no such child, so it is
                    // checked before its Text is read.
                    if (_fileSlotCustomization.Manufacturer != null)
                    {
                        ret = _fileSlotCustomization.Manufacturer.Text;
                    }
                }
                return ret;
            }
        }

        public string Model
        {
            get
            {
                string ret = "";
                if (_fileSlotCustomization != null)
                {
                    if (_fileSlotCustomization.Model != null)
                    {
                        ret = _fileSlotCustomization.Model.Text;
                    }
                }
                return ret;
            }
        }
        
        public string Subtype
        {
            get
            {
                string ret = "";
                if (_fileSlotCustomization != null)
                {
                    if (_fileSlotCustomization.Subtype != null)
                    {
                        ret = _fileSlotCustomization.Subtype.Text;
                    }
                }
                return ret;
            }
        }
    }
}
