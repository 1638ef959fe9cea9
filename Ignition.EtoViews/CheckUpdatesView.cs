/*
 * Shows the update-check screen as a centred stack of title, progress bar and message. Values
 * reach the controls two ways: constructor bindings activated by the data context, and a
 * PropertyChanged handler that SetModel attaches. SetModel expects a CheckUpdatesViewModel; it
 * sets the data context and then reinstalls the layout.
 */
using System;
using System.ComponentModel;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using Ignition.Core.ViewModels;
using NonWindowsCommon;

namespace Ignition.EtoViews
{
    public class CheckUpdatesView : Panel, IIgnitionView
    {
        public CheckUpdatesView()
        {
            InitializeComponent();
            Title.TextBinding.BindDataContext((CheckUpdatesViewModel n) => n.Title, DualBindingMode.OneWay);
            Message.TextBinding.BindDataContext((CheckUpdatesViewModel n) => n.Message, DualBindingMode.OneWay);
            ProgressRing.BindDataContext(c => c.Visible, (CheckUpdatesViewModel m) => m.IsSpinnerVisible, DualBindingMode.OneWay);
            Progress.BindDataContext(p => p.Visible, (CheckUpdatesViewModel m) => m.IsProgressVisible, DualBindingMode.OneWay);
            Progress.BindDataContext(p => p.Value, (CheckUpdatesViewModel m) => m.Progress, DualBindingMode.OneWay);
            IndeterminateProgress.BindDataContext(p => p.Visible, (CheckUpdatesViewModel m) => m.IsProgressVisible, DualBindingMode.OneWay);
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
            var cuvm = model as CheckUpdatesViewModel;
            // Pushes Title, Message and Progress into the controls directly by property name.
            // Other properties, such as IsSpinnerVisible, reach the controls only through the
            // bindings.
            cuvm.PropertyChanged += (object sender, PropertyChangedEventArgs args) =>
            {
                switch (args.PropertyName)
                {
                    case "Title":
                        Title.Text = cuvm.Title;
                        break;
                    case "Message":
                        Message.Text = cuvm.Message;
                        break;
                    case "Progress":
                        Progress.Value = cuvm.Progress;
                        break;
                    default:
                        break;
                }
            };
            Content = Container;
        }
        /// <summary>
        /// Only Title, Progress and Message are placed in the layout, so ProgressRing and
        /// IndeterminateProgress receive bindings but never appear.
        /// </summary>
        private void InitializeComponent()
        {
            Title = new Label
            {
                ID = "Title",
                Text = "Title",
                TextAlignment = TextAlignment.Center,
                Style = "Title",
                VerticalAlignment = VerticalAlignment.Center,
                TextColor = new Color(1f, 1f, 1f, 1f),
                Font = new Font("sans-serif", 48, FontStyle.None)
            };
            ProgressRing = new ProgressBar
            {
                ID = "ProgressRing",
                Enabled = true,
                Visible = true
            };
            Progress = new ProgressBar
            {
                ID = "Progress",
                Width = 400,
                Height = 25,
                Visible = true
            };
            IndeterminateProgress = new ProgressBar
            {
                ID = "IndeterminateProgress",
                Width = 400,
                Height = 10,
                Indeterminate = true,
                Visible = true
            };
            Message = new Label
            {
                ID = "Message",
                Text = "Message",
                Wrap = WrapMode.Word,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextColor = new Color(0.332f, 0.93f, 0.066f, 1f),
                Font = new Font("sans-serif", 32, FontStyle.None)
            };
            Container = new StackLayout
            {
                ID = "Container",
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = {
            new StackLayoutItem(Title, expand: false),
            new StackLayoutItem(Progress, expand: false),
            new StackLayoutItem(Message, expand: false),
        }
            };
            Content = Container;
        }
    }
}
