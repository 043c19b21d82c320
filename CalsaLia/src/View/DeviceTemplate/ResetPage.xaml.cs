using System.Windows.Controls;

namespace CalsaLia.View.DeviceTemplate
{
    /// <summary>
    /// The factory-reset and rescue sub-page (PageType.Reset). Its bindings are in the XAML.
    /// </summary>
    public partial class ResetPage : UserControl
    {
        #region Constructor

        public ResetPage()
        {
            // InitializeComponent loads the XAML and its bindings; nothing else runs at
            // construction.
            InitializeComponent();
        }

        #endregion
    }
}
