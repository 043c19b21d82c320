using System.Windows.Controls;

namespace CalsaLia.View.DeviceTemplate
{
    /// <summary>
    /// The audio-meter sub-page (PageType.AudioMeter). Its bindings are in the XAML.
    /// </summary>
    public partial class AudioMeterPage : UserControl
    {
        #region Constructor

        public AudioMeterPage()
        {
            // InitializeComponent loads the XAML and its bindings; nothing else runs at
            // construction.
            InitializeComponent();
        }

        #endregion
    }
}
