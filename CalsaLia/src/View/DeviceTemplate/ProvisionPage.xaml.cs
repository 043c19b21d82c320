using System.Windows.Controls;

namespace CalsaLia.View.DeviceTemplate
{
    /// <summary>
    /// The provisioning sub-page (PageType.Provision). Its bindings are in the XAML.
    /// </summary>
    public partial class ProvisionPage : UserControl
    {
        #region Constructor

        public ProvisionPage()
        {
            // InitializeComponent loads the XAML and its bindings; nothing else runs at
            // construction.
            InitializeComponent();
        }

        #endregion
    }
}
