using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace CalsaLia.ViewConverter
{
    /// <summary>
    /// Hands the values of a MultiBinding on as one object[], so that a command
    /// that reads several parameters gets them in the order the bindings list them.
    /// A value whose binding found no source (DependencyProperty.UnsetValue) is handed on as null.
    /// </summary>
    public class MultiValueToArrayConverter : IMultiValueConverter
    {
        #region IMultiValueConverter

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // A null array gives null, and the commands return early on a null parameter.
            if (values == null)
            {
                return null;
            }

            // Copy: WPF reuses the array it passes in
            object[] result = new object[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                // A reference comparison with the UnsetValue singleton.
                result[i] = values[i] == DependencyProperty.UnsetValue ? null : values[i];
            }
            return result;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // One-way only: binding back throws.
            throw new NotSupportedException();
        }

        #endregion
    }
}
