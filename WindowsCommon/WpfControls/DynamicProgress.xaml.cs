/*
 * Block-style progress display: TotalBlocks sets how many rectangles exist and PercentFill sets
 * how many of them are painted in the foreground brush. A change to either property runs
 * OnOverallProgressUpdate, which first adds or removes blocks and then repaints them. The XAML
 * places the blocks in a DynamicProgressWrapPanel. That panel reports its measured width back
 * through ContainerWidthConstraint. When the control's ActualWidth changes, BlocksPerRow is
 * recomputed from that width and the block size. Each rectangle's Tag holds a bool telling whether
 * it is currently filled.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WindowsCommon.WpfControls
{
    /// <summary>
    /// Interaction logic for DynamicProgress.xaml
    /// </summary>
    public partial class DynamicProgress : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Each block binds its Width and Height to these, so changing them resizes existing blocks
        /// too.
        /// </summary>
        public static readonly DependencyProperty BlockWidthProperty =
            DependencyProperty.Register("BlockWidth", typeof(double), typeof(DynamicProgress), new PropertyMetadata());

        public static readonly DependencyProperty BlockHeightProperty =
            DependencyProperty.Register("BlockHeight", typeof(double), typeof(DynamicProgress), new PropertyMetadata());

        /// <summary>
        /// The key stays private, so only this class can write ElementActualWidth; outside code can
        /// only read it.
        /// </summary>
        private static DependencyPropertyKey ElementActualWidthPropertyKey =
            DependencyProperty.RegisterReadOnly("ElementActualWidth", typeof(double), typeof(DynamicProgress), new PropertyMetadata());
        public static DependencyProperty ElementActualWidthProperty = ElementActualWidthPropertyKey.DependencyProperty;

        /// <summary>
        /// Defaults to 0, binds two-way by default, and any change triggers a rebuild and repaint.
        /// </summary>
        private static FrameworkPropertyMetadata percentFillMeta =
          new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, PercentFillChanged);

        public static readonly DependencyProperty PercentFillProperty =
          DependencyProperty.Register("PercentFill", typeof(int), typeof(DynamicProgress), percentFillMeta);


        /// <summary>
        /// Same pattern as PercentFill: default 0, two-way by default, change triggers the update.
        /// </summary>
        private static FrameworkPropertyMetadata TotalBlocksMeta =
          new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, TotalBlocksChanged);

        public static readonly DependencyProperty TotalBlocksProperty =
          DependencyProperty.Register("TotalBlocks", typeof(int), typeof(DynamicProgress), TotalBlocksMeta);

        /// <summary>
        /// Bound by the ItemsControl in XAML, so adding or removing rectangles here updates the
        /// display directly.
        /// </summary>
        ObservableCollection<Rectangle> _DataBlocks = new ObservableCollection<Rectangle>();

        /// <summary>
        /// Written from the width handler with the value from CalculateBlocksPerRow.
        /// </summary>
        public static DependencyProperty BlocksPerRowProperty = DependencyProperty.Register(
            "BlocksPerRow", typeof(int), typeof(DynamicProgress), new FrameworkPropertyMetadata(){ }
        );

        /// <summary>
        /// The brushes are applied only when a block changes state, so replacing one does not
        /// repaint blocks already in that state.
        /// </summary>
        Brush _BlockForground = new SolidColorBrush(Colors.LightGreen);
        Brush _BlockBackground = new SolidColorBrush(Colors.LightGray);
        /// <summary>
        /// Defaults to zero thickness and is copied into blocks only when they are created.
        /// </summary>
        Thickness _BlockMargin;

        public DynamicProgress()
        {
            this.InitializeComponent();

            // Routes every ActualWidth change of this control to OnActualWidthChanged.
            System.ComponentModel.DependencyPropertyDescriptor.FromProperty
                (
                  System.Windows.FrameworkElement.ActualWidthProperty,
                  typeof(System.Windows.FrameworkElement)
                ).AddValueChanged(this, OnActualWidthChanged);
        }

        public ObservableCollection<Rectangle> DataBlocks
        {
            get { return _DataBlocks; }
            set { _DataBlocks = value; RaisePropertyChanged("DataBlocks"); }
        }

        public Brush BlockForground
        {
            get { return _BlockForground; }
            set { _BlockForground = value; }
        }

        public Brush BlockBackground
        {
            get { return _BlockBackground; }
            set { _BlockBackground = value; }
        }

        public Thickness BlockMargin
        {
            get { return _BlockMargin; }
            set { _BlockMargin = value; }
        }

        /// <summary>
        /// Filled by the panel's WidthConstraint through the OneWayToSource binding in XAML, not by
        /// this class.
        /// </summary>
        public double ContainerWidthConstraint { get; set; }

        public double BlockWidth { get { return (double)this.GetValue(BlockWidthProperty); } set { this.SetCurrentValue(BlockWidthProperty, value); } }
        public double BlockHeight { get { return (double)this.GetValue(BlockHeightProperty); } set { this.SetCurrentValue(BlockHeightProperty, value); } }

        public double ElementActualWidth { get { return (double)this.GetValue(ElementActualWidthProperty); } }

        private void SetActualWidth(double value)
        {
            this.SetValue(ElementActualWidthPropertyKey, value);
        }
        private void OnActualWidthChanged(object sender, EventArgs e)
        {
            // We always want to have the current actualwidth available.
            this.SetActualWidth(this.ActualWidth);
            // Uses the panel's last measured width, not this control's ActualWidth.
            this.SetValue(BlocksPerRowProperty, CalculateBlocksPerRow());
        }

        private static void PercentFillChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((DynamicProgress)o).OnOverallProgressUpdate();
        }

        public int PercentFill { get { return (int)this.GetValue(PercentFillProperty); } set { this.SetCurrentValue(PercentFillProperty, value); } }

        private static void TotalBlocksChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((DynamicProgress)o).OnOverallProgressUpdate();
        }

        public int TotalBlocks { get { return (int)this.GetValue(TotalBlocksProperty); } set { this.SetCurrentValue(TotalBlocksProperty, value); } }
        public int BlocksPerRow { get { return (int)this.GetValue(BlocksPerRowProperty); } set { this.SetCurrentValue(BlocksPerRowProperty, value); } }

        private void OnOverallProgressUpdate()
        {
            // Block count is adjusted first so the fill fraction is computed against the new
            // number of blocks.
            this.UpdateTotalBlocks();
            this.UpdateCompletedBlocks();
        }

        private void UpdateTotalBlocks()
        {
            // Captured before adding, so the view scrolls to the end only when blocks were added.
            bool increasing = this.DataBlocks.Count < TotalBlocks;
            while (this.DataBlocks.Count < TotalBlocks) // increase DataBlocks
            {
                Rectangle rect = new Rectangle
                {
                    Height = BlockHeight,
                    Width = BlockWidth,
                    Margin = BlockMargin,
                    Fill = BlockBackground,
                    Tag = false
                };

                // The bindings replace the fixed sizes set above, so blocks follow later
                // BlockWidth and BlockHeight changes.
                rect.SetBinding(Rectangle.WidthProperty, new System.Windows.Data.Binding("BlockWidth") { Source = this });
                rect.SetBinding(Rectangle.HeightProperty, new System.Windows.Data.Binding("BlockHeight") { Source = this });

                DataBlocks.Add(rect);
            }
            if (increasing)
            {
                this.DynamicProgressScroller.ScrollToEnd();
            }
            // Surplus blocks are removed from the end, leaving the earlier blocks and their fill
            // state in place.
            while (this.DataBlocks.Count > TotalBlocks && this.DataBlocks.Count > 0) // decrease DataBlocks
            {
                DataBlocks.RemoveAt(DataBlocks.Count - 1);
            }
        }

        private void UpdateCompletedBlocks()
        {
            // For 50 percent of 10 blocks this is 5, and the loop fills indices 0 through 4; the
            // cast truncates, so 33 percent of 10 gives 3.
            int posToUpdate = (int)((float)PercentFill / 100.0 * this.DataBlocks.Count);

            for (int i = 0; i < this.DataBlocks.Count; ++i)
            {
                Rectangle rect = this.DataBlocks.ElementAt(i);
                // The Tag check skips blocks whose state already matches, so Fill is assigned only
                // on a change.
                if (i < posToUpdate && (bool)rect.Tag == false) //if the element is currently empty, fill it up
                {
                    rect.Fill = this.BlockForground;
                    rect.Tag = true;
                }
                if (i >= posToUpdate && (bool)rect.Tag == true) // if its full, empty it
                {
                    rect.Fill = this.BlockBackground;
                    rect.Tag = false;
                }
            }
        }

        private object CalculateBlocksPerRow()
        {
            // Example: a width of 200 with 18-wide blocks and margins of 1 on each side gives
            // floor(200 / 20) = 10 blocks per row.
            return (int)Math.Floor(ContainerWidthConstraint / (BlockWidth + BlockMargin.Left + BlockMargin.Right));

        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
