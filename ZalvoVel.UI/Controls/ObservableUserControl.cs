using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Input;
using ZalvoVel.Extensions;
using ZalvoVel.UI.Data;
using ZalvoVel.UI.Extensions;

namespace ZalvoVel.UI.Controls
{
    /// <summary>
    /// User control base with change notification for its own properties, dependency properties named by expression,
    /// commands cached per property name as in ObservableObject, and dispatching.
    /// </summary>
    public class ObservableUserControl : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private readonly Dictionary<string, ICommand> _RegisteredCommands = new Dictionary<string, ICommand>();

        public T GetValue<T>(Expression<Func<T>> dependencyProperty)
        {
            return (T)GetValue(this.GetDependencyProperty(dependencyProperty));
        }

        public void SetValue<T>(Expression<Func<T>> dependencyProperty, T value)
        {
            SetValue(this.GetDependencyProperty(dependencyProperty), value);
        }

        /// <summary>
        /// Runs the callback on this element's UI thread and waits for it.
        /// </summary>
        public void Dispatch(Action callback)
        {
            Dispatcher.Invoke(callback);
        }

        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected bool Set<T>(ref T field, T value, Expression<Func<T>> property)
        {
            return Set(ref field, value, property.GetMemberName());
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected T RegisterCommand<T>(Expression<Func<T>> property, Func<T> get)
            where T : ICommand
        {
            return ObservableObject.RegisterCommand(_RegisteredCommands, get, property.GetMemberName());
        }
    }
}
