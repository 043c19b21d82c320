/*
 * Holds one bindable Status string, initially "Not OK", for WPF views through MVVM Light's
 * ViewModelBase. Assigning Status stores the value and notifies bindings. The constructor does
 * nothing.
 */
using GalaSoft.MvvmLight;
using Microsoft.Win32;
using GalaSoft.MvvmLight.Command;
using System.Windows;
using System.Windows.Threading;
using NLog;
using CalsaLia.Device;
using CalsaLia.Utils;
using CalsaLia.View.BasePopup;
using CalsaLia.View.Base;

namespace CalsaLia.ViewModel
{
    public class SettingViewModel : ViewModelBase
    {
        #region public property define
        public string Status
        {
            get { return status; }
            set
            {
                //Set to backing variable
                Set(ref status, value);
                // Set only raises PropertyChanged when the value changes, so this extra raise
                // makes bindings re-read Status on every assignment.
                RaisePropertyChanged(() => Status);
            }
        }
        #endregion

        private string status = "Not OK";

        public SettingViewModel ()
        {
            
        }
    }
}
