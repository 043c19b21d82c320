/*
 * A WPF window that gathers the application's log files in the background as soon as it is shown,
 * then lets the user open the package folder, save a copy elsewhere, or mail it. The constructor
 * wires a BackgroundWorker whose DoWork runs LogFileCollector.Collect off the UI thread and whose
 * completion handler updates the progress display and unlocks the actions. The per-user data
 * folder is shared between the constructor, which hands it to the collector, and
 * OnContentRendered, which skips collection when it is missing. The window also implements
 * IWin32Window so WinForms dialogs can be owned by it.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.ComponentModel;
using System.Windows.Media;
using CompanionLogCollector.Properties;
using System.IO;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace CompanionLogCollector
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, System.Windows.Forms.IWin32Window
    {
        public const string COMPANY_NAME = "Dratavia";
        public const string PRODUCT_NAME = "Companion";
        /// <summary>
        /// Caption for every message box this window shows.
        /// </summary>
        public static string title = Properties.Resources.PPA_MENU_LOGCOLLECTOR;
        private LogFileCollector _logCollector;
        BackgroundWorker _backWorker;
        private string appDataPath = "";

        public MainWindow()
        {
            InitializeComponent();
            _backWorker = new BackgroundWorker();
            _backWorker.DoWork += new DoWorkEventHandler(_backWorker_DoWork);
            _backWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_backWorker_RunWorkerCompleted);

            // Joins the per-user local application data folder with the company and product names
            // to form the folder the collector reads from.
            appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), COMPANY_NAME, PRODUCT_NAME);
            _logCollector = new LogFileCollector(appDataPath);
            // The mail body is the standard text, a blank line, then a bracketed prompt for the
            // user's problem description.
            _logCollector.MailContent = Properties.Resources.PPA_LOGCOLLECT_MAIL_CONTENT + "\n\n [" + Properties.Resources.PPA_LOGCOLLECT_PROBLEM_DESC + "]";
            _logCollector.MailSubject = Properties.Resources.PPA_LOGCOLLECT_MAIL_SUBJECT;
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            // When the folder is missing the worker never starts, so the completion handler never
            // runs and nothing in this file enables btnOpen or txtEmail.
            if (!Directory.Exists(appDataPath))
            {
                System.Windows.MessageBox.Show(this, Properties.Resources.PPA_LOGCOLLECT_FOLDER_NOT_FOUND, title, System.Windows.MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            progressBar1.IsIndeterminate = true;
            _backWorker.RunWorkerAsync();
        }

        private void CheckEmailFormat()
        {
            if (!Regex.IsMatch(txtEmail.Text, @"^[\w-\.]+@([\w-]+\.)+[\w-]{2,}$"))
            {
                labelError.Content = Properties.Resources.PPA_LOGCOLLECT_ERR_EMAIL;
                labelError.Foreground = new SolidColorBrush(Colors.Red);
                labelError.Visibility = Visibility.Visible;
            }
            else
            {
                labelError.Visibility = Visibility.Hidden;
            }
        }

        void _backWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The finished text with the log path is set before the result is checked, so it
            // appears on failure too.
            tbProgress.Text = string.Format(Properties.Resources.PPA_LOGCOLLECT_FINISHED, _logCollector.getLogFilePath());
            progressBar1.IsIndeterminate = false;
            progressBar1.Value = 100;
            progressBar1.Visibility = Visibility.Hidden;
            btnOpen.IsEnabled = true;

            if (!(bool)e.Result)
            {
                System.Windows.MessageBox.Show(this, Properties.Resources.PPA_LOGCOLLECT_FAILED, title, System.Windows.MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            else
            {
                // Mailing needs an Outlook profile; without one the field stays disabled and a
                // black, informational message says why.
                if (isMailProfileExist())
                {
                    txtEmail.IsEnabled = true;
                }
                else
                {
                    labelError.Content = Properties.Resources.PPA_LOGCOLLECT_ERR_NO_PROFILE;
                    labelError.Foreground = new SolidColorBrush(Colors.Black);
                    labelError.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Runs on a worker thread, so it must not touch controls; the bool from Collect reaches
        /// the completion handler through e.Result.
        /// </summary>
        void _backWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = _logCollector.Collect();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            labelError.Visibility = Visibility.Hidden;
            System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
            fbd.Description = Properties.Resources.PPA_LOGCOLLECT_SAVE_PACKAGE;

            // Passing this as owner works because the window implements IWin32Window; cancelling
            // leaves the package untouched.
            if (fbd.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
            {
                _logCollector.SaveAsTo(fbd.SelectedPath);
            }
        }

        /// <summary>
        /// Checks for empty text first, then format; CheckEmailFormat reports only through
        /// labelError's visibility, which is read back here.
        /// </summary>
        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            if (txtEmail.Text == "")
            {
                labelError.Content = Properties.Resources.PPA_LOGCOLLECT_ERR_EMAIL;
                labelError.Foreground = new SolidColorBrush(Colors.Red);
                labelError.Visibility = Visibility.Visible;
            }
            else
            {
                CheckEmailFormat();
                if (labelError.Visibility != Visibility.Visible)
                {
                    _logCollector.Mailto(txtEmail.Text);
                    this.Close();
                }
            }
        }

        private void txtEmail_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The native window handle WinForms dialogs need as their owner.
        /// </summary>
        public IntPtr Handle
        {
            get
            {
                return new WindowInteropHelper(this).Handle;
            }
        }

        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // GetDirectoryName drops the file name so the containing folder is opened.
                string packageFolder = Path.GetDirectoryName(_logCollector.getLogFilePath());
                OpenFolder(packageFolder);
            }
            catch
            {
            }
        }

        private void OpenFolder(string folderPath)
        {
            try
            {
                ProcessStartInfo processInfo = new ProcessStartInfo()
                {
                    FileName = folderPath
                };
                // Starting a folder path as a process lets the shell open it in a file browser.
                Process.Start(processInfo);
            }
            catch (Exception)
            {

            }
        }

        private void txtEmail_GotFocus(object sender, RoutedEventArgs e)
        {
            labelError.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Treats a profile as present only when the Outlook profiles key under the current user
        /// exists and has at least one subkey; any registry error is printed and counts as not
        /// found.
        /// </summary>
        private bool isMailProfileExist()
        {
            bool found = false;
            string registeryPath = @"Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles\Outlook";

            try
            {
                using (RegistryKey mailKey = Registry.CurrentUser.OpenSubKey(registeryPath, true))
                {
                    if (mailKey != null && mailKey.SubKeyCount > 0)
                    {
                        found = true;
                    }
                }

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

            return found;
        }

        private void txtEmail_TextChanged(object sender, TextChangedEventArgs e)
        {
            System.Console.WriteLine(txtEmail.Text);
            if (Regex.IsMatch(txtEmail.Text, @"^[\w-\.]+@([\w-]+\.)+[\w-]{2,}$"))
            {
                btnSend.IsEnabled = true;
            }
            else
            {
                btnSend.IsEnabled = false;
            }
        }
    }
}
