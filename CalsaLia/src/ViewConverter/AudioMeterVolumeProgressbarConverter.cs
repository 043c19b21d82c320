/*
 * Turns a volume into a progress bar value of 100 divided by it. For example, 50 gives 2 and 25
 * gives 4. The value must be a boxed double, and ConvertBack is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace CalsaLia.ViewConverter
{
    public class AudioMeterVolumeProgressbarConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double volume = (double)value;
            return 100 / volume;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
