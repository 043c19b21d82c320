/*
 * Writes or removes a per-user registry value under the current user's RTC engine key, depending
 * on a bool parameter. It then asks for an SFB restart through a confirmation dialog.
 */
using Microsoft.Win32;
using CalsaLia.LogTool;
using CalsaLia.ViewModel;
using System;
using System.Windows.Input;

namespace CalsaLia.ViewCommand
{
    public class EnableSFBStereoCommand : ICommand
    {
        #region ICommand Members
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {

            try
            {
                // The parameter must be a boxed bool. Anything else throws an
                // InvalidCastException, which the catch below logs.
                bool ifEnable = (bool)parameter;

                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\RTC\Engine"))
                {
                    if (ifEnable)
                    {
                        key.SetValue("StereoConfiguration", 3, RegistryValueKind.DWord);
                    }
                    else
                    {
                        // Passing false means no exception is thrown when the value is already
                        // absent, so disabling twice is harmless.
                        key.DeleteValue("StereoConfiguration", false);
                    }
                }

                CommonUtils.ShowConfimDialog(ConfirmDialogType.REBOOT_SFB, Properties.Resources.LABEL_TIP_REBOOT_SFB);
            }
            catch (Exception expt)
            {
                // Any failure, whether the cast, registry access or the dialog, is logged and not
                // rethrown.
                LogHelper.Exception(expt);
            }

        }


        #endregion
    }
}
