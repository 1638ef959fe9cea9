/*
 * Final screen after an install: a green headline, a bound message, history and error text areas,
 * and an OK button that calls NoUpdatesViewModel.OkButton. History and Errors start hidden and the
 * Show Details button flips both together; their rows scale so the two boxes share the spare
 * height.
 */
using Eto.Drawing;
using Eto.Forms;
using Ignition.Core;
using Ignition.Core.ViewModels;

namespace Ignition.EtoViews
{
    public class NoUpdatesView : Panel, IIgnitionView
    {
        public NoUpdatesView()
        {
            InitializeComponent();

            Message.TextBinding.BindDataContext((NoUpdatesViewModel o) => o.Message);
            History.TextBinding.BindDataContext((NoUpdatesViewModel o) => o.History);
            Errors.TextBinding.BindDataContext((NoUpdatesViewModel o) => o.Errors);
        }

        /// <summary>
        /// Assigning the data context is what lets the three text bindings and the OK click handler
        /// reach the model.
        /// </summary>
        public void SetModel(object newModel)
        {
            DataContext = newModel;
        }

        protected Label Message { get; set; }
        protected Button OkButton { get; set; }
        protected TableLayout Container { get; set; }
        protected TextArea History { get; set; }
        protected Scrollable HistoryContainer { get; set; }
        protected TextArea Errors { get; set; }
        protected Scrollable ErrorContainer { get; set; }

        private void InitializeComponent()
        {
            var title1 = new Label { Text = "Your device is up-to-date", TextColor = new Color(0.333f, 0.933f, 0.07f, 1), Font = new Font("sans-serif", 48, FontStyle.Bold, FontDecoration.None) };
            var title2 = new Label { Text = "It is now safe to unplug your device", TextColor = new Color(0.333f, 0.933f, 0.07f, 1), Font = new Font("sans-serif", 32, FontStyle.Bold, FontDecoration.None) };

            Message = new Label { Text = "Message goes here", TextColor = new Color(0.332f, 0.93f, 0.066f, 1), Font = new Font("sans-serif", 24, FontStyle.None, FontDecoration.None) };
            History = new TextArea { Text = "Synopsis goes here", TextColor = new Color(1, 1, 1, 1), Font = new Font("sans-serif", 24, FontStyle.None, FontDecoration.None), BackgroundColor = new Color(0.2f, 0.2f, 0.2f, 1), Visible = false, ReadOnly = true };
            HistoryContainer = new Scrollable() { Content = History, ExpandContentWidth = true, ExpandContentHeight = true };

            Errors = new TextArea { Text = "Detail goes here", TextColor = new Color(1, 0, 0, 1), Font = new Font("sans-serif", 24, FontStyle.None, FontDecoration.None), BackgroundColor = new Color(0.2f, 0.2f, 0.2f, 1), Visible = false, ReadOnly = true };
            ErrorContainer = new Scrollable() { Content = Errors, ExpandContentWidth = true, ExpandContentHeight = true };
            

            OkButton = new Button { Text = "OK", BackgroundColor = new Color(1, 1, 1, 1), Size = new Size(100, 40), Font = new Font("sans-serif", 24, FontStyle.None, FontDecoration.None) };
            OkButton.Click += (_, __) => (DataContext as NoUpdatesViewModel).OkButton();

            var detailsButton = new Button { Text = "Show Details", BackgroundColor = new Color(0.03f, 0.03f, 0.03f, 1), Font = new Font("sans-serif", 24, FontStyle.None, FontDecoration.None), TextColor = new Color(0, 0, 0.8f, 1) };
            detailsButton.Click += (_, __) =>
            {
                History.Visible = !History.Visible;
                Errors.Visible = !Errors.Visible;
            };


            var stackLayout = new StackLayout
            {
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Items =
                {
                    new StackLayoutItem(title1),
                    new StackLayoutItem(title2),
                    new StackLayoutItem(detailsButton)
                }
            };

            var stackLayout2 = new StackLayout
            {
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Items =
                {
                    new StackLayoutItem(OkButton)
                }
            };
            
            Container = new TableLayout
            {
                Rows =
                {
                    new TableRow(stackLayout),
                    new TableRow(Message),
                    new TableRow(HistoryContainer) { ScaleHeight = true },
                    new TableRow(ErrorContainer) { ScaleHeight = true },
                    stackLayout2

                }
            };

            Content = Container;
        }
    }
}
