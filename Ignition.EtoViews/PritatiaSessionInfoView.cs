/*
 * Shows a Pritatia session's details: serial number, SKU, package and status, bound by property
 * to the PritatiaSessionInfoViewModel that SetModel assigns as data context.
 */
using Ignition.Core.ViewModels;
using Eto.Drawing;
using Eto.Forms;

namespace Ignition.EtoViews
{
    public class PritatiaSessionInfoView : Panel, IIgnitionView
    {
        public PritatiaSessionInfoView()
        {
            Content = new TableLayout(new TableRow(
                NewLabel(vm => vm.SerialNumber),
                NewLabel(vm => vm.Sku),
                NewLabel(vm => vm.PackageName),
                NewLabel(vm => vm.CurrentStatus))) { Spacing = new Size(30, 0) };
        }

        public void SetModel(object newModel)
        {
            DataContext = newModel;
        }

        private static Label NewLabel(System.Linq.Expressions.Expression<System.Func<PritatiaSessionInfoViewModel, string>> property)
        {
            var label = new Label { TextColor = new Color(.85f, .85f, 0.85f), Font = new Font("sans-serif", 24, FontStyle.None) };
            label.TextBinding.BindDataContext(property);
            return label;
        }
    }
}
