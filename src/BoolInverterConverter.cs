/*
 * Negates bool binding values in both directions, so the same converter serves one-way and two-way
 * WPF bindings.
 */
using System;
using System.Windows.Data;
using Renrilin;

namespace Renrilin
{
    public class BoolInverterConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool)
                return !((bool)value);
            // Non-bool values, including null, pass through unchanged instead of failing.
            return value;

        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool)
                return !((bool)value);
            return value;
        }
    }
}
