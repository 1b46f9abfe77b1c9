/*
 * Decides whether a separator shows after an item. It finds the enclosing ItemsControl in the
 * visual tree and compares the index of the object UIContext.Find returns with the last index.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ZalvoVel.Extensions;
using ZalvoVel.UI;
using ZalvoVel.UI.Extensions;

namespace ObnoNix.Converters
{
    public enum ItemsControlConverterMethod
    {
        SeparatorVisibility
    }

    public sealed class ItemsControlConverter : ConverterBase<DependencyObject, object>
    {
        public ItemsControlConverterMethod Method { get; set; }

        public ItemsControlConverter(ItemsControlConverterMethod method)
        {
            Method = method;
        }

        public override object Convert(DependencyObject value)
        {
            ItemsControl itemsControl = value.FindParent<ItemsControl>(UITreeType.Visual);

            switch (Method)
            {
                case ItemsControlConverterMethod.SeparatorVisibility:
                    // Example: with three items, indexes 0 and 1 give true and index 2 false. An
                    // object not in Items has index -1 and gives true.
                    return (itemsControl.Items.IndexOf(UIContext.Find<object>(value)) < itemsControl.Items.Count - 1).ToVisibility();
                default:
                    throw new InvalidEnumArgumentException();
            }
        }
    }
}
