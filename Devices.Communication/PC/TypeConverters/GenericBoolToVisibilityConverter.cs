/*
 * Converts a bool to a Visibility for data binding. True gives Visible and false gives Collapsed,
 * or another Visibility named in a string parameter. A leading "!" in the parameter inverts the
 * bool first. Non-bool values pass through unchanged.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace Devices.Communication.PC.TypeConverters
{
    public class GenericBoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool)
            {
                bool parameterInverse = false;
                bool booleanValue = (bool)value;
                Visibility trueVisibility = Visibility.Visible;
                Visibility falseVisibility = Visibility.Collapsed;

                if (parameter != null && parameter is string)
                {
                    string parameterString = (string)parameter;
                    // Example: "!Hidden" inverts the value and makes Hidden the false result, so
                    // true shows Hidden and false shows Visible.
                    if (parameterString.StartsWith("!"))
                    {
                        parameterInverse = true;
                        parameterString = parameterString.Substring(1);
                    }

                    // The name must match exactly. An unrecognized name leaves Collapsed as the
                    // false result.
                    foreach (Visibility visibility in typeof(Visibility).GetEnumValues())
                    {
                        if (typeof(Visibility).GetEnumName(visibility) == parameterString)
                        {
                            falseVisibility = visibility;
                            break;
                        }
                    }
                }

                if (parameterInverse)
                {
                    booleanValue = !booleanValue;
                }

                return booleanValue ? trueVisibility : falseVisibility;
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
} 
