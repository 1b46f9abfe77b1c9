using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using ZalvoVel.Extensions;

namespace ZalvoVel.UI.Data
{
    /// <summary>
    /// Base of view models and models: change notification and commands cached per property name.
    /// </summary>
    public class ObservableObject : INotifyPropertyChanged, INotifyPropertyChanging
    {
        public event PropertyChangingEventHandler PropertyChanging;
        public event PropertyChangedEventHandler PropertyChanged;

        private readonly Dictionary<string, ICommand> _RegisteredCommands = new Dictionary<string, ICommand>();

        /// <summary>
        /// Writes the field and raises Changing before and Changed after; an equal value raises
        /// nothing and returns false.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            RaisePropertyChanging(propertyName);
            field = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected bool Set<T>(ref T field, T value, Expression<Func<T>> property)
        {
            return Set(ref field, value, property.GetMemberName());
        }

        protected void RaisePropertyChanging([CallerMemberName] string propertyName = null)
        {
            OnPropertyChanging(new PropertyChangingEventArgs(propertyName));
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        protected void RaisePropertyChanged<T>(Expression<Func<T>> property)
        {
            RaisePropertyChanged(property.GetMemberName());
        }

        /// <summary>
        /// The command is made once per property name on first access and cached.
        /// </summary>
        protected T RegisterCommand<T>(Expression<Func<T>> property, Func<T> get)
            where T : ICommand
        {
            return RegisterCommand(get, property.GetMemberName());
        }

        /// <summary>As above, keyed by the calling property's name.</summary>
        protected T RegisterCommand<T>(Func<T> get, [CallerMemberName] string propertyName = null)
            where T : ICommand
        {
            return RegisterCommand(_RegisteredCommands, get, propertyName);
        }

        /// <summary>
        /// The cache of this class and of ObservableUserControl.
        /// </summary>
        internal static T RegisterCommand<T>(Dictionary<string, ICommand> commands, Func<T> get, string propertyName)
            where T : ICommand
        {
            if (!commands.TryGetValue(propertyName, out ICommand command))
            {
                command = get();
                commands[propertyName] = command;
            }

            return (T)command;
        }

        protected virtual void OnPropertyChanging(PropertyChangingEventArgs e)
        {
            PropertyChanging?.Invoke(this, e);
        }

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }
    }
}
