using CalsaLia.Device;

namespace CalsaLia.ViewModel.DeviceViewModel
{
    /// <summary>
    /// The page of a VoxBox: its firmware update.
    /// </summary>
    public class VoxBoxViewModel : UpgradePageViewModel
    {
        /// <summary>
        /// All behaviour comes from UpgradePageViewModel; only the page type passed to it differs.
        /// </summary>
        public VoxBoxViewModel() : base(PageType.VoxBox)
        {
        }
    }
}
