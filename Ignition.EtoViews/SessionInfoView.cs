/*
 * Shows the device serial number and SKU side by side in one table row, both text-bound to the
 * F5SessionInfoViewModel that SetModel supplies as data context.
 */
using Eto.Drawing;
using Eto.Forms;
using Ignition.Core;
using Ignition.Core.ViewModels;

namespace Ignition.EtoViews
{
    public class SessionInfoView : Panel, IIgnitionView
    {

        protected Label SerialNumber;
        protected Label Sku;
        protected TableLayout Container;

        public SessionInfoView()
        {
            InitializeComponent();
        }

        public void SetModel(object newModel)
        {
            DataContext = newModel;
        }



        private void InitializeComponent()
        {
            SerialNumber = new Label();
            SerialNumber.TextBinding.BindDataContext((F5SessionInfoViewModel vm) => vm.SerialNumber);

            Sku = new Label();
            Sku.TextBinding.BindDataContext((F5SessionInfoViewModel vm) => vm.Sku);

            var row = new TableRow(new TableCell(SerialNumber), new TableCell(Sku));

            Container = new TableLayout(row);

            Content = Container;
        }
    }
}
