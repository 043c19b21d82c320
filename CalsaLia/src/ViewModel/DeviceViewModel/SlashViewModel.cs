using CalsaLia.Device;

namespace CalsaLia.ViewModel.DeviceViewModel
{
    /// <summary>
    /// The page of a Slash camera: its firmware update.
    /// </summary>
    public class SlashViewModel : UpgradePageViewModel
    {
        /// <summary>
        /// Passes PageType.Slash, which the base uses in its log lines and to tell whether this
        /// page is the one shown.
        /// </summary>
        public SlashViewModel() : base(PageType.Slash)
        {
        }
    }
}
