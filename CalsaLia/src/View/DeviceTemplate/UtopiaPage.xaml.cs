using System.Windows.Controls;

namespace CalsaLia.View.DeviceTemplate
{
    /// <summary>
    /// The page of a Utopia or White: the OOB wizard, or the menu of MenuType and the sub-page it selects. Its bindings are in the XAML.
    /// </summary>
    public partial class UtopiaPage : UserControl
    {
        #region Constructor

        public UtopiaPage()
        {
            // InitializeComponent loads the XAML and its bindings; the page holds no state of its
            // own.
            InitializeComponent();
        }

        #endregion
    }
}
