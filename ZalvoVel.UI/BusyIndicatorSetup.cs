using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Telerik.Windows.Controls;
using ZalvoVel.Extensions;

namespace ZalvoVel.UI
{
    /// <summary>
    /// Shows the busy state of Async(...).BusyIndicator(target) in WPF: a RadBusyIndicator turns
    /// busy, any other element is disabled with the wait cursor.
    /// </summary>
    internal static class BusyIndicatorSetup
    {
        [ModuleInitializer]
        internal static void Initialize()
        {
            Async.BusyIndicatorHandler = (target, isBusy) =>
            {
                if (target is RadBusyIndicator indicator)
                {
                    indicator.IsBusy = isBusy;
                }
                else if (target is FrameworkElement element)
                {
                    element.IsEnabled = !isBusy;
                    element.Cursor = isBusy ? Cursors.Wait : null;
                }
            };
        }
    }
}
