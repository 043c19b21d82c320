using CommonServiceLocator;

using GalaSoft.MvvmLight.Ioc;

using CalsaLia.Model;
using CalsaLia.ViewModel.DeviceViewModel;
using DirectShowLib;

namespace CalsaLia.ViewModel
{
    /// <summary>
    /// This class contains static references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// <para>
    /// See http://www.mvvmlight.net/documentation.php#locator for more info.
    /// </para>
    /// </summary>
    public class ViewModelLocator
    {
        static ViewModelLocator()
        {
            // Runs before any property below is read, so ServiceLocator.Current is always set up
            // when they use it.
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

            // Registered against the interface so MainViewModel's IDataService parameter resolves
            // to DeviceDataService.
            SimpleIoc.Default.Register<IDataService, DeviceDataService>();
            SimpleIoc.Default.Register<MainViewModel>();
            SimpleIoc.Default.Register<SettingViewModel>();
            SimpleIoc.Default.Register<SlashViewModel>();
            SimpleIoc.Default.Register<UtopiaViewModel>();
            SimpleIoc.Default.Register<VoxBoxViewModel>();
            SimpleIoc.Default.Register<UpgradeViewModel>();
            SimpleIoc.Default.Register<DeviceListViewModel>();
            // true creates it at once: its constructor registers for toast messages, which would
            // otherwise be missed until something asked for it.
            SimpleIoc.Default.Register<PopupToastMgr>(true);            //This class is a mixed class, it used by UI update logic normally.
        }

        /// <summary>
        /// Gets the Main property.
        /// </summary>
        public MainViewModel Main
        {
            get
            {
                // Each property returns the single registered instance, so bindings and code share
                // one view model.
                return ServiceLocator.Current.GetInstance<MainViewModel>();
            }
        }

        public SettingViewModel Setting
        {
            get
            {
                return ServiceLocator.Current.GetInstance<SettingViewModel>();
            }
        }

        public SlashViewModel Slash
        {
            get
            {
                return ServiceLocator.Current.GetInstance<SlashViewModel>();
            }
        }

        public UtopiaViewModel Utopia
        {
            get
            {
                return ServiceLocator.Current.GetInstance<UtopiaViewModel>();
            }
        }

        public VoxBoxViewModel VoxBox
        {
            get
            {
                return ServiceLocator.Current.GetInstance<VoxBoxViewModel>();
            }
        }

        public UpgradeViewModel UpgradeViewModel
        {
            get
            {
                return ServiceLocator.Current.GetInstance<UpgradeViewModel>();
            }
        }

        public DeviceListViewModel DeviceList
        {
            get
            {
                return ServiceLocator.Current.GetInstance<DeviceListViewModel>();
            }
        }

        public static void Cleanup()
        {
        }
    }
}
