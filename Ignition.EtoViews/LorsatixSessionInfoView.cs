/*
 * Lays out nine bound labels and a More button in a three-by-three table, with labels filled
 * through DataContext bindings.
 */
using Ignition.Core.ViewModels;
using Eto.Drawing;
using Eto.Forms;

namespace Ignition.EtoViews
{
    public class LorsatixSessionInfoView : Panel, IIgnitionView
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
        protected Button MoreButton;
        protected TableLayout Container;

        public LorsatixSessionInfoView()
        {
            InitializeComponent();
        }

        public void SetModel(object newModel)
        {
            // Setting DataContext here updates every label binding built in the constructor.
            DataContext = newModel;
        }

        private void InitializeComponent()
        {
            SerialNumber = new Label
            {
                TextColor = new Color(0.85f, 0.85f, 0.85f, 1.0f),
                Font = new Font("sans-serif", 24),
            };

            SerialNumber.TextBinding.BindDataContext<F5SessionInfoViewModel>(vm => vm.SerialNumber);

            Details = new Label
            {
                TextColor = new Color(0.85f, 0.85f, 0.85f, 1.0f),
                Font = new Font("sans-serif", 24),
            };

            Details.TextBinding.BindDataContext<F5SessionInfoViewModel>(vm => vm.Details);

            Sku = new Label
            {
                TextColor = new Color(0.85f, 0.85f, 0.85f, 1.0f),
                Font = new Font("sans-serif", 24),
            };

            Sku.TextBinding.BindDataContext<F5SessionInfoViewModel>(vm => vm.Sku);

            PackageName = new Label
            {
                TextColor = new Color(0.85f, 0.85f, 0.85f, 1.0f),
                Font = new Font("sans-serif", 24),
            };

            PackageName.TextBinding.BindDataContext<F5SessionInfoViewModel>(vm => vm.PackageName);

            CurrentStatus = new Label
            {
                TextColor = new Color(0.85f, 0.85f, 0.85f, 1.0f),
                Font = new Font("sans-serif", 24),
            };

            CurrentStatus.TextBinding.BindDataContext<F5SessionInfoViewModel>(vm => vm.CurrentStatus);

            TuneLevel = new Label
            {
                TextColor = new Color(0.85f, 0.85f, 0.85f, 1.0f),
                Font = new Font("sans-serif", 24),
            };

            TuneLevel.TextBinding.BindDataContext<F5SessionInfoViewModel>(vm => vm.TuneLevel);

            OemConnected = new Label
            {
                TextColor = new Color(0.85f, 0.85f, 0.85f, 1.0f),
                Font = new Font("sans-serif", 24),
            };

            OemConnected.TextBinding.BindDataContext<F5SessionInfoViewModel>(vm => vm.OemConnected);

            VinLock = new Label
            {
                TextColor = new Color(0.85f, 0.85f, 0.85f, 1.0f),
                Font = new Font("sans-serif", 24),
            };

            VinLock.TextBinding.BindDataContext<F5SessionInfoViewModel>(vm => vm.VinLock);

            VinConnected = new Label
            {
                TextColor = new Color(0.85f, 0.85f, 0.85f, 1.0f),
                Font = new Font("sans-serif", 24),
            };

            VinConnected.TextBinding.BindDataContext<F5SessionInfoViewModel>(vm => vm.VinConnected);

            MoreButton = new Button { Text = "More...", BackgroundColor = new Color(255/255f, 255/255f, 255/255f, 1.0f), Font = new Font("sans-serif", 24) };
            MoreButton.Click += (_,__) => (DataContext as LorsatixSessionInfoViewModel).MoreClicked();

            var row1 = new TableRow(
                new TableCell(SerialNumber),
                new TableCell(Sku),
                new TableCell(OemConnected)
            );

            var row2 = new TableRow(
                new TableCell(VinLock),
                new TableCell(VinConnected),
                new TableCell(TuneLevel)
            );

            var sl = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 20 };
            sl.Items.Add(new StackLayoutItem(MoreButton));

            var row3 = new TableRow(
                new TableCell(Details),
                new TableCell(PackageName),
                new TableCell(sl)
            );

            Container = new TableLayout(row1, row2, row3);
            Content = Container;
        }
    }
}
