/*
 * Shows a device's part number, firmware version and serial on one row of labels. The constructor
 * creates its own DeviceInfoViewModel as the data context. Each label binds to one property
 * through a converter that adds a caption, so a serial of 123 shows as "Serial: 123".
 */
using NonWindowsCommon;
using System.ComponentModel;
using Eto.Drawing;
using Eto.Forms;
using Ignition.Core.ViewModels;
using Ignition.Core;

namespace Ignition.EtoViews
{
    public class DeviceInfoView : Panel
    {
        public DeviceInfoView()
        {
            InitializeComponent();
            DataContext = new DeviceInfoViewModel();
            // The back conversion returns the label text unchanged, so the caption is never
            // stripped off.
            PartNumber.TextBinding.BindDataContext(
                Binding.Property((DeviceInfoViewModel m) => m.PartNumber)
                .Convert(n => string.Format("Part Number: {0}", n), v => v)
            );
            FirmwareVersion.TextBinding.BindDataContext(
                Binding.Property((DeviceInfoViewModel m) => m.FirmwareVersion)
                .Convert(n => $"Firmware Version: {n}", v => v)
            );
            Serial.TextBinding.BindDataContext(
                Binding.Property((DeviceInfoViewModel m) => m.Serial)
                .Convert(n => $"Serial: {n}", v => v)
                );
        }

        protected Label PartNumber { get; set; }
        protected Label FirmwareVersion { get; set; }
        protected Label Serial { get; set; }

        protected TableLayout Container { get; set; }
        
        
        void InitializeComponent()
        {
            PartNumber = new Label
            {
                Text = "PartNumber",
                VerticalAlignment = VerticalAlignment.Center,
                TextColor = new Eto.Drawing.Color(0.85f, 0.85f, 0.85f),
                Font = new Eto.Drawing.Font("sans-serif", 24, FontStyle.None)
            };

            FirmwareVersion = new Label
            {
                Text = "FirmwareVersion",
                VerticalAlignment = VerticalAlignment.Center,
                TextColor = new Eto.Drawing.Color(0.85f, 0.85f, 0.85f),
                Font = new Eto.Drawing.Font("sans-serif", 24, FontStyle.None)
            };

            Serial = new Label
            {
                Text = "Serial",
                VerticalAlignment = VerticalAlignment.Center,
                TextColor = new Eto.Drawing.Color(0.85f, 0.85f, 0.85f),
                Font = new Eto.Drawing.Font("sans-serif", 24, FontStyle.None)
            };

            TableLayout tableLayout = new TableLayout();
            tableLayout.Spacing = new Eto.Drawing.Size(10, 5);
            tableLayout.Padding = new Eto.Drawing.Padding(5, 0, 5, 0);
            tableLayout.Rows.Add(new TableRow(new TableCell[] { PartNumber, FirmwareVersion, Serial }));
            tableLayout.Rows.Add(null);

            Container = tableLayout;
            Content = Container;
        }
    }
}
