/*
 * Forwards the drive picker's choice and its OK button to the ChooseDriveViewModel in the
 * DataContext. A pick records its text through SetResult, and OK calls Ok on the model.
 */
using System.Windows.Controls;


namespace Ignition.Views
{
    /// <summary>
    /// Interaction logic for ChooseDriveView.xaml
    /// </summary>
    public partial class ChooseDriveView : UserControl
    {
        public ChooseDriveView()
        {
            InitializeComponent();
        }

        private async void Submit_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var model = (Core.ViewModels.ChooseDriveViewModel)(sender as System.Windows.FrameworkElement).DataContext;
            model.Ok();
        }

        private void DriveSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var element = sender as System.Windows.FrameworkElement;
            // The selected item's ToString text is sent as the result, so the combo items must
            // print the value the model expects.
            var selection = DriveSelection.Items[DriveSelection.SelectedIndex];
            ((Core.ViewModels.ChooseDriveViewModel)element.DataContext).SetResult(selection.ToString());
        }
    }

}
