/*
 * Immutable pair of an item enum value and display text. MenuWizardXml.MenuItems creates one for
 * each menu item element.
 */
namespace Devices.Common.Xml
{
    using global::Devices.Common.Xml.Interfaces;

    public class MenuItemXml : IMenuItemXml
    {
        private int _itemEnum;

        private string _text;

        public MenuItemXml(int itemEnum, string text)
        {
            _itemEnum = itemEnum;
            _text = text;
        }

        public int ItemEnum
        {
            get { return _itemEnum; }
        }

        public string Text
        {
            get { return _text; }
        }
    }
}
