using System;
using System.Windows.Input;
using ZalvoVel;

namespace ZalvoVel.UI
{
    /// <summary>
    /// Command without parameter; CanExecute is asked again whenever WPF requeries commands.
    /// </summary>
    public class Command : ICommand
    {
        private readonly Action _Execute;
        private readonly Func<bool> _CanExecute;

        /// <summary>
        /// WPF's RequerySuggested holds its handlers weakly, so a subscriber must keep its own
        /// reference to the handler or it may be collected.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public Command(Action execute, Func<bool> canExecute = null)
        {
            // A null execute fails at construction. A null canExecute means the command can always
            // run.
            _Execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _CanExecute = canExecute;
        }

        public bool CanExecute()
        {
            return _CanExecute == null || _CanExecute();
        }

        /// <summary>
        /// Runs only when CanExecute allows it.
        /// </summary>
        public void Execute()
        {
            // Checked again here so direct calls obey the same condition as WPF's.
            if (CanExecute())
                _Execute();
        }

        bool ICommand.CanExecute(object parameter)
        {
            return CanExecute();
        }

        void ICommand.Execute(object parameter)
        {
            Execute();
        }
    }

    /// <summary>
    /// Command with a typed parameter; a parameter of another type reaches the action as default(T).
    /// </summary>
    public class Command<T> : ICommand
    {
        private readonly Action<T> _Execute;
        private readonly Func<T, bool> _CanExecute;

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// The cast picks between the two two-argument constructors, since a bare null would be
        /// ambiguous.
        /// </summary>
        public Command(Action<T> execute)
            : this(execute, (Func<T, bool>)null)
        {
        }

        /// <summary>
        /// Wraps the condition so it ignores the parameter. A null condition stays null, so the
        /// command can always run.
        /// </summary>
        public Command(Action<T> execute, Func<bool> canExecute)
            : this(execute, canExecute == null ? null : new Func<T, bool>(parameter => canExecute()))
        {
        }

        public Command(Action<T> execute, Func<T, bool> canExecute)
        {
            _Execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _CanExecute = canExecute;
        }

        public bool CanExecute(T parameter)
        {
            return _CanExecute == null || _CanExecute(parameter);
        }

        public void Execute(T parameter)
        {
            if (CanExecute(parameter))
                _Execute(parameter);
        }

        bool ICommand.CanExecute(object parameter)
        {
            return CanExecute(parameter.CastOrDefault<T>());
        }

        void ICommand.Execute(object parameter)
        {
            Execute(parameter.CastOrDefault<T>());
        }
    }
}
