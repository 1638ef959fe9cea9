/*
 * Shows a dictionary as a key-sorted list in a borderless window. Because the XAML removes the
 * system chrome and resizing, the constructor uses WindowResizer to drag the titlebar and to
 * resize from the bottom-right grip. The click handlers minimize, maximize, restore and close the
 * window. Maximize and restore swap which of their two buttons is visible.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DNBSoft.WPF;

namespace Ignition.Dialog
{
    /// <summary>
    /// Interaction logic for ListDialog.xaml
    /// </summary>
    public partial class ListDialog : Window
    {
        protected List<KeyValuePair<string, string>> DataList { get; set; }

        public ListDialog(Dictionary<string, string> dict)
        {
            InitializeComponent();

            // Setting the owner lets the XAML's CenterOwner place the dialog over the main window.
            Owner = Application.Current.MainWindow;
            var resizer = new WindowResizer(this);
            resizer.AddResizerRightDown(WindowResizeGrip);
            resizer.AddWindowMove(Titlebar);

            // For {"b":"2","a":"1"}, a is shown before b. The list is copied once, so later
            // changes to the dictionary are not shown.
            DataList = dict.OrderBy(i => i.Key).ToList();
            DataListView.ItemsSource = DataList;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void RestoreButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Normal;
            this.RestoreButton.Visibility = Visibility.Collapsed;
            this.MaximizeButton.Visibility = Visibility.Visible;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Maximized;
            this.RestoreButton.Visibility = Visibility.Visible;
            this.MaximizeButton.Visibility = Visibility.Collapsed;
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }
    }
}
