using System.Windows.Controls;

namespace CalsaLia.View.DeviceTemplate
{
    /// <summary>
    /// The status sub-page (MenuType.Menu_Status). Its bindings are in the XAML.
    /// </summary>
    public partial class StatusPage : UserControl
    {
        #region Constructor

        public StatusPage()
        {
            // InitializeComponent loads the XAML and its bindings; nothing else runs at
            // construction.
            InitializeComponent();
        }

        #endregion
    }
}
