/*
 * Code-behind for a product list view whose results sit in a named ScrollViewer that also holds
 * embedded WebView2 browsers. The constructor builds the view and registers it as the shared
 * instance. A product link click sends the clicked product to the shared view model to show its
 * details. Public methods let callers scroll or focus the result area. Each browser, once
 * initialized, has developer tools, context menus and zooming turned off. New-window requests are
 * intercepted so that only http or https targets open externally, after a warning. Successful
 * navigations hide page overflow.
 */
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using ObnoNix.Controls;
using ZalvoVel.UI;
using ZalvoVel.UI.Extensions;
using ValbeRia.Logging;

namespace Galsavan
{
    public partial class ContentProducts : SubControlBase, IContentView
    {
        public ContentProductsViewModel ViewModel { get { return Singletons.ViewModels.ContentProducts; } }

        public ContentProducts()
        {
            Log.Method(LogEntrySource.UI, () =>
            {
                try
                {
                    InitializeComponent();
                }
                finally
                {
                    Singletons.Views.ContentProducts = this;
                }
            });
        }


        private void txtProduct_LinkClicked(object sender, System.EventArgs e)
        {
            // Find resolves the product entity bound to the clicked link and passes it on as the
            // detail target.
            ViewModel.ShowProductDetails(sender.Find<GalsavanData.DataService.Entities.GalsavanProductThin>());
        }

        public void ScrollToTop()
        {
            ScrollViewer.ScrollToTop();
        }

        public void FocusResultList()
        {
            // Focusing the viewer sends keyboard input to the result list; the bool result of
            // Focus is ignored.
            ScrollViewer.Focus();
        }

        public void ScrollUp()
        {
            ScrollViewer.LineUp();
        }

        public void ScrollDown()
        {
            ScrollViewer.LineDown();
        }

        public void ScrollPageUp()
        {
            ScrollViewer.PageUp();
        }

        public void ScrollPageDown()
        {
            ScrollViewer.PageDown();
        }

        private async void WebView2_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                // Hiding body overflow stops the embedded page from scrolling on its own inside
                // the outer ScrollViewer.
                await ((WebView2)sender).ExecuteScriptAsync("document.querySelector('body').style.overflow='hidden'");
            }
        }

        private void WebView2_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            // Settings and the new-window handler can only be attached after CoreWebView2 exists,
            // which is why they depend on IsSuccess.
            if (e.IsSuccess)
            {
                (sender as WebView2).CoreWebView2.NewWindowRequested += WebView2_NewWindowRequested;
                (sender as WebView2).CoreWebView2.Settings.AreDevToolsEnabled = false;
                (sender as WebView2).CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                (sender as WebView2).CoreWebView2.Settings.IsZoomControlEnabled = false;
                (sender as WebView2).CoreWebView2.Settings.IsPinchZoomEnabled = false;
            }
        }

        private void WebView2_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Handled is set first, so no browser popup opens even when the URI is rejected by the
            // check below.
            e.Handled = true;
            if (!IsWebUri(e.Uri))
            {
                return;
            }
            Dialog.Warning("Externe Website", Properties.TextResources.ExternalWebSite);
            // The warning is shown before the system starts the URL with its default handler.
            Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true });
        }

        private static bool IsWebUri(string uri)
        {
            // Only absolute http or https URIs pass; relative paths and other schemes return
            // false.
            return System.Uri.TryCreate(uri, System.UriKind.Absolute, out var parsed)
                && (parsed.Scheme == System.Uri.UriSchemeHttp || parsed.Scheme == System.Uri.UriSchemeHttps);
        }
    }
}
