using System.Windows.Controls;

namespace CalsaLia.View.DeviceTemplate
{
    /// <summary>
    /// The network sub-page of a White (PageType.NetworkSettings). Its bindings are in the XAML.
    /// </summary>
    public partial class NetworkPage : UserControl
    {
        #region Constructor

        public NetworkPage()
        {
            // InitializeComponent loads the XAML and its bindings; nothing else runs at
            // construction.
            InitializeComponent();
        }

        #endregion
    }
}
