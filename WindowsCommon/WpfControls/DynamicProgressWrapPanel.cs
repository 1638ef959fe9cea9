/*
 * WrapPanel that records the width it is measured with in WidthConstraint, so a OneWayToSource
 * binding can pass the available width to its owner.
 */
using System.Windows;
using System.Windows.Controls;

namespace WindowsCommon.WpfControls
{
    public class DynamicProgressWrapPanel : WrapPanel
    {
        public static readonly DependencyProperty WidthConstraintProperty =
            DependencyProperty.Register("WidthConstraint", typeof(double), typeof(DynamicProgressWrapPanel), new FrameworkPropertyMetadata(0.0)
        );

        public double WidthConstraint {get { return (double)GetValue(WidthConstraintProperty); } set { SetCurrentValue(WidthConstraintProperty, value); } }

        protected override Size MeasureOverride(Size constraint)
        {
            // Stored before measuring the children.
            this.SetCurrentValue(WidthConstraintProperty,constraint.Width);
            return base.MeasureOverride(constraint);
        }
    }
}
