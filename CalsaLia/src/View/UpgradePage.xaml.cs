using System.Windows.Controls;

namespace CalsaLia.View
{
    /// <summary>
    /// The page of a Slash or a VoxBox: the device and its firmware update (DeviceUpgradeViewModel).
    /// </summary>
    public partial class UpgradePage : UserControl
    {
        #region Constructor

        /// <summary>
        /// Only loads the XAML; nothing else is set up in code here.
        /// </summary>
        public UpgradePage()
        {
            InitializeComponent();
        }

        #endregion
    }
}
