using System.Windows;
using System.Windows.Controls;

namespace ZalvoVel.UI.Controls
{
    /// <summary>
    /// Items control that wraps every item, even a UI element, in a ContentControl container, so
    /// the container style and templates apply to elements as well (the popup presenter shows its
    /// popups this way).
    /// </summary>
    public class ContainerItemsControl : ItemsControl
    {
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return false;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new ContentControl();
        }
    }
}
