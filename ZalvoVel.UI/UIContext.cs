using System.Windows;
using System.Windows.Media;

namespace ZalvoVel.UI
{
    /// <summary>
    /// Finds the data item an element stands for: the first DataContext of type T on the way up
    /// the tree from the element.
    /// </summary>
    public static class UIContext
    {
        public static T Find<T>(object element)
            where T : class
        {
            DependencyObject current = element as DependencyObject;

            while (current != null)
            {
                object context = current is FrameworkElement frameworkElement ? frameworkElement.DataContext
                    : current is FrameworkContentElement contentElement ? contentElement.DataContext : null;

                if (context is T found)
                    return found;

                current = (current is Visual ? VisualTreeHelper.GetParent(current) : null) ?? LogicalTreeHelper.GetParent(current);
            }

            return null;
        }
    }
}
