using System;
using System.Windows.Input;

namespace Bradenix.Util
{
    /// <summary>
    /// Runs an action with the command parameter. A parameter of another type, such as the text
    /// "True" that XAML passes to a bool command, is converted to T.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        /// <summary>
        /// Never raised: the command can always execute.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public RelayCommand(Action<T> execute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute(parameter is T value ? value
                : parameter == null ? default(T) : (T)Convert.ChangeType(parameter, typeof(T)));
        }
    }
}
