/*
 * Value converter that returns the negation of a bool, in both directions. Any input that is not a
 * bool, including null, becomes false.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SYDATRA.ViewModels
{
    /// <summary>
    /// bool 값을 반전시키는 컨버터 (true -> false, false -> true)
    /// </summary>
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is bool b)
            {
                return !b;
            }
            return false;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is bool b)
            {
                return !b;
            }
            return false;
        }
    }
}
