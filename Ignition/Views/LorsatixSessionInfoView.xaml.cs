/*
 * Code-behind only loads the XAML; its named fields are bound to the view model by name.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ignition.Views
{
    /// <summary>
    /// Interaction logic for LorsatixSessionInfoView.xaml
    /// </summary>
    public partial class LorsatixSessionInfoView : UserControl
    {
        public LorsatixSessionInfoView()
        {
            InitializeComponent();
        }
    }


}
