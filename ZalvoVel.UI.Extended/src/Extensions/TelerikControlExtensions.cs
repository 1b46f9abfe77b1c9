/*
 * Selects the first RadTabItem in a tab control that matches a predicate and leaves the selection
 * unchanged when none matches.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Telerik.Windows.Controls;

namespace ZalvoVel.UI.Extended.Extensions
{
    [ExcludeFromCodeCoverage]
    public static class TelerikControlExtensions
    {
        public static void SelectItem(this RadTabControl tabControl, Func<RadTabItem, bool> predicate)
        {
            // OfType skips items that are not RadTabItem instances, so data objects bound as items
            // are never matched.
            RadTabItem item = tabControl.Items.OfType<RadTabItem>().FirstOrDefault(tab => predicate(tab));

            if (item != null)
                tabControl.SelectedItem = item;
        }
    }
}
