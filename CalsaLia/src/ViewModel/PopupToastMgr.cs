using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Messaging;
using CalsaLia.LogTool;

namespace CalsaLia.ViewModel
{
    /// <summary>
    /// Shows each ToastWindowPopupMessage as a toast: a small window over the main window
    /// that closes by itself after a few seconds.
    /// The locator creates it at start-up, before the main window exists, so the constructor only registers.
    /// </summary>
    public class PopupToastMgr
    {
        #region Fields

        private static readonly TimeSpan ToastDuration = TimeSpan.FromSeconds(3);

        #endregion

        #region Constructor

        public PopupToastMgr()
        {
            Messenger.Default.Register<ToastWindowPopupMessage>(this, OnToastWindowPopupMessage);
        }

        #endregion

        #region Toast

        /// <summary>
        /// The senders run on any thread: the toast is shown on the UI thread.
        /// </summary>
        private void OnToastWindowPopupMessage(ToastWindowPopupMessage message)
        {
            LogHelper.Info("Toast ({0}): {1}", message.Success ? "success" : "failure", message.Message);
            Application application = Application.Current;
            // Without an Application there is no dispatcher to show the toast on; the message is
            // only logged.
            if (application == null)
            {
                return;
            }

            // BeginInvoke doesn't wait, so a sender is never blocked by the toast.
            application.Dispatcher.BeginInvoke(new Action(() => ShowToast(message)));
        }

        private static void ShowToast(ToastWindowPopupMessage message)
        {
            Window owner = Application.Current.MainWindow;
            // ShowActivated false leaves the focus where it was; Topmost keeps the toast above
            // other windows.
            Window toast = new Window
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                Background = message.Success ? Brushes.SeaGreen : Brushes.Firebrick,
                Content = new TextBlock
                {
                    Text = message.Message,
                    Foreground = Brushes.White,
                    Margin = new Thickness(16, 10, 16, 10),
                    MaxWidth = 360,
                    TextWrapping = TextWrapping.Wrap
                }
            };

            // WPF refuses an owner that has never been shown, so only a visible main window
            // becomes the owner.
            if (owner != null && owner.IsVisible)
            {
                toast.Owner = owner;
                toast.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                toast.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // Each toast has its own timer, so several toasts each close three seconds after their
            // own display.
            DispatcherTimer timer = new DispatcherTimer { Interval = ToastDuration };
            timer.Tick += (sender, e) =>
            {
                timer.Stop();
                toast.Close();
            };
            // Shown before the timer starts, so the full duration counts from display.
            toast.Show();
            timer.Start();
        }

        #endregion
    }
}
