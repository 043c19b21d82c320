using System.Windows.Controls;

namespace CalsaLia.View.DeviceTemplate
{
    /// <summary>
    /// The configuration import and export sub-page (MenuType.Menu_Admin_Configuration). Its bindings are in the XAML.
    /// </summary>
    public partial class ConfigurationPage : UserControl
    {
        #region Constructor

        public ConfigurationPage()
        {
            // InitializeComponent loads the XAML and its bindings; the page holds no state of its
            // own.
            InitializeComponent();
        }

        #endregion
    }
}
