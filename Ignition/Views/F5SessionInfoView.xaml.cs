/*
 * Code-behind for the F5 session info view; it only loads its markup.
 */
using System.Windows;
using Ignition.Core.ViewModels;

namespace Ignition.Views
{
    /// <summary>
    /// Interaction logic for F5SessionInfoView.xaml
    /// </summary>
    public partial class F5SessionInfoView
    {
        public F5SessionInfoView()
        {
            InitializeComponent();
        }
    }
}
