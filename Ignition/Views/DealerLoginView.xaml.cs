/*
 * PasswordBox.Password cannot be bound in WPF, so each change is copied into the DataContext's
 * Password property through dynamic dispatch.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ignition.Views
{
    /// <summary>
    /// Interaction logic for DealerLoginView.xaml
    /// </summary>
    public partial class DealerLoginView : UserControl
    {
        public DealerLoginView()
        {
            InitializeComponent();
        }

        public void PasswordBoxPasswordChanged(object sender, RoutedEventArgs args)
        {
            if (DataContext != null)
                (DataContext as dynamic).Password = ((PasswordBox)sender).Password;
        }
        
    }
}
