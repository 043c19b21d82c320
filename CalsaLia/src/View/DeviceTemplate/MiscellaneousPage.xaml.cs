using System.Windows.Controls;

namespace CalsaLia.View.DeviceTemplate
{
    /// <summary>
    /// The miscellaneous sub-page of a White (PageType.Miscellaneous). Its bindings are in the XAML.
    /// </summary>
    public partial class MiscellaneousPage : UserControl
    {
        #region Constructor

        public MiscellaneousPage()
        {
            // InitializeComponent loads the XAML and its bindings; nothing else runs at
            // construction.
            InitializeComponent();
        }

        #endregion
    }
}
