/*
 * Lets a GearMenuViewModel open and close this control's context menu through the callbacks it is
 * given.
 */
using System.Windows;
using System.Windows.Controls;
using Ignition.Core.ViewModels;

namespace Ignition.Views
{
    /// <summary>
    /// Interaction logic for GearMenuView.xaml
    /// </summary>
    public partial class GearMenuView : UserControl
    {
        public GearMenuView()
        {
            InitializeComponent();
            // The callbacks are attached on Loaded, when the DataContext is in place, and only
            // when it is a GearMenuViewModel. Opening sets this control as the placement target so
            // the menu appears beside it.
            Loaded += (_, __) =>
            {
                if (DataContext is GearMenuViewModel vm)
                {
                    vm.ShowGearMenuHandler = () =>
                    {
                        ContextMenu.PlacementTarget = this;
                        ContextMenu.Visibility = Visibility.Visible;
                        ContextMenu.IsOpen = true;
                    };
                    vm.HideGearMenuHandler = () => ContextMenu.IsOpen = false;
                }
            };
        }
    }
}
