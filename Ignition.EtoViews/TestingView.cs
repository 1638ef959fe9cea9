/*
 * Test window that lists the TestingViewModel's child view models in a TemplateControl. SetModel
 * hands that control the model's ViewModels collection, and the button asks the model to add
 * another control.
 */
using Eto.Drawing;
using Eto.Forms;
using Ignition.Core;
using Ignition.Core.ViewModels;

namespace Ignition.EtoViews
{
    public class TestingView : Form, IIgnitionView
    {
        public TestingView()
        {
            InitializeComponent();
        }


        public void SetModel(object newModel)
        {
            DataContext = newModel;
            TemplateControl.Items = (newModel as TestingViewModel).ViewModels;
        }

        protected TemplateControl TemplateControl { get; set; }
        private void InitializeComponent()
        {
            ClientSize = new Size(600, 300);

            TemplateControl = new TemplateControl();

            var clickMe = new Button
            {
                Text = "Click Me",
                DataContext = this.DataContext
            };

            clickMe.Click += (sender, e) =>
            {
                (DataContext as TestingViewModel).AddControl();
            };

            Content = new StackLayout
            {
                Items =
                {
                    new StackLayoutItem(TemplateControl),
                    new StackLayoutItem(clickMe)
                }
            };
        }
    }
}
