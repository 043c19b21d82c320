// Stand-in for MvvmLight's GalaSoft.MvvmLight.CommandWpf.RelayCommand and RelayCommand<T>, written from this project's calls.
using System;
using System.Windows.Input;

namespace GalaSoft.MvvmLight.CommandWpf
{
    /// <summary>
    /// The Command namespace's RelayCommand whose CanExecuteChanged follows CommandManager.RequerySuggested.
    /// </summary>
    public class RelayCommand : GalaSoft.MvvmLight.Command.RelayCommand
    {
        public RelayCommand(Action execute) : base(execute)
        {
        }

        public override event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }

    /// <summary>
    /// The Command namespace's RelayCommand&lt;T&gt; whose CanExecuteChanged follows CommandManager.RequerySuggested.
    /// </summary>
    public class RelayCommand<T> : GalaSoft.MvvmLight.Command.RelayCommand<T>
    {
        public RelayCommand(Action<T> execute) : base(execute)
        {
        }

        public override event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
