using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalvoVel.Extensions;
using ZalvoVel.UI.Extensions;

namespace ZalvoVel.UI.Controls
{
    /// <summary>
    /// User control base with change notification for its own properties, commands cached per property name and dispatching.
    /// </summary>
    public class ObservableUserControl : UserControl, INotifyPropertyChanged, INotifyPropertyChanging
    {
        public event PropertyChangingEventHandler PropertyChanging;
        public event PropertyChangedEventHandler PropertyChanged;
        public event RoutedEventHandler LoadedOnce;

        private readonly Dictionary<string, ICommand> _RegisteredCommands = new Dictionary<string, ICommand>();
        private bool _IsLoadedOnce;

        public ObservableUserControl()
        {
            Loaded += ObservableUserControl_Loaded;
        }

        private void ObservableUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (!_IsLoadedOnce)
            {
                _IsLoadedOnce = true;
                LoadedOnce?.Invoke(sender, e);
            }
        }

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

        public T Dispatch<T>(Func<T> callback)
        {
            return Dispatcher.Invoke(callback);
        }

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
            PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(propertyName));
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void RaisePropertyChanged(params string[] propertyNames)
        {
            foreach (string propertyName in propertyNames)
                RaisePropertyChanged(propertyName);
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
            string name = property.GetMemberName();

            if (!_RegisteredCommands.TryGetValue(name, out ICommand command))
            {
                command = get();
                _RegisteredCommands[name] = command;
            }

            return (T)command;
        }
    }
}
