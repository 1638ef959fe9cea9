/*
 * Code-behind whose markup's one ContentControl, named SelectedViewModel, displays the selected
 * session view.
 */
namespace Ignition.Core.Views
{
	public partial class SessionsGridView: System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
	{
		public SessionsGridView()
		{
			// Loads the markup; without it the control stays empty.
			InitializeComponent();
		}
	}
}
