using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using ZalvoVel.Extensions;

namespace ZalvoVel.UI.Extensions
{
    /// <summary>
    /// Tree searches, visibility shortcuts and dependency property lookups on WPF elements.
    /// </summary>
    public static class UIExtensions
    {
        /// <summary>The resource of the key, cast to T; throws when it is missing, as FindResource does.</summary>
        public static T FindResource<T>(this FrameworkElement element, object key)
        {
            return (T)element.FindResource(key);
        }

        public static T FindParent<T>(this DependencyObject element, UITreeType treeType = UITreeType.Visual)
            where T : DependencyObject
        {
            DependencyObject current = GetParent(element, treeType);

            while (current != null && !(current is T))
                current = GetParent(current, treeType);

            return (T)current;
        }

        public static T FindChild<T>(this DependencyObject element, Func<T, bool> predicate)
            where T : DependencyObject
        {
            return element.FindChildren(UITreeType.Visual, predicate).FirstOrDefault();
        }

        public static T FindChild<T>(this DependencyObject element, UITreeType treeType, Func<T, bool> predicate)
            where T : DependencyObject
        {
            return element.FindChildren(treeType, predicate).FirstOrDefault();
        }

        public static IEnumerable<T> FindChildren<T>(this DependencyObject element, Func<T, bool> predicate)
            where T : DependencyObject
        {
            return element.FindChildren(UITreeType.Visual, predicate);
        }

        /// <summary>
        /// Breadth first, so nearer descendants come first; the element itself is not included.
        /// </summary>
        public static IEnumerable<T> FindChildren<T>(this DependencyObject element, UITreeType treeType, Func<T, bool> predicate)
            where T : DependencyObject
        {
            Queue<DependencyObject> queue = new Queue<DependencyObject>(GetChildren(element, treeType));

            while (queue.Count != 0)
            {
                DependencyObject current = queue.Dequeue();

                if (current is T match && predicate(match))
                    yield return match;

                foreach (DependencyObject child in GetChildren(current, treeType))
                    queue.Enqueue(child);
            }
        }

        public static T Find<T>(this object element)
            where T : class
        {
            return UIContext.Find<T>(element);
        }

        public static void Show(this UIElement element)
        {
            element.Visibility = Visibility.Visible;
        }

        public static void Hide(this UIElement element)
        {
            element.Visibility = Visibility.Collapsed;
        }

        public static void SetVisibility(this UIElement element, bool isVisible)
        {
            element.Visibility = isVisible.ToVisibility();
        }

        public static Visibility ToVisibility(this bool isVisible)
        {
            return isVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        public static T GetValue<T>(this DependencyObject element, DependencyProperty property)
        {
            return (T)element.GetValue(property);
        }

        /// <summary>
        /// The property named in the expression must have a static field "NameProperty" on the
        /// element's type or one of its bases.
        /// </summary>
        public static DependencyProperty GetDependencyProperty<T>(this DependencyObject element, Expression<Func<T>> property)
        {
            string name = property.GetMemberName() + "Property";

            for (Type type = element.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);

                if (field != null && field.GetValue(null) is DependencyProperty dependencyProperty)
                    return dependencyProperty;
            }

            throw new ArgumentException("Dependency property '" + name + "' not found on " + element.GetType().Name + ".", nameof(property));
        }

        private static DependencyObject GetParent(DependencyObject element, UITreeType treeType)
        {
            if (treeType == UITreeType.Visual && (element is Visual || element is System.Windows.Media.Media3D.Visual3D))
                return VisualTreeHelper.GetParent(element) ?? LogicalTreeHelper.GetParent(element);

            return LogicalTreeHelper.GetParent(element);
        }

        private static IEnumerable<DependencyObject> GetChildren(DependencyObject element, UITreeType treeType)
        {
            if (treeType == UITreeType.Logical)
                return LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>();

            if (!(element is Visual) && !(element is System.Windows.Media.Media3D.Visual3D))
                return Enumerable.Empty<DependencyObject>();

            return Enumerable.Range(0, VisualTreeHelper.GetChildrenCount(element)).Select(i => VisualTreeHelper.GetChild(element, i));
        }
    }
}
