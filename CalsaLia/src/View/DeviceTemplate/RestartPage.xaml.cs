using System.Windows.Controls;

namespace CalsaLia.View.DeviceTemplate
{
    /// <summary>
    /// The restart sub-page (MenuType.Menu_Admin_Restart). Its bindings are in the XAML.
    /// </summary>
    public partial class RestartPage : UserControl
    {
        #region Constructor

        public RestartPage()
        {
            // InitializeComponent loads the XAML and its bindings; nothing else runs at
            // construction.
            InitializeComponent();
        }

        #endregion
    }
}
