using System.Windows.Controls;

namespace CalsaLia.View.DeviceTemplate
{
    /// <summary>
    /// The certificates sub-page (PageType.Certificates). Its bindings are in the XAML.
    /// </summary>
    public partial class CertificatesPage : UserControl
    {
        #region Constructor

        public CertificatesPage()
        {
            // InitializeComponent loads the XAML and its bindings; nothing else runs at
            // construction.
            InitializeComponent();
        }

        #endregion
    }
}
