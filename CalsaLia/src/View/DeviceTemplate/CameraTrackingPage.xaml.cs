using System.Windows.Controls;

namespace CalsaLia.View.DeviceTemplate
{
    /// <summary>
    /// The camera-tracking sub-page (PageType.CameraTracking). Its bindings are in the XAML.
    /// </summary>
    public partial class CameraTrackingPage : UserControl
    {
        #region Constructor

        public CameraTrackingPage()
        {
            // InitializeComponent loads the XAML and its bindings; nothing else runs at
            // construction.
            InitializeComponent();
        }

        #endregion
    }
}
