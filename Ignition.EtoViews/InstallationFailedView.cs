/*
 * Reports a failed installation, with message, synopsis, instructions and detail labels bound to
 * an InstallationFailedViewModel and an OK button, all centred in a stack. Clicking OK calls the
 * model's OkButton method, so SetModel must have supplied that model first.
 */
using NonWindowsCommon;
using System.ComponentModel;
using Eto.Drawing;
using Eto.Forms;
using Ignition.Core.ViewModels;
using Ignition.Core;

namespace Ignition.EtoViews
{
    /// <summary>
    /// Reports a failed installation with four white labels bound to an
    /// InstallationFailedViewModel, above an OK button, all centred in a stack.
    /// </summary>
    public class InstallationFailedView : Panel, IIgnitionView
    {
        public InstallationFailedView()
        {
            InitializeComponent();
            // Binding comes after InitializeComponent because that method creates the Message,
            // Synopsis and Detail labels.
            Message.TextBinding.BindDataContext<InstallationFailedViewModel>(o => o.Message);
            Synopsis.TextBinding.BindDataContext<InstallationFailedViewModel>(o => o.Synopsis);
            Detail.TextBinding.BindDataContext<InstallationFailedViewModel>(o => o.Detail);
            Instructions.TextBinding.BindDataContext<InstallationFailedViewModel>(o => o.Instructions);
        }

        public void SetModel(object newModel)
        {
            // The OK handler casts this data context to InstallationFailedViewModel and calls its
            // OkButton, so that model must be set before a click.
            DataContext = newModel;
        }

        protected Label Message { get; set; }
        protected Label Synopsis { get; set; }
        protected Label Detail { get; set; }
        /// <summary>
        /// Created here, not in InitializeComponent, so it starts with no placeholder text.
        /// </summary>
        protected Label Instructions { get; set; } = new Label { TextColor = new Color(1, 1, 1), Font = new Font("sans-serif", 24, FontStyle.None) };
        protected Button OkButton { get; set; }

        protected StackLayout Container { get; set; }

        void InitializeComponent()
        {
            Message = new Label
            {
                Text = "Message goes here",
                TextColor = new Eto.Drawing.Color(1, 1, 1),
                Font = new Eto.Drawing.Font("sans-serif", 24, FontStyle.None)
            };

            Synopsis = new Label
            {
                Text = "Synopsis goes here",
                TextColor = new Eto.Drawing.Color(1, 1, 1),
                Font = new Eto.Drawing.Font("sans-serif", 24, FontStyle.None)
            };

            Detail = new Label
            {
                Text = "Detail goes here",
                TextColor = new Eto.Drawing.Color(1, 1, 1),
                Font = new Eto.Drawing.Font("sans-serif", 24, FontStyle.None)
            };

            OkButton = new Button
            {
                Text = "OK",
                BackgroundColor = new Color(1, 1, 1),
                Size = new Size(100, 40),
                Font = new Eto.Drawing.Font("sans-serif", 24, FontStyle.None),

            };
            this.OkButton.Click += (_, __) => (this.DataContext as InstallationFailedViewModel).OkButton();

            Container = new StackLayout { VerticalContentAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Center, Spacing = 20 };
            Container.Items.Add(new StackLayoutItem { Control = Message, Expand = false });
            Container.Items.Add(new StackLayoutItem { Control = Synopsis, Expand = false });
            Container.Items.Add(new StackLayoutItem { Control = Instructions, Expand = false });
            Container.Items.Add(new StackLayoutItem { Control = Detail, Expand = false });
            Container.Items.Add(new StackLayoutItem { Control = OkButton, Expand = false });

            Content = Container;

        }
    }
}
