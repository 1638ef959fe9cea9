/*
 * Holds one deserialized MenuWizard document and exposes its Menu element. Parse must succeed
 * first. Without a document or menu, the getters default to Text "", UID -1, ItemCount 0, Exit
 * false and MenuItems null. Unlike the cached lists in the other wrappers, MenuItems builds a
 * fresh list on every read.
 */
namespace Devices.Common.Xml
{
    using System.Collections.Generic;

    using global::Devices.Common.Models;
    using global::Devices.Common.Xml;
    using global::Devices.Common.Xml.Interfaces;

    public class MenuWizardXml : IMenuWizardXml
    {
        private MenuWizard _menuWizard;

        /// <summary>
        /// True only when deserialization produced an object. Null or empty input returns false and
        /// keeps any earlier document.
        /// </summary>
        public bool Parse(string xml)
        {
            bool ret = false;
            if (!string.IsNullOrEmpty(xml))
            {
                _menuWizard = XMLFileInteractions<MenuWizard>.GetXMLObjectsFromString(xml);

                if (_menuWizard != null)
                {
                    ret = true;
                }
            }
            return ret;
        }

        public string Text
        {
            get 
            {
                string ret = "";
                if (_menuWizard != null)
                {
                    if (_menuWizard.Menu != null)
                    {
                        if (_menuWizard.Menu.Text != null)
                        {
                            ret = _menuWizard.Menu.Text;
                        }
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Defaults to -1 rather than 0 when no menu is loaded.
        /// </summary>
        public int UID
        {
            get 
            {
                int ret = -1;
                if (_menuWizard != null)
                {
                    if (_menuWizard.Menu != null)
                    {
                        ret = _menuWizard.Menu.UID;
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Returns the stored ItemCount value from the menu, not the number of entries in
        /// MenuItems.
        /// </summary>
        public int ItemCount
        {
            get 
            {
                int ret = 0;
                if (_menuWizard != null)
                {
                    if (_menuWizard.Menu != null)
                    {
                        ret = _menuWizard.Menu.ItemCount;
                    }
                }
                return ret;
            }
        }
        
        public bool Exit
        {
            get
            {
                bool ret = false;
                if (_menuWizard != null)
                {
                    if (_menuWizard.Menu != null)
                    {
                        ret = _menuWizard.Menu.Exit;
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Null when the MenuItems element is absent, and an empty list when it is present but has
        /// no entries. Each read returns a new list, so changes to one result do not appear in the
        /// next.
        /// </summary>
        public IList<IMenuItemXml> MenuItems
        {
            get
            {
                IList<IMenuItemXml> ret = null;
                if (_menuWizard != null)
                {
                    if (_menuWizard.Menu != null)
                    {
                        if (_menuWizard.Menu.MenuItems != null)
                        {
                            ret = new List<IMenuItemXml>();

                            foreach (MenuItemElement menuItemElement in _menuWizard.Menu.MenuItems)
                            {
                                ret.Add(new MenuItemXml(menuItemElement.ItemEnum, menuItemElement.Text));
                            }
                        }
                    }
                }
                return ret;
            }
        }
    }
}
