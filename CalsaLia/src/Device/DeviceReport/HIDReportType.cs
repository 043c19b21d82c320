/*
 * Names the three kinds of HID report: input, output and feature.
 */
namespace CalsaLia.Device.DeviceReport
{
    #region Enum HIDReportType
    public enum HIDReportType
    {
        Input,
        Output,
        Feature
    }
    #endregion
}
