/*
 * Asks the user to pick one entry of the ChooseDriveViewModel's list: the question, a drop-down of
 * the choices and OK. A pick is passed to SetResult and OK calls Ok.
 */
using Ignition.Core.ViewModels;
using Eto.Drawing;
using Eto.Forms;

namespace Ignition.EtoViews
{
    public class ChooseDriveView : Panel, IIgnitionView
    {
        protected Label Title = new Label { TextColor = new Color(1, 1, 1), Font = new Font("sans-serif", 32), Wrap = WrapMode.Word };
        protected DropDown DriveSelection = new DropDown { Font = new Font("sans-serif", 24) };
        protected Button OkButton = new Button { Text = "OK", Font = new Font("sans-serif", 24) };

        public ChooseDriveView()
        {
            DriveSelection.SelectedIndexChanged += (_, __) => Model.SetResult((string)DriveSelection.SelectedValue);
            OkButton.Click += (_, __) => Model.Ok();
            Content = new StackLayout
            {
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Spacing = 20,
                Padding = new Padding(50),
                Items = { Title, DriveSelection, OkButton }
            };
        }

        protected ChooseDriveViewModel Model => (ChooseDriveViewModel)DataContext;

        public void SetModel(object newModel)
        {
            DataContext = newModel;
            Title.Text = Model.Title;
            DriveSelection.DataStore = Model.DriveSelection;
            DriveSelection.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// The same question for the device an SD card is to be named for.
    /// </summary>
    public class RenameDriveView : ChooseDriveView
    {
    }
}
