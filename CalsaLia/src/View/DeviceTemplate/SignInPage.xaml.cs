using System.Windows.Controls;

namespace CalsaLia.View.DeviceTemplate
{
    /// <summary>
    /// The admin sign-in sub-page (MenuType.Menu_Admin_Login). Its bindings are in the XAML.
    /// </summary>
    public partial class SignInPage : UserControl
    {
        #region Constructor

        public SignInPage()
        {
            // InitializeComponent loads the XAML and its bindings; nothing else runs at
            // construction.
            InitializeComponent();
        }

        #endregion
    }
}
