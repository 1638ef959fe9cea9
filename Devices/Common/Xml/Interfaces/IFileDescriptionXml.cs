/*
 * Read-only description text with a list of ICustomizationXml entries.
 */
using System.Collections.Generic;

namespace Devices.Common.Xml.Interfaces
{
    public interface IFileDescriptionXml
    {
        string Text { get; }
        IList<ICustomizationXml> Customizations { get; }
    }
}
