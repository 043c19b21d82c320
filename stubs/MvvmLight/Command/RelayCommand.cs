// Stand-in for MvvmLight's GalaSoft.MvvmLight.Command.RelayCommand and RelayCommand<T>, written from this project's calls.
using System;
using System.Globalization;
using System.Windows.Input;

namespace GalaSoft.MvvmLight.Command
{
    /// <summary>
    /// A command that runs an action. No caller gives a canExecute, so CanExecute is always true.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;

        public RelayCommand(Action execute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }

            _execute = execute;
        }

#pragma warning disable 0067 // CanExecute never changes, so nothing raises it here
        public virtual event EventHandler CanExecuteChanged;
#pragma warning restore 0067

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute();
        }
    }

    /// <summary>
    /// A command that runs an action with the command parameter converted to T.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        public RelayCommand(Action<T> execute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }

            _execute = execute;
        }

#pragma warning disable 0067 // CanExecute never changes, so nothing raises it here
        public virtual event EventHandler CanExecuteChanged;
#pragma warning restore 0067

        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// A XAML CommandParameter arrives as a string: an IConvertible parameter is converted to T,
        /// and a null parameter gives default(T).
        /// </summary>
        public void Execute(object parameter)
        {
            T value;
            if (parameter == null)
            {
                value = default(T);
            }
            else if (!(parameter is T) && parameter is IConvertible)
            {
                value = (T)Convert.ChangeType(parameter, typeof(T), CultureInfo.InvariantCulture);
            }
            else
            {
                value = (T)parameter;
            }

            _execute(value);
        }
    }
}
