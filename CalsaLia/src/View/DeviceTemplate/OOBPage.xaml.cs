using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Navigation;
using CalsaLia.LogTool;

namespace CalsaLia.View.DeviceTemplate
{
    /// <summary>
    /// The out-of-box wizard of a Utopia or White: one panel per OOBStage. Its bindings are in the XAML.
    /// </summary>
    public partial class OOBPage : UserControl
    {
        #region Constructor

        public OOBPage()
        {
            InitializeComponent();
        }

        #endregion

        #region License

        /// <summary>
        /// A hyperlink outside a navigation window opens nothing by itself: the license opens in the browser.
        /// </summary>
        private void License_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            LogHelper.Info("OOBPage: open {0}", e.Uri);
            // AbsoluteUri passes the full link to the shell; marking the event handled ends its
            // routing here.
            Process.Start(e.Uri.AbsoluteUri);
            e.Handled = true;
        }

        #endregion
    }
}
