/*
 * Lets the gear menu view model open and close this control's context menu by giving it two
 * delegates that act on the menu directly.
 */
using System.Windows;
using Ignition.Helpers;
using System.Windows.Interop;
using Ignition.Core.ViewModels;

namespace Ignition.Views
{
    /// <summary>
    /// Interaction logic for GearMenuView.xaml
    /// </summary>
    public partial class GearMenuView
    {
        public GearMenuView()
        {
            InitializeComponent();
            // The data context is read on Loaded rather than in the constructor; with a data
            // context of any other type no delegates are set.
            Loaded += (_, __) =>
            {
                var dataContext = DataContext as GearMenuViewModel;
                if (dataContext != null)
                {
                    dataContext.ShowGearMenuHandler = () =>
                    {
                        // Anchoring to this control places the menu next to the gear.
                        ContextMenu.PlacementTarget = this;
                        ContextMenu.Visibility = Visibility.Visible;
                        ContextMenu.IsOpen = true;
                    };
                    dataContext.HideGearMenuHandler = () =>
                    {
                        ContextMenu.IsOpen = false;
                    };
                }
            };
        }
    }
}
