/*
 * Read-only wizard menu: text, UID, item count, exit flag and a list of IMenuItemXml entries.
 */
using System.Collections.Generic;

namespace Devices.Common.Xml.Interfaces
{
    public interface IMenuWizardXml
    {
        string Text { get; }
        int UID { get; }
        int ItemCount { get; }
        bool Exit { get; }
        IList<IMenuItemXml> MenuItems { get; }
    }
}
