/*
 * Builds a modal question from a ConfirmDialogType: the switch picks the title, the default text
 * and the button labels. The main window is dimmed while ShowDialog blocks. Only the Yes button
 * sets a true result; closing the window any other way makes ShowDialog return false.
 */
using System.Windows;
using CalsaLia.ViewModel;

namespace CalsaLia.View
{
    /// <summary>
    /// Modal question whose title, text and buttons follow its ConfirmDialogType.
    /// </summary>
    public partial class ConfirmDialog : Window
    {
        #region Constructor

        public ConfirmDialog()
        {
            InitializeComponent();
        }

        #endregion

        #region Show

        /// <summary>
        /// Shows the question and returns true when the user accepts it.
        /// </summary>
        public static bool? ShowConfirmDialog(ConfirmDialogType type, string content)
        {
            ConfirmDialog dialog = new ConfirmDialog();
            dialog.Owner = Application.Current.MainWindow;
            // Default labels, which the NEED_REBOOT_CONFIRM and FACTORY_RESET cases replace in
            // part.
            dialog.btnYes.Content = Properties.Resources.BUTTON_ITEM_OK;
            dialog.btnNo.Content = Properties.Resources.BUTTON_ITEM_CANCEL;

            switch (type)
            {
                case ConfirmDialogType.REBOOT_SFB:
                    dialog.Title = Properties.Resources.LABEL_TITLE_REBOOT_SFB;
                    // Text from the caller wins; the resource text is used only when content is
                    // null. A type absent from the switch keeps the caller's text and the window's
                    // default title.
                    content = content ?? Properties.Resources.LABEL_TIP_REBOOT_SFB;
                    // With No collapsed, OK is the only button, so the message can only be
                    // acknowledged.
                    dialog.btnNo.Visibility = Visibility.Collapsed;
                    break;
                case ConfirmDialogType.NEED_REBOOT_CONFIRM:
                    dialog.Title = Properties.Resources.LABEL_TITLE_RESTART_DEVICE;
                    content = content ?? Properties.Resources.LABEL_RESTART_HINT;
                    dialog.btnYes.Content = Properties.Resources.BUTTON_SETTINGS_RESTART_NOW;
                    dialog.btnNo.Content = Properties.Resources.BUTTON_SETTINGS_RESTART_LATER;
                    break;
                case ConfirmDialogType.FACTORY_RESET:
                    dialog.Title = Properties.Resources.LABEL_TITLE_CONFIRM;
                    content = content ?? Properties.Resources.LABEL_TIP_FACTORYRESET;
                    dialog.btnYes.Content = Properties.Resources.BUTTON_SETTINGS_RESET;
                    break;
                case ConfirmDialogType.DEVICE_NAMING_RULE:
                    dialog.Title = Properties.Resources.LABEL_TIP_WHITE_NAME_RULE_TITLE;
                    // The five naming-rule resources are joined with "\n", so they show as five
                    // lines in one text block.
                    content = content ?? string.Join("\n", Properties.Resources.LABEL_TIP_WHITE_NAME_RULE_1, Properties.Resources.LABEL_TIP_WHITE_NAME_RULE_2,
                        Properties.Resources.LABEL_TIP_WHITE_NAME_RULE_3, Properties.Resources.LABEL_TIP_WHITE_NAME_RULE_4, Properties.Resources.LABEL_TIP_WHITE_NAME_RULE_5);
                    dialog.btnNo.Visibility = Visibility.Collapsed;
                    break;
            }
            dialog.tbContent.Text = content;

            Application.Current.MainWindow.Opacity = 0.8;
            // ShowDialog blocks until the window closes, and the main window's opacity is restored
            // only after it returns.
            bool? result = dialog.ShowDialog();
            Application.Current.MainWindow.Opacity = 1.0;
            return result;
        }

        #endregion

        #region Handlers

        private void Yes_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a modal window closes it and makes ShowDialog return true.
            DialogResult = true;
        }

        #endregion
    }
}
