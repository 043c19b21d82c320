using System.Windows.Controls;

namespace CalsaLia.View.DeviceTemplate
{
    /// <summary>
    /// The general-settings sub-page (MenuType.Menu_Admin_General). Its bindings are in the XAML.
    /// </summary>
    public partial class GeneralPage : UserControl
    {
        #region Constructor

        public GeneralPage()
        {
            // InitializeComponent loads the XAML and its bindings; nothing else runs at
            // construction.
            InitializeComponent();
        }

        #endregion
    }
}
