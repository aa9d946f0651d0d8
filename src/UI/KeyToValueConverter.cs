/*
 * Two one-way WPF binding converters: one looks up an integer key in a dictionary passed as the
 * converter parameter, the other formats a value with the format string passed as the parameter;
 * both return null from ConvertBack.
 */
using System;
using System.Collections.Generic;
using System.Windows.Data;
using System.Globalization;

namespace Ambulance.UI
{
    public class KeyToValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo ci)
        {
            if (value != null)
            {
                // The parameter must be an IDictionary<int, string>; a key not present throws
                // KeyNotFoundException.
                return(((System.Collections.Generic.IDictionary<int, string>)(parameter))[System.Convert.ToInt32(value)]);
            }
            else return ("error");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo ci)
        {
            return null;
        }
    }
    public class FormatDataConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo ci)
        {
            if (value != DBNull.Value && value != null)
            {
                // The value must implement IFormattable; ci is not used, a null provider is passed
                // instead.
                return ((IFormattable)value).ToString((string)parameter, null);
                
            }
            else return ("");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo ci)
        {
            return null;
        }
    }
}
