/*
 * Code-behind for a session info view that only loads its markup and adds no behaviour of its own.
 */
using System.Windows;
using Ignition.Core.ViewModels;

namespace Ignition.Views
{
    /// <summary>
    /// Interaction logic for LorsatixSessionInfoView.xaml
    /// </summary>
    public partial class LorsatixSessionInfoView
    {
        public LorsatixSessionInfoView()
        {
            InitializeComponent();
        }
    }
}
