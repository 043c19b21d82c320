/*
 * Holds one certificate's fields as read from JSON and adds two computed properties that are not
 * serialized: a readable label for the certificate type and an expiry flag. The expiry check
 * parses the stored date text and compares it with the local clock.
 */
using System;
using GalaSoft.MvvmLight;
using Newtonsoft.Json;
using CalsaLia.Event;
using CalsaLia.LogTool;

namespace CalsaLia.ViewModel.DeviceViewModel
{
    public class CertificateInfo : ObservableObject
    {
        [JsonProperty("issueTo")]
        public string IssuedTo { get; set; }

        [JsonProperty("issuer")]
        public string IssuedBy { get; set; }

        [JsonProperty("validDate")]
        public string ExpirationTime { get; set; }

        [JsonProperty("type")]
        public string CertType { get; set; }

        [JsonIgnore]
        public string DisplayCertType
        {
            get
            {
                var displayname = string.Empty;
                if (!string.IsNullOrEmpty(CertType))
                {
                    // Any type not listed here, and a null or empty type, gives an empty label.
                    switch (CertType)
                    {
                        case "wifiClientCert":
                            displayname = "Wi-Fi, User";
                            break;
                        case "wifiCaCert":
                            displayname = "Wi-Fi, CA";
                            break;
                        case "provisionClient":
                            displayname = "Provisioning, Client";
                            break;
                        case "provisionServerCa":
                            displayname = "Provisioning, CA";
                            break;
                    }
                }

                return displayname;
            }
        }

        [JsonIgnore]
        public bool Expired
        {
            get
            {
                var expired = false;
                DateTime expTime;
                //Try yyyy-MM-dd format
                var newTimeFormat = string.Empty;
                // ExpirationTime must not be null, since it is split here. A five-token value such
                // as "Mar 5 12:00:00 2030 GMT" is rearranged to "2030-Mar-5", which the yyyy-MMM-d
                // fallback can parse.
                var givenTimeFormat = ExpirationTime.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (givenTimeFormat.Length == 5)
                {
                    newTimeFormat = $"{givenTimeFormat[3]}-{givenTimeFormat[0]}-{givenTimeFormat[1]}";
                }

                // The plain yyyy-MM-dd form is tried first. The rearranged text is tried only if
                // that fails, and it stays empty unless there were five tokens.
                if (DateTime.TryParseExact(ExpirationTime, @"yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out expTime)
                || DateTime.TryParseExact(newTimeFormat, @"yyyy-MMM-d", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out expTime))
                {
                    LogHelper.Debug("ExpirationTime is {0}, now time is {1}", expTime.ToString(), DateTime.Now.ToString());
                    // The parsed date has no time part, so on the expiry day itself the
                    // certificate already counts as expired once midnight has passed.
                    if (DateTime.Compare(expTime, DateTime.Now) < 0)
                    {
                        expired = true;
                    }
                }
                else
                {
                    // A date that matches neither format is treated as expired.
                    expired = true;
                }

                return expired;
            }
        }

        public CertificateInfo()
        {
        }
    }
}
