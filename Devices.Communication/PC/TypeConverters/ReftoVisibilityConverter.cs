/*
 * Maps an object reference to a Visibility for data binding, showing the element whenever the
 * bound value is non-null.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows.Data;
using System.Windows;

namespace Devices.Communication.PC.TypeConverters
{
    public class ReftoVisibilityConverter : IValueConverter
    {

        #region IValueConverter Members

        object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                // Hidden rather than Collapsed keeps the element's layout space reserved while it
                // is invisible.
                return Visibility.Hidden;
            }

            return Visibility.Visible;
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
