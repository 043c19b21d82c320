/*
 * Turns a relative image path string into a BitmapImage. A null or empty path gives null, so the
 * bound image shows nothing. ConvertBack is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace CalsaLia.ViewConverter
{
    public class PathToImage : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string path = (string)value;
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            // The path must be a relative URI, because an absolute one such as a drive path makes
            // the Uri constructor throw UriFormatException.
            return new BitmapImage(new Uri(path, UriKind.Relative));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
