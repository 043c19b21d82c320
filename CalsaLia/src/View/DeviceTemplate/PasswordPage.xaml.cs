using System.Windows.Controls;

namespace CalsaLia.View.DeviceTemplate
{
    /// <summary>
    /// The password sub-page (MenuType.Menu_Admin_Password). Its bindings are in the XAML.
    /// </summary>
    public partial class PasswordPage : UserControl
    {
        #region Constructor

        public PasswordPage()
        {
            // InitializeComponent loads the XAML and its bindings; nothing else runs at
            // construction.
            InitializeComponent();
        }

        #endregion
    }
}
