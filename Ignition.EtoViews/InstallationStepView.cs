/*
 * Shows one installation step. The constructor builds the controls and then binds the title,
 * message, spinner visibility and progress bar to the InstallationStepViewModel that SetModel sets
 * as DataContext. Bindings resolve against the data context, so they can be made before any model
 * exists, and they pick up values once SetModel assigns one.
 */
using Ignition.Core;
using Ignition.Core.ViewModels;
using Eto.Drawing;
using Eto.Forms;

namespace Ignition.EtoViews
{
    public class InstallationStepView : Panel, IIgnitionView
    {
        public InstallationStepView()
        {
            InitializeComponent();

            Title.TextBinding.BindDataContext<InstallationStepViewModel>(n => n.Title);
            Message.TextBinding.BindDataContext<InstallationStepViewModel>(n => n.Message);
            ProgressRing.BindDataContext(c => c.Visible, (InstallationStepViewModel m) => m.IsSpinnerVisible);
            Progress.BindDataContext(c => c.Visible, (InstallationStepViewModel m) => m.IsProgressVisible);
            // MinValue and MaxValue are not set here, so Progress is read against the bar's
            // default range.
            Progress.BindDataContext(c => c.Value, (InstallationStepViewModel m) => m.Progress);
        }

        protected Label Title { get; set; }
        protected ProgressBar ProgressRing { get; set; }
        protected ProgressBar Progress { get; set; }
        protected ProgressBar IndeterminateProgress { get; set; }
        protected Label Message { get; set; }
        protected StackLayout Container { get; set; }

        public void SetModel(object model)
        {
            DataContext = model;
        }


        private void InitializeComponent()
        {
            Title = new Label { ID = "Title", Text = "Title", TextAlignment = TextAlignment.Center, Style = "Title", VerticalAlignment = VerticalAlignment.Center, TextColor = new Color(1, 1, 1, 1), Font = new Font("sans-serif", 24, FontStyle.None, FontDecoration.None) };
            ProgressRing = new ProgressBar { ID = "ProgressRing", Enabled = true, Visible = true };
            Progress = new ProgressBar { ID = "Progress", Width = 400, Height = 25, Visible = true };
            IndeterminateProgress = new ProgressBar { ID = "IndeterminateProgress", Width = 400, Height = 10, Indeterminate = true, Visible = true };
            Message = new Label { ID = "Message", Text = "Message", Wrap = WrapMode.Word, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextColor = new Color(1, 1, 1, 1), Font = new Font("sans-serif", 24, FontStyle.None, FontDecoration.None) };
            Container = new StackLayout
            {
                ID = "Container",
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    new StackLayoutItem(Title),
                    new StackLayoutItem(ProgressRing),
                    new StackLayoutItem(Progress),
                    new StackLayoutItem(Message)
                }
            };
            Content = Container;
        }
    }
}
