using System;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using CalsaLia.Device;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.LogTool;
using CalsaLia.Model;
using CalsaLia.ViewModel.DeviceViewModel;

namespace CalsaLia.ViewModel
{
    /// <summary>
    /// The main window's view model: it owns the navigation between the pages.
    /// A ViewNavigationMessage names the page to show and, for a device page, the device to show;
    /// every change of page is announced with one CurrentUIViewChangedMessage.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        #region Fields

        private PageType _showingPageType = PageType.DeviceList;
        private object _currentViewModel;

        #endregion

        #region Constructor

        /// <summary>
        /// Resolves no page view model here: UpgradeViewModel's constructor asks for this one.
        /// </summary>
        public MainViewModel(IDataService dataService)
        {
            // NavigateCommand sends this same message, so every change of page, from any sender,
            // goes through OnViewNavigation.
            MessengerInstance.Register<ViewNavigationMessage>(this, OnViewNavigation);
            NavigateCommand = new RelayCommand<object>(Navigate);
        }

        #endregion

        #region Properties

        /// <summary>
        /// The page shown now.
        /// </summary>
        public PageType ShowingPageType
        {
            get
            {
                return _showingPageType;
            }
            private set
            {
                Set(ref _showingPageType, value);
            }
        }

        /// <summary>
        /// The view model of the page the main window shows (its data template chooses the view).
        /// A device's sub-pages (camera, network, ...) keep the view model of the device page.
        /// </summary>
        public object CurrentViewModel
        {
            get
            {
                // The first page's view model is resolved on the first binding read, not in the
                // constructor.
                if (_currentViewModel == null)
                {
                    _currentViewModel = GetPageViewModel(ShowingPageType);
                }
                return _currentViewModel;
            }
            private set
            {
                Set(ref _currentViewModel, value);
            }
        }

        /// <summary>
        /// Shows the page named by the parameter (a PageType or its name), for the device shown now.
        /// </summary>
        public ICommand NavigateCommand { get; private set; }

        #endregion

        #region Navigation

        private void Navigate(object parameter)
        {
            PageType target;
            if (parameter is PageType)
            {
                target = (PageType)parameter;
            }
            else if (parameter == null || !Enum.TryParse(parameter.ToString(), out target))
            {
                LogHelper.Warn("MainViewModel::Navigate unknown page {0}", parameter);
                return;
            }

            // No device is sent, so a device page keeps the device set on it earlier.
            MessengerInstance.Send(new ViewNavigationMessage(target, null));
        }

        private void OnViewNavigation(ViewNavigationMessage message)
        {
            PageType previous = ShowingPageType;
            LogHelper.Info("MainViewModel::OnViewNavigation {0} -> {1}", previous, message.TargetPage);

            object pageViewModel = GetPageViewModel(message.TargetPage);
            // A sub-page gets null here, so CurrentViewModel stays and the device page's view
            // model keeps showing.
            if (pageViewModel != null)
            {
                BaseViewModel deviceViewModel = pageViewModel as BaseViewModel;
                // Tested before USBDevice, so an object of both types takes the PLCMUSBDevice
                // overload.
                if (deviceViewModel != null && message.MessageParam is PLCMUSBDevice)
                {
                    deviceViewModel.SetDevice((PLCMUSBDevice)message.MessageParam);
                }
                else if (deviceViewModel != null && message.MessageParam is USBDevice)
                {
                    deviceViewModel.SetDevice((USBDevice)message.MessageParam);
                }
                // Set before the page type and the message, so listeners of either see the new
                // view model.
                CurrentViewModel = pageViewModel;
            }

            ShowingPageType = message.TargetPage;
            // Sent even when the page doesn't change; previous was read before ShowingPageType
            // changed.
            MessengerInstance.Send(new CurrentUIViewChangedMessage(previous, message.TargetPage, message.MessageParam));
        }

        /// <summary>
        /// The view model of a top-level page, or null for a sub-page of the device page.
        /// </summary>
        private static object GetPageViewModel(PageType page)
        {
            // GetInstance returns the one registered instance each time, so a page keeps its state
            // between visits.
            switch (page)
            {
                case PageType.DeviceList:
                    return SimpleIoc.Default.GetInstance<DeviceListViewModel>();
                case PageType.DeviceUpgrade:
                    return SimpleIoc.Default.GetInstance<UpgradeViewModel>();
                case PageType.Utopia:
                    return SimpleIoc.Default.GetInstance<UtopiaViewModel>();
                case PageType.Slash:
                    return SimpleIoc.Default.GetInstance<SlashViewModel>();
                case PageType.VoxBox:
                    return SimpleIoc.Default.GetInstance<VoxBoxViewModel>();
                default:
                    return null;
            }
        }

        #endregion
    }
}
