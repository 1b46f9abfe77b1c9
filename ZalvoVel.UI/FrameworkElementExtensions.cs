using System.Windows;
using ZalvoVel.UI.Extensions;

namespace ZalvoVel.UI
{
    public static class FrameworkElementExtensions
    {
        /// <summary>
        /// The nearest visual descendant of type T, or null.
        /// </summary>
        public static T FindChildByType<T>(this FrameworkElement element)
            where T : DependencyObject
        {
            return element.FindChild<T>(UITreeType.Visual, child => true);
        }
    }
}
