/*
 * Copies the password box's text into the data context's Password property on every change,
 * resolved through dynamic, since PasswordBox offers no bindable password.
 */
using System.Windows;
using System.Windows.Controls;
using Ignition.Core.ViewModels;

namespace Ignition.Views
{
    /// <summary>
    /// Interaction logic for DealerLoginView.xaml
    /// </summary>
    public partial class DealerLoginView
    {
        public void PasswordBoxPasswordChanged(object sender, RoutedEventArgs args)
        {
            if (DataContext != null)
            {
                ((dynamic) DataContext).Password = ((PasswordBox) sender).Password;
            }
        }
    }
}
