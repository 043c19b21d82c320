using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows;
using CalsaLia.Device;

namespace CalsaLia.ViewConverter
{
    public class WifiSignalStrengthImageConverter : IMultiValueConverter
    {
        /// <summary>
        /// The wifi0 to wifi3 fields are the plain strength levels and the _blue fields their blue
        /// variants. All are loaded once per converter instance and shared by every conversion.
        /// </summary>
        private BitmapImage wifi0 = new BitmapImage(new Uri("/Resources/Image/common/wifi_0@2x.png", UriKind.Relative));
        private BitmapImage wifi1 = new BitmapImage(new Uri("/Resources/Image/common/wifi_1@2x.png", UriKind.Relative));
        private BitmapImage wifi2 = new BitmapImage(new Uri("/Resources/Image/common/wifi_2@2x.png", UriKind.Relative));
        private BitmapImage wifi3 = new BitmapImage(new Uri("/Resources/Image/common/wifi_3@2x.png", UriKind.Relative));
        private BitmapImage wifi1_blue = new BitmapImage(new Uri("/Resources/Image/common/wifi_blue_1@2x.png", UriKind.Relative));
        private BitmapImage wifi2_blue = new BitmapImage(new Uri("/Resources/Image/common/wifi_blue_2@2x.png", UriKind.Relative));
        private BitmapImage wifi3_blue = new BitmapImage(new Uri("/Resources/Image/common/wifi_blue_3@2x.png", UriKind.Relative));
        private BitmapImage wifi_disconnect = new BitmapImage(new Uri("/Resources/Image/common/wifi_disconnect@2x.png", UriKind.Relative));

        /// <summary>
        /// These Ethernet and status-dot images are returned only for White devices.
        /// </summary>
        private BitmapImage ethernet_on = new BitmapImage(new Uri("/Resources/Image/common/ethernet_on_48.png", UriKind.Relative));
        private BitmapImage ethernet_off = new BitmapImage(new Uri("/Resources/Image/common/ethernet_off_48.png", UriKind.Relative));
        private BitmapImage status_dot_on = new BitmapImage(new Uri("/Resources/Image/common/stauts-dot-on.png", UriKind.Relative));
        private BitmapImage status_dot_off = new BitmapImage(new Uri("/Resources/Image/common/stauts-dot-off.png", UriKind.Relative));

        public object Convert(object[] value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null IP passes this cast and counts as disconnected.
            string ip = (string)value[0];
            bool connectStatus = false;
            if (!string.IsNullOrEmpty(ip) && ip != "0.0.0.0" && ip.ToUpper() != "NONE")
                connectStatus = true;

            // Index 1 must be a boxed float and index 2 a ProductType, or these casts throw. A
            // null interface name is allowed.
            float wifiSignallStrengthValue = (float)value[1];
            ProductType productType = (ProductType)value[2];
            string ActiveInterface = (string)value[3];

            // "wifi_settings" for the widget device wifi connect status; "status" for the status bar wifi connect status
            string connectWidget = parameter == null ? string.Empty : parameter.ToString();

            // A null parameter becomes an empty string, which matches neither "wifi_settings" nor
            // "status".
            if (connectStatus)
            {

                if (productType == ProductType.Utopia)
                {
                    // Utopia bands are: exactly 0 gives level 0, above 0 up to 30 gives level 1,
                    // above 30 and below 80 gives level 2, and anything else, including negative
                    // values, gives level 3. For example, 45 gives level 2. Level 0 has no blue
                    // variant.
                    if (wifiSignallStrengthValue == 0)
                    {
                        return wifi0;
                    }
                    else if (wifiSignallStrengthValue > 0 && wifiSignallStrengthValue <= 30)
                    {
                        // Only the "wifi_settings" parameter gets the blue variants, and any other
                        // parameter, including none, gets the plain ones.
                        if (connectWidget.Equals("wifi_settings"))
                        {
                            return wifi1_blue;
                        }
                        else
                        {
                            return wifi1;
                        } 
                    }
                    else if (wifiSignallStrengthValue > 30 && wifiSignallStrengthValue < 80)
                    {
                        if (connectWidget.Equals("wifi_settings"))
                        { 
                            return wifi2_blue;
                        }
                        else
                        {
                            return wifi2;
                        }
                        
                    }
                    else
                    {
                        if (connectWidget.Equals("wifi_settings"))
                        {
                            return wifi3_blue;
                        }
                        else
                        {
                            return wifi3;
                        }
                    }
                }
                else if (productType == ProductType.White)
                {
                    // A White device on Wi-Fi with "status" gets blue bars using the same bands as
                    // Utopia, while "wifi_settings" gets a lit dot whatever the strength.
                    if (ActiveInterface == "Wi-Fi")
                    {
                        if (connectWidget.Equals("status"))
                        {
                            // For example, a strength of 80 reaches the final branch and gives
                            // wifi3_blue.
                            if (wifiSignallStrengthValue == 0)
                            {
                                return wifi0;
                            }
                            else if (wifiSignallStrengthValue > 0 && wifiSignallStrengthValue <= 30)
                            {
                                return wifi1_blue;
                            }
                            else if (wifiSignallStrengthValue > 30 && wifiSignallStrengthValue < 80)
                            {
                                return wifi2_blue;
                            }
                            else
                            {
                                return wifi3_blue;
                            }
                        }
                        else if (connectWidget.Equals("wifi_settings"))
                        {
                            return status_dot_on;
                        }
                    }
                    else if (ActiveInterface == "Ethernet")
                    {
                        // On Ethernet the signal strength is ignored and only the parameter picks
                        // the icon.
                        if (connectWidget.Equals("status"))
                        {
                            return ethernet_on;
                        }
                        else if (connectWidget.Equals("wifi_settings"))
                        {
                            return status_dot_on;
                        }
                    }
                }

                // A connected device of any other product type, with any other interface, or with
                // an unmatched parameter gets null.
                return null;

            }
            else
            {
                if (productType == ProductType.Utopia)
                {
                    // A disconnected Utopia device gets this one icon whatever the interface or
                    // parameter.
                    return wifi_disconnect;
                }
                else if (productType == ProductType.White)
                {
                    // A disconnected White device gets an icon chosen by interface and parameter,
                    // mirroring the connected branch with off images.
                    if (ActiveInterface == "Wi-Fi")
                    {
                        if (connectWidget.Equals("status"))
                        {
                            return wifi_disconnect;
                        }
                        else if (connectWidget.Equals("wifi_settings"))
                        {
                            return status_dot_off;
                        }
                    }
                    else if (ActiveInterface == "Ethernet")
                    {
                        if (connectWidget.Equals("status"))
                        {
                            return ethernet_off;
                        }
                        else if (connectWidget.Equals("wifi_settings"))
                        {
                            return status_dot_off;
                        }
                    }
                    else if (ActiveInterface == "None")
                    {
                        // With interface "None", the status bar gets no image while the settings
                        // widget still shows an off dot.
                        if (connectWidget.Equals("status"))
                        {
                            return null;
                        }
                        else if (connectWidget.Equals("wifi_settings"))
                        {
                            return status_dot_off;
                        }
                    }
                }

                // Any other product type, interface or parameter while disconnected gets null.
                return null;

            }

        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
