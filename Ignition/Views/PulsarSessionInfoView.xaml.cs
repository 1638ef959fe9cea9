/*
 * Code-behind only loads the XAML; its named text blocks are bound to the view model by name.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ignition.Views
{
    /// <summary>
    /// Interaction logic for PulsarSessionInfoView.xaml
    /// </summary>
    public partial class PulsarSessionInfoView : UserControl
    {
        public PulsarSessionInfoView()
        {
            InitializeComponent();
        }
    }


}
