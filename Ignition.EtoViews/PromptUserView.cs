/*
 * Yes/no prompt bound to a PromptUserViewModel: Yes calls Affirmative, while No and Cancel both
 * call Negative. IsWaiting switches the screen between two states. While it is true, the progress
 * bar and Cancel show and Yes is hidden. While it is false, Yes shows. No follows ShowNo alone,
 * whatever IsWaiting is.
 */
using Ignition.Core;
using Ignition.Core.ViewModels;
using Eto.Drawing;
using Eto.Forms;

namespace Ignition.EtoViews
{
    public class PromptUserView : Panel, IIgnitionView
    {
        public PromptUserView()
        {
            InitializeComponent();
            
            Message.TextBinding.BindDataContext((PromptUserViewModel o) => o.Message);
            Title.TextBinding.BindDataContext((PromptUserViewModel o) => o.Title);
            NoButton.BindDataContext(btn => btn.Visible, (PromptUserViewModel vm) => vm.ShowNo);
            // Yes and Cancel are bound to opposite values of IsWaiting, so exactly one of the two
            // is visible at any time.
            OkButton.BindDataContext(btn => btn.Visible, (PromptUserViewModel vm) => !vm.IsWaiting);
            CancelButton.BindDataContext(btn => btn.Visible, (PromptUserViewModel vm) => vm.IsWaiting);
            IndeterminateProgress.BindDataContext(c => c.Visible, (PromptUserViewModel m) => m.IsWaiting);
        }

        public void SetModel(object newModel)
        {
            DataContext = newModel;
        }



        protected Label Message { get; set; }
        protected Label Title { get; set; }
        protected Button OkButton { get; set; }
        protected Button NoButton { get; set; }
        protected Button CancelButton { get; set; }
        protected StackLayout Container { get; set; }
        protected ProgressBar IndeterminateProgress { get; set; }


        private void InitializeComponent()
        {
            Title = new Label { Text = "Synopsis goes here", TextColor = new Color(0.332f, 0.93f, 0.066f, 1), Font = new Font("sans-serif", 48, FontStyle.None, FontDecoration.None) };

            Message = new Label { Text = "Message goes here", TextColor = new Color(1, 1, 1, 1), Font = new Font("sans-serif", 32, FontStyle.None, FontDecoration.None) };

            OkButton = new Button { Text = "Yes", BackgroundColor = new Color(1, 1, 1, 1), Size = new Size(100, 40), Font = new Font("sans-serif", 24, FontStyle.None, FontDecoration.None) };

            NoButton = new Button { Text = "No", BackgroundColor = new Color(1, 1, 1, 1), Size = new Size(100, 40), Font = new Font("sans-serif", 24, FontStyle.None, FontDecoration.None) };

            CancelButton = new Button { Text = "Cancel", BackgroundColor = new Color(1, 1, 1, 1), Size = new Size(100, 40), Font = new Font("sans-serif", 24, FontStyle.None, FontDecoration.None) };
            IndeterminateProgress = new ProgressBar { ID = "IndeterminateProgress", Width = 400, Height = 10, Indeterminate = true, Visible = true };

            OkButton.Click += (_, __) => (DataContext as PromptUserViewModel).Affirmative();
            NoButton.Click += (_, __) => (DataContext as PromptUserViewModel).Negative();
            CancelButton.Click += (_, __) => (DataContext as PromptUserViewModel).Negative();


            Container = new StackLayout
            {
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Spacing = 50,
                Items =
                {
                    new StackLayoutItem(Title),
                    new StackLayoutItem(Message),
                    new StackLayoutItem(IndeterminateProgress),
                    new StackLayoutItem(CancelButton),
                    new StackLayoutItem(new StackLayout {
                        Orientation = Orientation.Horizontal,
                        Spacing = 20,
                        Items = {
                            new StackLayoutItem(OkButton),
                            new StackLayoutItem(NoButton)
                        }
                    })
                }
            };

            Content = Container;
        }
    }
}
