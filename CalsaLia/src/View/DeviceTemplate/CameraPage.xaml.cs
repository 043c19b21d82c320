using System.Windows.Controls;

namespace CalsaLia.View.DeviceTemplate
{
    /// <summary>
    /// The camera sub-page (PageType.Camera): the video, zoom, pan, tilt and presets. Its bindings are in the XAML.
    /// </summary>
    public partial class CameraPage : UserControl
    {
        #region Constructor

        public CameraPage()
        {
            // InitializeComponent loads the XAML and its bindings; nothing else runs at
            // construction.
            InitializeComponent();
        }

        #endregion
    }
}
