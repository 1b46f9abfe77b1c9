using System;
using System.Reflection;
using System.Threading;

namespace ZalvoVel
{
    /// <summary>
    /// Small control-flow helpers: run without throwing, wait for a condition, retry.
    /// </summary>
    public static class CSharp
    {
        /// <summary>
        /// Runs the action; returns false instead of throwing when it fails.
        /// </summary>
        public static bool Try(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the function's result, or the default of T when it throws.
        /// </summary>
        public static T Try<T>(Func<T> function)
        {
            try
            {
                return function();
            }
            catch (Exception)
            {
                return default;
            }
        }

        /// <summary>
        /// Calls the condition every interval until it returns true (true) or the timeout has
        /// passed (false). A condition that throws counts as not met.
        /// </summary>
        public static bool Timeout(Func<bool> condition, TimeSpan timeout, TimeSpan interval)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (true)
            {
                if (Try(condition))
                {
                    return true;
                }
                if (DateTime.UtcNow >= end)
                {
                    return false;
                }
                Thread.Sleep(interval);
            }
        }

        /// <summary>
        /// Runs the action until it completes without an exception, at most count times. After the
        /// last failed attempt its exception is thrown.
        /// </summary>
        public static void Retry(Action action, int count)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception) when (attempt < count)
                {
                }
            }
        }

        /// <summary>
        /// Copies every readable public property of source to the writable property of the same
        /// name and a compatible type on target.
        /// </summary>
        public static void ConvertObject(object source, object target)
        {
            if (source == null || target == null)
            {
                return;
            }
            foreach (PropertyInfo sourceProperty in source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                PropertyInfo targetProperty = target.GetType().GetProperty(sourceProperty.Name, BindingFlags.Public | BindingFlags.Instance);
                if (sourceProperty.CanRead && sourceProperty.GetIndexParameters().Length == 0
                    && targetProperty != null && targetProperty.CanWrite && targetProperty.GetSetMethod() != null
                    && targetProperty.PropertyType.IsAssignableFrom(sourceProperty.PropertyType))
                {
                    targetProperty.SetValue(target, sourceProperty.GetValue(source));
                }
            }
        }

        /// <summary>
        /// Returns value as T, or the default of T when it is null or of another type.
        /// </summary>
        public static T CastOrDefault<T>(this object value)
        {
            return value is T cast ? cast : default;
        }

        /// <summary>
        /// Text for a DebuggerDisplay property: "TypeName: " followed by the formatted values.
        /// </summary>
        public static string DebuggerDisplay<T>(string format, params object[] args)
        {
            return typeof(T).Name + ": " + string.Format(format, args);
        }
    }
}
