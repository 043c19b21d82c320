/*
 * Tests how MainViewModel moves between pages, how the device list follows the device manager's
 * arrival and removal events, and the static rules that UtopiaViewModel and CertificateInfo keep.
 * Pages are resolved through SimpleIoc and navigation travels over the default messenger, so each
 * test registers a throwaway recipient and unregisters it in finally. Manager events are raised by
 * invoking the private delegate field of the DeviceManager singleton through reflection. The class
 * joins the DeviceManagerEvents collection, so it runs one after the other with the other tests
 * that raise those events.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json.Linq;
using CalsaLia.Device;
using CalsaLia.Device.DeviceEventArgs;
using CalsaLia.Device.DeviceManagement;
using CalsaLia.ViewModel;
using CalsaLia.ViewModel.DeviceViewModel;
using Xunit;

namespace CalsaLia.Tests
{
    /// <summary>
    /// The navigation, the device list and the rules the page view models rest on.
    /// The OOB and the Utopia page build WPF objects (Application.Current, BitmapImage), which Mono lacks,
    /// so the OOB's walk is tested through the rule that moves it.
    /// </summary>
    [Collection(DeviceManagerEvents.Name)]
    public class ViewModelTests
    {
        #region Navigation

        [Fact]
        public void NavigationShowsTheDevicePageOnceAndHandsItTheDevice()
        {
            // Registered so that the main view model can resolve the page; the test later fetches
            // the same instance through GetInstance.
            SimpleIoc.Default.Register<SlashViewModel>();
            CYDEZOSlash slash = new CYDEZOSlash(null);
            MainViewModel main = new MainViewModel(null);
            List<CurrentUIViewChangedMessage> changes = new List<CurrentUIViewChangedMessage>();
            object recipient = new object();
            Messenger.Default.Register<CurrentUIViewChangedMessage>(recipient, changes.Add);
            try
            {
                // The same message that the device list sends when a device is selected, as the
                // device list test shows.
                Messenger.Default.Send(new ViewNavigationMessage(PageType.Slash, slash));

                Assert.Equal(PageType.Slash, main.ShowingPageType);
                SlashViewModel page = SimpleIoc.Default.GetInstance<SlashViewModel>();
                Assert.Same(page, main.CurrentViewModel);
                Assert.Same(slash, page.TargetDevice);
                // One change, from DeviceList to Slash, carrying the device; DeviceList as the
                // previous page means the main view model starts on the list.
                CurrentUIViewChangedMessage change = Assert.Single(changes);
                Assert.Equal(PageType.DeviceList, change.PreviousPage);
                Assert.Equal(PageType.Slash, change.CurrentPage);
                Assert.Same(slash, change.MessageParam);

                // A sub-page keeps the device page and its device.
                main.NavigateCommand.Execute("Camera");
                // A sub-page is named by string: ShowingPageType changes, but the view model
                // instance and its device stay the same.
                Assert.Equal(PageType.Camera, main.ShowingPageType);
                Assert.Same(page, main.CurrentViewModel);
                Assert.Same(slash, page.TargetDevice);
                Assert.Equal(PageType.Slash, changes[1].PreviousPage);
            }
            finally
            {
                Messenger.Default.Unregister(recipient);
                // Cleanup is called so that this view model no longer takes navigation messages
                // sent by later tests.
                main.Cleanup();
            }
        }

        [Fact]
        public void TheSlashPageStartsUncheckedForEachDevice()
        {
            SlashViewModel page = new SlashViewModel();
            page.SetDevice(new CYDEZOSlash(null));
            // A newly given device starts as CheckFailed with the up-to-date mark collapsed.
            Assert.Equal(FWUpdateStatus.CheckFailed, page.DeviceUpgrade.FirmwareUpdateStatus);
            Assert.Equal("Collapsed", page.DeviceUpgrade.UpToDateVisibility);

            // The result found for one device is not shown for the next.
            page.DeviceUpgrade.FirmwareDetectionStatus = FWDetectionStatus.WaitingForUpdate;
            // A second SetDevice after the detection status was changed must reset the update
            // status to CheckFailed.
            page.SetDevice(new CYDEZOSlash(null));
            Assert.Equal(FWUpdateStatus.CheckFailed, page.DeviceUpgrade.FirmwareUpdateStatus);
        }

        #endregion

        #region Device list

        [Fact]
        public void DeviceListFollowsArrivalAndRemovalAndOpensTheProductPage()
        {
            CYDEZOSlash slash = new CYDEZOSlash(null);
            DeviceListViewModel list = new DeviceListViewModel();
            List<ViewNavigationMessage> navigations = new List<ViewNavigationMessage>();
            object recipient = new object();
            Messenger.Default.Register<ViewNavigationMessage>(recipient, navigations.Add);
            try
            {
                // The same device arrives twice; Assert.Single with an expected item requires
                // exactly one entry, so the second arrival must not add a duplicate.
                RaiseManagerEvent("DeviceArrivalEvent", slash);
                RaiseManagerEvent("DeviceArrivalEvent", slash);
                Assert.Single(list.DeviceList, slash);

                // Selecting a device sends one navigation message to the product page, with the
                // device as its parameter.
                list.SelectDeviceCommand.Execute(slash);
                ViewNavigationMessage navigation = Assert.Single(navigations);
                Assert.Equal(PageType.Slash, navigation.TargetPage);
                Assert.Same(slash, navigation.MessageParam);

                RaiseManagerEvent("DeviceRemovalEvent", slash);
                Assert.DoesNotContain(slash, list.DeviceList);
            }
            finally
            {
                Messenger.Default.Unregister(recipient);
            }
        }

        [Fact]
        public void ACancelledRemoteSignInOfADeviceNoLongerListedIsIgnored()
        {
            UpgradeViewModel upgrade = new UpgradeViewModel();
            try
            {
                // Content "UNPLUGGED", notification "CancelSignInRemote": no listed device has
                // that content, and the test passes if handling it throws nothing.
                Messenger.Default.Send(new NotificationMessage<string>("UNPLUGGED", "CancelSignInRemote"));
            }
            finally
            {
                // Its arrival and removal handlers reach Application.Current, which Mono lacks: they leave the manager.
                upgrade.Cleanup();
                // Rebuilds each handler from the view model and its method name; a delegate with
                // the same target and method is equal to the one subscribed, so RemoveEventHandler
                // detaches it.
                foreach (string eventName in new[] { "DeviceArrivalEvent", "DeviceRemovalEvent" })
                {
                    typeof(DeviceManager<USBDeviceManager>).GetEvent(eventName).RemoveEventHandler(DeviceManager<USBDeviceManager>.GetInstance(),
                        Delegate.CreateDelegate(typeof(OnDeviceChangedEvent), upgrade, "UpgradeViewModel_" + eventName));
                }
            }
        }

        /// <summary>
        /// Raises an event of the device manager as its detection does (DeviceManager.OnDeviceArrival / OnDeviceRemoval).
        /// </summary>
        private static void RaiseManagerEvent(string eventName, PLCMUSBDevice device)
        {
            // Runs every subscriber synchronously on the test's thread. With no subscriber the
            // field is null and the call throws NullReferenceException.
            USBDeviceManager manager = DeviceManager<USBDeviceManager>.GetInstance();
            // The private field that backs the event of the same name.
            FieldInfo field = typeof(DeviceManager<USBDeviceManager>).GetField(eventName, BindingFlags.Instance | BindingFlags.NonPublic);
            OnDeviceChangedEvent handlers = (OnDeviceChangedEvent)field.GetValue(manager);
            handlers(manager, new DeviceChangeEventArgs { CYDEZODevice = device });
        }

        #endregion

        #region Rules

        /// <summary>
        /// A stage moves on only when the device accepts the request that stage sends: Country and
        /// DeviceName both move on the general setting, while WiFi does not move on UTOPIA_WIFI and
        /// Complete does not move on UTOPIA_OOB.
        /// </summary>
        [Theory]
        [InlineData(OOBStage.SignIn, OP_CODE.UTOPIA_LOGIN, true)]
        [InlineData(OOBStage.SignIn, OP_CODE.UTOPIA_PASSWORD, false)]
        [InlineData(OOBStage.ChangePWD, OP_CODE.UTOPIA_PASSWORD, true)]
        [InlineData(OOBStage.Country, OP_CODE.UTOPIA_GENERAL_SETTING, true)]
        [InlineData(OOBStage.DeviceName, OP_CODE.UTOPIA_GENERAL_SETTING, true)]
        [InlineData(OOBStage.WiFi, OP_CODE.UTOPIA_WIFI, false)]
        [InlineData(OOBStage.Provisioning, OP_CODE.UTOPIA_PROVISION_SERVER, true)]
        [InlineData(OOBStage.Complete, OP_CODE.UTOPIA_OOB, false)]
        public void EachOOBStageEndsWhenTheDeviceAcceptsItsOwnRequest(OOBStage stage, OP_CODE accepted, bool moves)
        {
            Assert.Equal(moves, UtopiaViewModel.IsOOBStepDone(stage, accepted));
        }

        [Fact]
        public void ListRepliesAreReadAsArraysOrFromTheirObject()
        {
            // Array items can be plain strings or objects with an "ssid"; both are read as names,
            // in order.
            Assert.Equal(new[] { "home", "office" }, UtopiaViewModel.ReadSSIDNames(UtopiaViewModel.FindArray(JToken.Parse("[\"home\", {\"ssid\": \"office\"}]"))));
            // In an object, the array is found under its key ("cert_info" here), and its "type" is
            // deserialized into CertType.
            JArray certificates = UtopiaViewModel.FindArray(JToken.Parse("{\"count\": 1, \"cert_info\": [{\"type\": \"wifiCaCert\", \"validDate\": \"2099-01-31\"}]}"));
            CertificateInfo certificate = Assert.Single(certificates.ToObject<List<CertificateInfo>>());
            Assert.Equal("wifiCaCert", certificate.CertType);
            // An object that holds no array gives null.
            Assert.Null(UtopiaViewModel.FindArray(JToken.Parse("{\"count\": 0}")));
        }

        /// <summary>
        /// Dates in the "Mon dd hh:mm:ss yyyy GMT" form, with day 5 padded by a space and day 15
        /// not, and ISO dates; 2099 has not passed, 2001 has, and text that does not parse counts
        /// as expired.
        /// </summary>
        [Theory]
        [InlineData("Mar  5 12:00:00 2099 GMT", false)]
        [InlineData("Mar 15 12:00:00 2099 GMT", false)]
        [InlineData("Mar  5 12:00:00 2001 GMT", true)]
        [InlineData("2099-01-31", false)]
        [InlineData("2001-01-31", true)]
        [InlineData("some day", true)]
        public void ACertificateExpiresOnItsDateWhateverItsDayPadding(string validDate, bool expired)
        {
            Assert.Equal(expired, new CertificateInfo { ExpirationTime = validDate }.Expired);
        }

        #endregion
    }
}
