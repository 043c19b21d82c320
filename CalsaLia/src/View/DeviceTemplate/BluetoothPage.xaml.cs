using System.Windows.Controls;

namespace CalsaLia.View.DeviceTemplate
{
    /// <summary>
    /// The Bluetooth-settings sub-page (MenuType.Menu_Admin_Bluetooth). Its bindings are in the XAML.
    /// </summary>
    public partial class BluetoothPage : UserControl
    {
        #region Constructor

        public BluetoothPage()
        {
            // InitializeComponent loads the XAML and its bindings; nothing else runs at
            // construction.
            InitializeComponent();
        }

        #endregion
    }
}
