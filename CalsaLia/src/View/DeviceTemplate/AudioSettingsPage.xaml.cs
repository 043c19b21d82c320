using System.Windows.Controls;

namespace CalsaLia.View.DeviceTemplate
{
    /// <summary>
    /// The audio-settings sub-page of a Utopia (MenuType.Menu_System_Audio_Settings). Its bindings are in the XAML.
    /// </summary>
    public partial class AudioSettingsPage : UserControl
    {
        #region Constructor

        public AudioSettingsPage()
        {
            // InitializeComponent loads the XAML and its bindings; the page holds no state of its
            // own.
            InitializeComponent();
        }

        #endregion
    }
}
