/*
 * Passes each button click to the GetDeviceBrandViewModel in the clicked button's DataContext,
 * keeping no state itself.
 */
using Ignition.Core.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Ignition.Views
{
    /// <summary>
    /// Interaction logic for GetDeviceBrandView.xaml
    /// </summary>
    public partial class GetDeviceBrandView : UserControl
    {
        public GetDeviceBrandView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Throws if the DataContext is null or not a GetDeviceBrandViewModel, because the result
        /// is cast and called directly.
        /// </summary>
        private void PritatiaButtonClick_Click(object sender, RoutedEventArgs e)
        {
            ((GetDeviceBrandViewModel)(sender as FrameworkElement).DataContext).Ok();
        }

        private void NotPritatia_Click(object sender, RoutedEventArgs e)
        {
            ((GetDeviceBrandViewModel)(sender as FrameworkElement).DataContext).UserSaysNo();
        }
    }
}
