/*
 * The Exit button calls Ok on the ExitApplicationViewModel in its DataContext, cast directly, so
 * any other DataContext type throws InvalidCastException.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ignition.Views
{

    /// <summary>
    /// Interaction logic for ExitApplicationView.xaml
    /// </summary>
    public partial class ExitApplicationView : UserControl
    {
        public ExitApplicationView()
        {
            InitializeComponent();
        }

        private void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ((Core.ViewModels.ExitApplicationViewModel)(sender as FrameworkElement).DataContext).Ok();
        }
    }
}
