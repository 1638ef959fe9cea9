/*
 * Main window code-behind that supplies its own title bar controls: a resizer lets the
 * bottom-right grip resize the window and the title bar drag it, and the buttons minimize,
 * maximize, restore or close it.
 */
using System.Windows;
using System.Windows.Controls;
using Ignition.Core.Interfaces;
using Ignition.ViewModels;
using DNBSoft.WPF;
using WindowState = System.Windows.WindowState;

namespace Ignition.Views
{
    /// <summary>
    /// Interaction logic for IgnitionMainView.xaml
    /// </summary>
    public partial class IgnitionMainView : Window
    {
        public IgnitionMainView()
        {
            InitializeComponent();
            var windowResizer = new WindowResizer(this);
            windowResizer.AddResizerRightDown(this.WindowResizeGrip);
            windowResizer.AddWindowMove(this.Titlebar);
        }

        void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }


        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Maximize and restore swap their visibility so only the button for the other state shows;
        /// the pair must stay in step with WindowState.
        /// </summary>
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
