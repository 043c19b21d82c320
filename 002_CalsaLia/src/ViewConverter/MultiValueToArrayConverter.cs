using System;
using System.Globalization;
using System.Windows.Data;

namespace CalsaLia.ViewConverter
{
    /// <summary>
    /// Hands the values of a MultiBinding on as one object[], so that a command
    /// that reads several parameters gets them in the order the bindings list them.
    /// </summary>
    public class MultiValueToArrayConverter : IMultiValueConverter
    {
        #region IMultiValueConverter

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Copy: WPF reuses the array it passes in
            return values == null ? null : (object[])values.Clone();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
