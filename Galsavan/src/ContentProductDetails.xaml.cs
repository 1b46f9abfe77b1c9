/*
 * Code-behind for a product detail view that contains an embedded WebView2 browser and a toggle
 * button. The constructor builds the view and registers it as the shared instance. Once the
 * browser core is ready, developer tools, context menus and zooming are turned off, and new-window
 * requests are intercepted. Only absolute http or https targets are then opened by the system,
 * after a warning dialog. After each successful navigation, a script hides the page body's
 * overflow.
 */
using System.Diagnostics;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Telerik.Windows.Controls;
using Controls = System.Windows.Controls;
using WPF = Microsoft.Web.WebView2.Wpf;
using ObnoNix.Controls;
using ValbeRia.Logging;

namespace Galsavan
{
    public partial class ContentProductDetails : SubControlBase
    {
        public ContentProductDetailsViewModel ViewModel { get { return Singletons.ViewModels.ContentProductDetails; } }

        public ContentProductDetails()
        {
            Log.Method(LogEntrySource.UI, () =>
            {
                try
                {
                    InitializeComponent();
                }
                finally
                {
                    Singletons.Views.ContentProductDetails = this;
                }
            });
        }


        private void btnPrescription_PreviewClick(object sender, RoutedEventArgs e)
        {
            // The cast through RadToggleButton to the WPF ToggleButton base reaches the nullable
            // IsChecked; negating a null value leaves it null, so an indeterminate state does not
            // toggle.
            var button = (System.Windows.Controls.Primitives.ToggleButton)(RadToggleButton)sender;
            button.IsChecked = !button.IsChecked;
        }

        private async void WebView2_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                // This removes the page's own scrollbars and only runs when the navigation
                // succeeded.
                await ((WebView2) sender).ExecuteScriptAsync("document.querySelector('body').style.overflow='hidden'");
            }
        }

        private void WebView2_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            // CoreWebView2 is only usable after a successful initialization, so the handler and
            // settings are attached here and nowhere else.
            if (e.IsSuccess)
            {
                (sender as WPF.WebView2).CoreWebView2.NewWindowRequested += WebView2_NewWindowRequested;
                (sender as WPF.WebView2).CoreWebView2.Settings.AreDevToolsEnabled = false;
                (sender as WPF.WebView2).CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                (sender as WPF.WebView2).CoreWebView2.Settings.IsZoomControlEnabled = false;
                (sender as WPF.WebView2).CoreWebView2.Settings.IsPinchZoomEnabled = false;
            }
        }

        private void WebView2_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Handled is set before the scheme check, so WebView2 never opens its own window;
            // rejected targets are dropped without any message.
            e.Handled = true;
            if (!IsWebUri(e.Uri))
            {
                return;
            }
            Dialog.Warning("Externe Website", Properties.TextResources.ExternalWebSite);
            // UseShellExecute hands the URL to the operating system's default handler rather than
            // starting it as an executable.
            Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true });
        }

        private static bool IsWebUri(string uri)
        {
            // A relative path, or a URI with a file or mailto scheme, returns false.
            return System.Uri.TryCreate(uri, System.UriKind.Absolute, out var parsed)
                && (parsed.Scheme == System.Uri.UriSchemeHttp || parsed.Scheme == System.Uri.UriSchemeHttps);
        }
    }
}
