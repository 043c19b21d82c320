/*
 * Sets up the main window shell: title bar commands, DWM frame rendering, extra system menu
 * entries and native message hooks. The constructor binds close and minimize, disables maximize
 * and runs ViewModelLocator.Cleanup when the window starts closing. Once the native handle exists,
 * OnSourceInitialized adds three system menu entries and hooks WinProc to act on them. It also
 * hooks HwndHandler and registers for USB notifications, so a device node change starts an
 * asynchronous device search. Clicking the template's icon image pops up the system menu under the
 * icon, scaled by the DPI read on Loaded, and posts the chosen command back to the window.
 */
using CalsaLia.ViewModel;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;
using CalsaLia.Win32ApiWrap;
using CalsaLia.DataAccess;
using CalsaLia.Device;
using CalsaLia.Device.Configuration;
using System.Windows.Media;
using GalaSoft.MvvmLight;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using CalsaLia.Device.DeviceManagement;
using System.Windows.Threading;
using System.Diagnostics;
using SysInteropMngd;
using NLog;


namespace CalsaLia.View
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    [TemplatePart(Name = "ICON_IMAGE", Type = typeof(Image))]
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Command IDs for the added system menu entries; WinProc matches the WM_SYSCOMMAND wParam
        /// against them, so they must not collide with the standard SC_ command values.
        /// </summary>
        private const int _LogCollectorID = 1598;
        private const int _HelpSysMenuID = 1599;
        public const int _AboutSysMenuID = 1600;

        //Right mouse click on the Title bar to get the SystemMenu
        public const int SC_MOVE = 0xF010;
        public const int HTCAPTION = 0x0002;

        /// <summary>
        /// Makes InsertMenu read its position argument as a zero-based index rather than as a
        /// command ID.
        /// </summary>
        public const uint MF_BYPOSITION = 0x400;
        public const uint WM_SYSCOMMAND = 0x112;
        /// <summary>
        /// Stays -1 until InitData sets it when the window loads; the icon menu multiplies by it
        /// and divides by 96 to turn device-independent units into pixels.
        /// </summary>
        public static double _CurrentDPI = -1;

        public static double CurrentDPI
        {
            get { return _CurrentDPI; }
            set { _CurrentDPI = value; }
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        [DllImport("user32.dll")]
        private static extern bool InsertMenu(IntPtr hMenu, uint wPosition, uint wFlags, uint wIDNewItem, string lpNewItem);
        [DllImport("user32")]
        public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);
        [DllImport("user32.dll")]
        public static extern uint TrackPopupMenuEx(IntPtr hmenu, uint fuFlags, int x, int y, IntPtr hwnd, IntPtr lptpm);
        //End of right mouse click and https://support.microsoft.com/en-us/kb/136750

        /// <summary>
        /// Initialize the companion UI
        /// </summary>
		public MainWindow()
        {
            InitializeComponent();

            // Each handler casts the command parameter to Window, so the XAML controls using these
            // commands must pass the window as CommandParameter.
            CommandBinding cbCloseWindow = new CommandBinding(SystemCommands.CloseWindowCommand, (s, e) => SystemCommands.CloseWindow((Window)e.Parameter));
            CommandBinding cbMinimizeWindow = new CommandBinding(SystemCommands.MinimizeWindowCommand, (s, e) => SystemCommands.MinimizeWindow((Window)e.Parameter));
            CommandBinding cbMaximizeWindow = new CommandBinding(SystemCommands.MaximizeWindowCommand, (s, e) => SystemCommands.MaximizeWindow((Window)e.Parameter));
            // Maximize stays bound, but CanExecute always reports false, so any control using the
            // command is disabled.
            cbMaximizeWindow.CanExecute += (s, e) => { e.CanExecute = false; };

            this.CommandBindings.Add(cbCloseWindow);
            this.CommandBindings.Add(cbMinimizeWindow);
            this.CommandBindings.Add(cbMaximizeWindow);


            this.Closing += (s, e) => { ViewModelLocator.Cleanup(); };

            this.Loaded += new RoutedEventHandler(Window_Loaded);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            InitData();
        }

        private void InitData()
        {
            WindowInteropHelper helper = new WindowInteropHelper(this);
            int windowHandle = helper.Handle.ToInt32();

            // Reads the horizontal DPI of the window's device context; at 150% display scaling
            // this gives 144.
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromHwnd(new WindowInteropHelper(this).Handle))
            {
                CurrentDPI = g.DpiX;
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            AttachToVisualTree();
        }

        private void AttachToVisualTree()
        {
            // GetTemplateChild returns null when the template has no ICON_IMAGE part, and then no
            // icon menu is wired.
            iconImage = this.GetChildControl<Image>("ICON_IMAGE");
            if (iconImage != null)
            {
                iconImage.MouseDown += IconImage_MouseDown;
            }
        }

        private void IconImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Image iconImg = sender as Image;
            if (iconImg == null)
            {
                return;
            }

            // Only a single click with the left or right button opens the menu; other buttons
            // return early and double clicks fall through, leaving the event unhandled.
            if (e.ClickCount == 1)
            {
                Point pt;
                if (e.ChangedButton == MouseButton.Left || e.ChangedButton == MouseButton.Right)
                {
                    Thickness rect = new Thickness(3, 24, 3, 3);
                    // Mapping the window's screen Left and Top through the icon's offset in the
                    // window gives the icon's screen position in device-independent units. One
                    // unit right and the icon's height down place the menu just under it.
                    pt = iconImg.TransformToAncestor(this).Transform(new Point(Left, Top));
                    pt.X += 1;
                    pt.Y += iconImg.ActualHeight;
                }
                else
                {
                    return;
                }
                // Example: at 144 DPI a point at (200, 40) becomes (300, 60), the pixel
                // coordinates TrackPopupMenuEx expects.
                Point screenPt = new Point(pt.X * CurrentDPI/96, pt.Y * CurrentDPI/96);
                IntPtr wndHandle = new WindowInteropHelper(this).Handle;
                // With TPM_RETURNCMD the call returns the chosen item's ID instead of sending it,
                // and returns 0 when the menu is dismissed. Posting that ID as WM_SYSCOMMAND lets
                // default processing and WinProc act on it.
                UInt32 curID = TrackPopupMenuEx(GetSystemMenu(new WindowInteropHelper(this).Handle, false), (uint)TmrFlags.TPM_RETURNCMD, (int)screenPt.X, (int)screenPt.Y, wndHandle, IntPtr.Zero);
                if (curID != 0)
                {
                    PostMessage(wndHandle, (int)WM_SYSCOMMAND, new IntPtr(curID), IntPtr.Zero);
                }
                e.Handled = true;
            }
        }

        protected T GetChildControl<T>(string ctrlName) where T : DependencyObject
        {
            return this.GetTemplateChild(ctrlName) as T;
        }

        internal Image iconImage;


        /// <summary>
        /// Sets the DWM non-client rendering policy to 2, which enables rendering of the caption
        /// buttons. Margins of -1 extend the glass frame over the whole client area.
        /// </summary>
        private void MainWindow_SourceInitialized(object sender, EventArgs e)
        {
            IntPtr windowHandle = (new WindowInteropHelper(this)).Handle;

            int attrValue = 2;
            //For the window control buttons
            Win32Api.DwmSetWindowAttribute(windowHandle, (int)DWM.DWMWA_NCRENDERING_POLICY, ref attrValue, 4);

            // Set the window glass revealed.
            Win32Api.MARGINS margins = new Win32Api.MARGINS()
            {
                leftWidth = -1,
                rightWidth = -1,
                topHeight = -1,
                bottomHeight = -1
            };
            Win32Api.DwmExtendFrameIntoClientArea(windowHandle, ref margins);
          
        }

        /// <summary>
        /// Only wParam values equal to the three added menu IDs are acted on; every other message
        /// returns zero and is left for default processing.
        /// </summary>
        private IntPtr WinProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            IntPtr returnval = IntPtr.Zero;
            if (msg == WM_SYSCOMMAND)
            {
                switch (wParam.ToInt32())
                {
                    case _LogCollectorID:
                        // The collector executable is expected in the application's base
                        // directory.
                        Process.Start(AppDomain.CurrentDomain.BaseDirectory+ "CompanionLogCollector.exe");
                        handled = true;
                        break;
                    case _HelpSysMenuID:
                        Process.Start("https://support.vendor.example/companion/companion.html");
                        break;
                    case _AboutSysMenuID:
                        ShowVersionInfo();
                        handled = true;
                        break;

                }
            }
            return returnval;
        }

        private void ShowVersionInfo()
        {
            string subject = Properties.Resources.DRATAVIA_UTILITY_APP;
            string content = Properties.Resources.DRATAVIA_UTILITY_APP_VERSION + " " + App.AppVersion + "\n";
            content += Properties.Resources.DRATAVIA_UTILITY_APP_COPYRIGHT_DETAIL;

            AboutBox.Show(subject, content, MessageBoxButton.OK);
        }
        
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // Each entry is inserted before the item at that zero-based index, so the three land
            // after the first five existing items, in this order.
            IntPtr systemMenuHandle = GetSystemMenu(new WindowInteropHelper(this).Handle, false);
            InsertMenu(systemMenuHandle, 5, MF_BYPOSITION, _LogCollectorID, Properties.Resources.DRATAVIA_UTILITY_APP_LOG_COLLECTOR);
            InsertMenu(systemMenuHandle, 6, MF_BYPOSITION, _HelpSysMenuID, Properties.Resources.LABEL_HELP);
            InsertMenu(systemMenuHandle, 7, MF_BYPOSITION, _AboutSysMenuID, Properties.Resources.DRATAVIA_UTILITY_APP_ABOUT);
            
            // The HwndSource exists once the base OnSourceInitialized has run, so WinProc can be
            // hooked here to receive the new menu commands.
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            if (source != null)
            {
                source.AddHook(WinProc);
            }

            //For detecting USB Device changes 
            source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            if (source != null)
            {
                IntPtr windowPtr = source.Handle;
                source.AddHook(HwndHandler);
                // Registering with this handle makes WM_DEVICECHANGE notifications for USB devices
                // arrive at HwndHandler.
                DeviceDetector.UsbNotification.RegisterUsbDeviceNotification(windowPtr);
            }
        }
        /// <summary>
        /// Only DBT_DEVNODES_CHANGED triggers work, an asynchronous device search; all other device
        /// events are ignored. The message is never marked handled, so default processing still
        /// sees it.
        /// </summary>
        IntPtr HwndHandler(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            switch (msg)
            {
                case Win32Api.WM_DEVICECHANGE: // 0x219
                    switch ((int)wparam)
                    {
                        case Win32Api.DBT_CONFIGCHANGED: // 0x18
                            break;
                        case Win32Api.DBT_DEVNODES_CHANGED: // 0x7
                            DeviceManager<USBDeviceManager>.GetInstance().SearchDrataviaDeviceAsync();
                            break;
                        case Win32Api.DBT_DEVICEARRIVAL: // 0x8000
                            break;
                        case Win32Api.DBT_DEVICEQUERYREMOVE: // 0x8001
                            break;
                        case Win32Api.DBT_DEVICEQUERYREMOVEFAILED: // 0x8002
                            break;
                        case Win32Api.DBT_DEVICEREMOVEPENDING: // 0x8003
                            break;
                        case Win32Api.DBT_DEVICEREMOVECOMPLETE: // 0x8004
                            break;
                    }
                    break;
            }
            handled = false;
            return IntPtr.Zero;
        }

        private void TitleStackPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button to be down, which this handler's event guarantees.
            this.DragMove();
        }

        private void Help_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://support.vendor.example/companion/companion.html");
        }

    }
}
