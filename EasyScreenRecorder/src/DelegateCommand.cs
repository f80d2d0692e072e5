using System;
using System.Windows.Input;

namespace EasyScreenRecorder
{
    /// <summary>
    /// CanExecute ignores its parameter. The flag changes only through RaiseCanExecuteChanged.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> _onExecute;
        private bool _canExecute;

        public DelegateCommand(Action OnExecute, bool canExecute = true)
            : this(M => OnExecute(), canExecute)
        {
        }

        public DelegateCommand(Action<object> OnExecute, bool canExecute = true)
        {
            _onExecute = OnExecute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object Parameter) => _canExecute;

        public void Execute(object Parameter) => _onExecute(Parameter);

        /// <summary>
        /// The event is raised even when the value stays the same.
        /// </summary>
        public void RaiseCanExecuteChanged(bool CanExecute)
        {
            _canExecute = CanExecute;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public static class CommandExtensions
    {
        /// <summary>
        /// The parameter is always null, so a command that needs one receives null.
        /// </summary>
        public static void ExecuteIfCan(this ICommand Command)
        {
            if (Command != null && Command.CanExecute(null))
                Command.Execute(null);
        }
    }
}
