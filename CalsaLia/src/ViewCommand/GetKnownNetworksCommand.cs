/*
 * Execute does nothing and CanExecute always returns true, so a control bound to this command
 * stays enabled but triggers no action.
 */
using System;
using System.Windows.Input;

namespace CalsaLia.ViewCommand
{
    public class GetKnownNetworksCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
        }
    }
}
