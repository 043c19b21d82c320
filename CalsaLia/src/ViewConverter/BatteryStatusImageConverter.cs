/*
 * Picks one of four battery images for a charge level. The bitmaps are loaded once per converter
 * instance from relative resource paths, and every conversion returns those same instances.
 * ConvertBack returns null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows;

namespace CalsaLia.ViewConverter
{
    public class BatteryStatusImageConverter : IValueConverter
    {
        private BitmapImage low = new BitmapImage(new Uri("/Resources/Image/common/battery_Low@2x.png", UriKind.Relative));
        private BitmapImage mid = new BitmapImage(new Uri("/Resources/Image/common/battery_middle@2x.png", UriKind.Relative));
        private BitmapImage high = new BitmapImage(new Uri("/Resources/Image/common/battery_high@2x.png", UriKind.Relative));
        private BitmapImage empty = new BitmapImage(new Uri("/Resources/Image/common/battery_empty@2x.png", UriKind.Relative));

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a boxed float, because a boxed double or int throws on this
            // unboxing cast.
            float batteryValue = (float)value;

            // The bands are: 5 or less gives empty, above 5 up to 30 gives low, above 30 and below
            // 80 gives mid, and 80 or more gives high. For example, 30 gives low and 80 gives
            // high. NaN fails every comparison and so gives high.
            if (batteryValue <= 5)
            {
                return empty;
            }
            else if (batteryValue > 5 && batteryValue <= 30)
            {
                return low;
            }
            else if (batteryValue > 30 && batteryValue < 80)
            {
                return mid;
            }
            else
            {
                return high;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
