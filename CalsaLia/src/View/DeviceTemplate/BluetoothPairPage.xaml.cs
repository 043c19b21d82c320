using System.Windows.Controls;

namespace CalsaLia.View.DeviceTemplate
{
    /// <summary>
    /// The Bluetooth pairing sub-page (MenuType.Menu_System_BTPair). Its bindings are in the XAML.
    /// </summary>
    public partial class BluetoothPairPage : UserControl
    {
        #region Constructor

        public BluetoothPairPage()
        {
            // InitializeComponent loads the XAML and its bindings; nothing else runs at
            // construction.
            InitializeComponent();
        }

        #endregion
    }
}
