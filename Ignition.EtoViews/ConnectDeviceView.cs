/*
 * Shows a prompt to connect a device, with a large title, a status line and a fixed hint stacked
 * above a device picture. The title and status text bind to a ConnectDeviceViewModel through the
 * data context. The picture is loaded from an embedded image resource each time that model reports
 * a new ImagePath. SetModel supplies the model and subscribes to its changes.
 */
using NonWindowsCommon;
using System.ComponentModel;
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;
using Ignition.Core.ViewModels;
using Ignition.Core;

namespace Ignition.EtoViews
{
    
    public class ConnectDeviceView : Panel, IIgnitionView
    {

        public ConnectDeviceView()
        {
            InitializeComponent();
            Title.TextBinding.BindDataContext((ConnectDeviceViewModel m) => m.Title);
            UpdateText.TextBinding.BindDataContext((ConnectDeviceViewModel m) => m.UpdateText);
        }

        public void SetModel(object viewModel)
        {
            DataContext = viewModel;
            ConnectDeviceViewModel cdvm = viewModel as ConnectDeviceViewModel;
            cdvm.PropertyChanged += (sender, e) => {
                if (e.PropertyName == "ImagePath")
                {
                    var assembly = Assembly.GetExecutingAssembly();
                    // The resource name is the image folder prefix plus ImagePath: "Foo.png" reads
                    // Ignition.EtoViews.Images.Foo.png. An unknown name yields a null stream and
                    // leaves the previous picture in place.
                    var stream = assembly.GetManifestResourceStream("Ignition.EtoViews.Images." + cdvm.ImagePath);
                    if (stream != null)
                    {
                        DeviceImage.Image = new Bitmap(stream);
                    }
                }
                Content = Container;
            };
        }

        protected TableLayout Container { get; set; }

        protected StackLayout Text { get; set; }

        protected StackLayout Logo { get; set; }

        protected Label Title { get; set; }

        protected Label UpdateText { get; set; }

        protected Label SubText { get; set; }

        protected ImageView DeviceImage { get; set; }

        void InitializeComponent()
        {
            Title = new Label
            {
                Text = "Title",
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center, 
                Wrap = WrapMode.Word,
                TextColor = new Eto.Drawing.Color(1, 1, 1),
                Font = new Eto.Drawing.Font("sans-serif", 48, FontStyle.Bold)
            };

            UpdateText = new Label
            {
                Text = "Update Text",
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Wrap = WrapMode.Word,
                TextColor = new Eto.Drawing.Color(0.332f, 0.93f, 0.066f),
                Font = new Eto.Drawing.Font("sans-serif", 32, FontStyle.None)
                
            };

            SubText = new Label
            {
                Text = "(Software will locate device once connected)",
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Wrap = WrapMode.Word,
                TextColor = new Eto.Drawing.Color(1, 1, 1),
                Font = new Eto.Drawing.Font("sans-serif", 28, FontStyle.None)
            };

            DeviceImage = new ImageView();
            var logoPanel = new Panel { Content = DeviceImage, ClientSize = new Eto.Drawing.Size(-1, 200)};

            Text = new StackLayout {
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Padding(50, 10),
                Spacing = 10,
                Items =
                {
                    new StackLayoutItem { Control = Title, Expand = false },
                    new StackLayoutItem { Control = UpdateText, Expand = false },
                    new StackLayoutItem { Control = SubText, Expand = false}
                }
            };
            var textPanel = new Panel { Content = Text };
            TableRow textPanelRow = new TableRow(new TableCell(textPanel, false));
            TableRow photoPanelRow = new TableRow(new TableCell(logoPanel, false)) { ScaleHeight = false };
            Container = new TableLayout(
                textPanelRow,
                photoPanelRow,
                new TableRow()
                );
            Content = Container;
        }

        protected void DrawLogo(Graphics graphics)
        {

        }
    }
}
