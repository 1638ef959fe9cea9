/*
 * Code-behind only loads the XAML; its named text blocks are bound to the view model by name.
 */
using System.Windows.Controls;

namespace Ignition.Views
{
    /// <summary>
    /// Interaction logic for PritatiaSessionInfoView.xaml
    /// </summary>
    public partial class PritatiaSessionInfoView : UserControl
    {
        public PritatiaSessionInfoView()
        {
            InitializeComponent();
        }
    }
}
