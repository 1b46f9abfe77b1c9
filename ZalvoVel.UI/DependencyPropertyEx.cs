using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;

namespace ZalvoVel.UI
{
    /// <summary>
    /// Registers a dependency property from the static initializer of its owner: the owner is the
    /// calling type and the value type that of the CLR property with the same name.
    /// </summary>
    public static class DependencyPropertyEx
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DependencyProperty Register(string name, PropertyMetadata metadata = null)
        {
            Type owner = new StackFrame(1).GetMethod().DeclaringType;
            PropertyInfo property = owner.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                ?? throw new ArgumentException("Property '" + name + "' not found on " + owner.Name + ".", nameof(name));

            return DependencyProperty.Register(name, property.PropertyType, owner, metadata);
        }
    }
}
