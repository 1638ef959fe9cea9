using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using Ignition.Core.Utilities;

namespace Ignition.Core.ViewModels
{
    /// <summary>
    /// The gear menu: its items and the name of the user who is logged in. One instance serves the
    /// main view model and the menu view.
    /// </summary>
    [Export(typeof(GearMenuViewModel))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class GearMenuViewModel : PropertyChangedBase
    {
        private string _UserName;

        public ObservableCollection<MenuItem> MenuItems { get; } = new ObservableCollection<MenuItem>();

        public string UserName { get => _UserName; set => Set(ref _UserName, value); }

        public string UserGuid { get; set; }

        public void InitializeMenu(IEnumerable<MenuItem> items)
        {
            MenuItems.Clear();
            foreach (var item in items)
            {
                MenuItems.Add(item);
            }
        }
    }
}
