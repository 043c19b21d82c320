using System.Windows.Controls;

namespace CalsaLia.View.DeviceTemplate
{
    /// <summary>
    /// The device-log sub-page of a Utopia (MenuType.Menu_Diagnostics_Log). Its bindings are in the XAML.
    /// </summary>
    public partial class LogPage : UserControl
    {
        #region Constructor

        public LogPage()
        {
            // InitializeComponent loads the XAML and its bindings; nothing else runs at
            // construction.
            InitializeComponent();
        }

        #endregion
    }
}
