/*
 * A ribbon window base class that adds property-change notification, a one-time loaded event,
 * lazily cached commands and shorthand for running code on the window's dispatcher. Derived
 * classes call Set from property setters, so PropertyChanging fires before the field changes and
 * PropertyChanged fires after it, and only when the value differs. RegisterCommand keeps one
 * command per property name, so a command getter can call it on every read and still get the same
 * instance. The generic GetValue and SetValue name a dependency property with a lambda, which the
 * GetDependencyProperty extension resolves before the standard read or write.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using ZalvoVel.Extensions;
using ZalvoVel.UI.Extensions;

namespace ZalvoVel.UI.Extended.Controls
{
    [ExcludeFromCodeCoverage]
    public class ObservableRibbonWindow : RadRibbonWindow, INotifyPropertyChanged, INotifyPropertyChanging
    {
        public event PropertyChangingEventHandler PropertyChanging;
        public event PropertyChangedEventHandler PropertyChanged;
        public event RoutedEventHandler LoadedOnce;

        /// <summary>
        /// Keyed by the member name taken from the property expression. An entry is added on the
        /// first request for that name and is never removed.
        /// </summary>
        private readonly Dictionary<string, ICommand> RegisteredCommands;
        /// <summary>
        /// Set on the first Loaded event, so LoadedOnce is raised a single time even if Loaded is
        /// raised again later.
        /// </summary>
        private bool IsLoadedOnce;

        public ObservableRibbonWindow()
        {
            RegisteredCommands = new Dictionary<string, ICommand>();

            Loaded += ObservableRibbonWindow_Loaded;
        }

        private void ObservableRibbonWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (IsLoadedOnce == false)
            {
                IsLoadedOnce = true;

                LoadedOnce?.Invoke(sender, e);
            }
        }

        /// <summary>
        /// The stored value is cast directly to T, so the call throws if the property holds a value
        /// of another type.
        /// </summary>
        public T GetValue<T>(Expression<Func<T>> dependencyProperty)
        {
            Check.ArgumentNull(dependencyProperty);

            return (T)GetValue(this.GetDependencyProperty(dependencyProperty));
        }

        public void SetValue<T>(Expression<Func<T>> dependencyProperty, T value)
        {
            Check.ArgumentNull(dependencyProperty);

            SetValue(this.GetDependencyProperty(dependencyProperty), value);
        }

        /// <summary>
        /// Dispatcher.Invoke runs the callback synchronously on the window's dispatcher thread and
        /// blocks the caller until it finishes. The overloads below only pass priority,
        /// cancellation and timeout through to it.
        /// </summary>
        public void Dispatch(Action callback)
        {
            Check.ArgumentNull(callback);

            Dispatcher.Invoke(callback);
        }

        public void Dispatch(Action callback, DispatcherPriority priority)
        {
            Check.ArgumentNull(callback);

            Dispatcher.Invoke(callback, priority);
        }

        public void Dispatch(Action callback, DispatcherPriority priority, CancellationToken cancellationToken)
        {
            Check.ArgumentNull(callback);

            Dispatcher.Invoke(callback, priority, cancellationToken);
        }

        public void Dispatch(Action callback, DispatcherPriority priority, CancellationToken cancellationToken, TimeSpan timeout)
        {
            Check.ArgumentNull(callback);

            Dispatcher.Invoke(callback, priority, cancellationToken, timeout);
        }

        /// <summary>
        /// Works like the Action overloads but hands the callback's result back to the calling
        /// thread.
        /// </summary>
        public T Dispatch<T>(Func<T> callback)
        {
            Check.ArgumentNull(callback);

            return Dispatcher.Invoke(callback);
        }

        public T Dispatch<T>(Func<T> callback, DispatcherPriority priority)
        {
            Check.ArgumentNull(callback);

            return Dispatcher.Invoke(callback, priority);
        }

        public T Dispatch<T>(Func<T> callback, DispatcherPriority priority, CancellationToken cancellationToken)
        {
            Check.ArgumentNull(callback);

            return Dispatcher.Invoke(callback, priority, cancellationToken);
        }

        public T Dispatch<T>(Func<T> callback, DispatcherPriority priority, CancellationToken cancellationToken, TimeSpan timeout)
        {
            Check.ArgumentNull(callback);

            return Dispatcher.Invoke(callback, priority, cancellationToken, timeout);
        }

        /// <summary>
        /// Returns true only when the value actually changed. For example, storing 5 over a field
        /// that already holds 5 raises no events and returns false. CallerMemberName fills in
        /// propertyName, so a call from a property setter needs no argument.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            Check.ArgumentNull(propertyName);

            if (EqualityComparer<T>.Default.Equals(field, value) == false)
            {
                // Raised before the assignment, so PropertyChanging handlers still see the old
                // value.
                RaisePropertyChanging(propertyName);

                field = value;

                RaisePropertyChanged(propertyName);

                return true;
            }

            return false;
        }

        protected void RaisePropertyChanging([CallerMemberName] string propertyName = null)
        {
            Check.ArgumentNull(propertyName);
            // Set checks only for null, so an empty name passes there but is rejected here once
            // the value differs.
            Check.ArgumentEx.StringNotEmpty(propertyName);

            OnPropertyChanging(new PropertyChangingEventArgs(propertyName));
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            Check.ArgumentNull(propertyName);
            Check.ArgumentEx.StringNotEmpty(propertyName);

            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The get factory runs only on the first call for a given property name, and later calls
        /// return the cached instance. This lets a property getter call RegisterCommand every time
        /// without building a new command.
        /// </summary>
        protected T RegisterCommand<T>(Expression<Func<T>> property, Func<T> get)
            where T : ICommand
        {
            Check.ArgumentNull(property);
            Check.ArgumentNull(get);

            string propertyName = property.GetMemberName();

            if (RegisteredCommands.ContainsKey(propertyName) == false)
            {
                RegisteredCommands[propertyName] = get();
            }

            return CSharp.CastOrDefault<T>(RegisteredCommands[propertyName]);
        }

        /// <summary>
        /// Both raise methods go through these virtual hooks, so a derived class can intercept or
        /// suppress notifications.
        /// </summary>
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
