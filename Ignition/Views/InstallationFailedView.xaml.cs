using System.Windows.Controls;

namespace Ignition.Views
{
    /// <summary>
    /// Interaction logic for InstallationFailedView.xaml
    /// </summary>
    public partial class InstallationFailedView : UserControl
    {     
        /// <summary>
        /// Constructor
        /// </summary>
        public InstallationFailedView()
        {
            InitializeComponent();
        }
    }
}
