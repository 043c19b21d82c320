/*
 * Shows a modal about window over the main window with version text, detail text and a license
 * hyperlink, and reports how it was closed. Show dims the main window and keeps the window in the
 * static dialog field so CloseCurrentMessageBox can close it from elsewhere. It then blocks in
 * ShowDialog, restores the opacity and returns Result.
 */
using System;
using System.Windows;
using System.Windows.Navigation;

namespace CalsaLia.View
{
    /// <summary>
    /// about dialog showing the version, details and the license link of the application.
    /// </summary>
    public partial class AboutBox : Window
    {
        /// <summary>
        /// Most recently shown instance. Show leaves it set after the window closes, and only
        /// CloseCurrentMessageBox clears it.
        /// </summary>
        public static AboutBox dialog;

        private MessageBoxButton _Buttons = MessageBoxButton.YesNo;

        internal System.Windows.MessageBoxButton Buttons
        {
            get
            {
                return this._Buttons;
            }
            set
            {
                this._Buttons = value;
            }
        }

        /// <summary>
        /// Defaults to None, so closing the window any way other than the OK button makes Show
        /// return None.
        /// </summary>
        private MessageBoxResult _Result;

        internal System.Windows.MessageBoxResult Result
        {
            get
            {
                return this._Result;
            }
            set
            {
                this._Result = value;
            }
        }

        public AboutBox()
        {
            this.InitializeComponent();
            this.ShowInTaskbar = false;
        }

        public static MessageBoxResult Show(string version, string detail, MessageBoxButton button)
        {
            MessageBoxResult messageBoxResult = MessageBoxResult.None;
            try
            {
                // Dims the owner while the modal window is up. It is set back to 1.0 only after
                // ShowDialog returns.
                Application.Current.MainWindow.Opacity = 0.8;
                AboutBox.dialog = new AboutBox();
                AboutBox.dialog.Buttons = button;
                AboutBox.dialog.VersionText.Text = version;
                AboutBox.dialog.DetailText.Text = detail;
                AboutBox.dialog.Owner = Application.Current.MainWindow;

                AboutBox.dialog.EulaLink.NavigateUri = new Uri("http://docs.example/indexes/licenses");

                AboutBox.dialog.ShowDialog();
                Application.Current.MainWindow.Opacity = 1.0;
                messageBoxResult = AboutBox.dialog.Result;
            }
            catch (Exception ex)
            {
                // A failure is logged and Show returns the initial None.
                LogTool.LogHelper.Error("[AboutBox::Show] Exception Happened. " + ex.Message);
            }
            return messageBoxResult;
        }

        public static void CloseCurrentMessageBox()
        {
            try
            {
                if (null != AboutBox.dialog)
                {
                    AboutBox.dialog.Close();
                    AboutBox.dialog = null;
                }
            }
            catch (Exception ex)
            {
                LogTool.LogHelper.Error("[AboutBox::CloseCurrentMessageBox] Exception Happened. " + ex.Message);
            }
        }

        private void OKButton_Clicked(object sender, RoutedEventArgs e)
        {
            // Set before Close so that Show reads OK once ShowDialog returns.
            this.Result = MessageBoxResult.OK;
            this.Close();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Hands the absolute address to the operating system's default handler. Setting
            // Handled stops the Hyperlink from navigating any further.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
    }
}
