/*
 * Shows session details as nine labels bound by property to an F5SessionInfoViewModel, laid out in
 * three rows of three. The bindings are made in InitializeComponent and take effect once
 * SetModel assigns the data context.
 */
using Ignition.Core.ViewModels;
using Eto.Drawing;
using Eto.Forms;


namespace Ignition.EtoViews
{
    /// <summary>
    /// Shows nine session fields as labels bound by property to an F5SessionInfoViewModel, in three
    /// rows of three cells that do not stretch across the width. The bindings are made during
    /// construction and show values once SetModel assigns the data context.
    /// </summary>
    public class F5SessionInfoView : Panel, IIgnitionView
    {
        protected Label Details;
        protected Label SerialNumber;
        protected Label Sku;
        protected Label PackageName;
        protected Label CurrentStatus;
        protected Label TuneLevel;
        protected Label OemConnected;
        protected Label VinLock;
        protected Label VinConnected;

        protected TableLayout Container;

        public F5SessionInfoView()
        {
            InitializeComponent();
        }

        public void SetModel(object newModel)
        {
            DataContext = newModel;
        }

        void InitializeComponent()
        {
            SerialNumber = new Label
            {
                TextColor = new Color(.85f, .85f, 0.85f),
                Font = new Font("sans-serif", 24, FontStyle.None)
            };
            SerialNumber.TextBinding.BindDataContext((F5SessionInfoViewModel vm) => vm.SerialNumber);

            Details = new Label
            {
                TextColor = new Color(.85f, .85f, 0.85f),
                Font = new Font("sans-serif", 24, FontStyle.None)
            };
            Details.TextBinding.BindDataContext((F5SessionInfoViewModel vm) => vm.Details);

            Sku = new Label
            {
                TextColor = new Color(.85f, .85f, 0.85f),
                Font = new Font("sans-serif", 24, FontStyle.None)
            };
            Sku.TextBinding.BindDataContext((F5SessionInfoViewModel vm) => vm.Sku);

            PackageName = new Label
            {
                TextColor = new Color(.85f, .85f, 0.85f),
                Font = new Font("sans-serif", 24, FontStyle.None)
            };
            PackageName.TextBinding.BindDataContext((F5SessionInfoViewModel vm) => vm.PackageName);

            CurrentStatus = new Label
            {
                TextColor = new Color(.85f, .85f, 0.85f),
                Font = new Font("sans-serif", 24, FontStyle.None)
            };
            CurrentStatus.TextBinding.BindDataContext((F5SessionInfoViewModel vm) => vm.CurrentStatus);

            TuneLevel = new Label
            {
                TextColor = new Color(.85f, .85f, 0.85f),
                Font = new Font("sans-serif", 24, FontStyle.None)
            };
            TuneLevel.TextBinding.BindDataContext((F5SessionInfoViewModel vm) => vm.TuneLevel);

            OemConnected = new Label
            {
                TextColor = new Color(.85f, .85f, 0.85f),
                Font = new Font("sans-serif", 24, FontStyle.None)
            };
            OemConnected.TextBinding.BindDataContext((F5SessionInfoViewModel vm) => vm.OemConnected);

            VinLock = new Label
            {
                TextColor = new Color(.85f, .85f, 0.85f),
                Font = new Font("sans-serif", 24, FontStyle.None)
            };
            VinLock.TextBinding.BindDataContext((F5SessionInfoViewModel vm) => vm.VinLock);

            VinConnected = new Label
            {
                TextColor = new Color(.85f, .85f, 0.85f),
                Font = new Font("sans-serif", 24, FontStyle.None)
            };
            VinConnected.TextBinding.BindDataContext((F5SessionInfoViewModel vm) => vm.VinConnected);

            var row1 = new TableRow(new TableCell[] { new TableCell(SerialNumber, false), new TableCell(Sku, false), new TableCell(OemConnected, false) });
            var row2 = new TableRow(new TableCell[] { new TableCell(VinLock, false), new TableCell(VinConnected, false), new TableCell(TuneLevel, false) });
            TableRow row3 = new TableRow(new TableCell[] { new TableCell(Details, false), new TableCell(PackageName, false), new TableCell(CurrentStatus, false) });
            Container = new TableLayout(
                row1,
                row2,
                row3
                );

            Content = Container;
        }
    }
}
