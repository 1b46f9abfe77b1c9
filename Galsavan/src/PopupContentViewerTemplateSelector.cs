/*
 * Picks the data template for a popup viewer by walking up from the container to the enclosing
 * PopupContentViewer and checking its view model's content properties in a fixed priority order:
 * plain text, PDF, HTML, then XAML. The first non-null one wins. If all four are null, it throws
 * NotSupportedException.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZalvoVel.UI.Extensions;

namespace Galsavan
{
    internal sealed class PopupContentViewerTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Templates are looked up through the container element, so they must be reachable
            // from its resource scope.
            FrameworkElement fe = (FrameworkElement)container;
            PopupContentViewer popupContentViewer = container.FindParent<PopupContentViewer>();
            if (popupContentViewer.ViewModel.PlainTextContent != null)
                return fe.FindResource<DataTemplate>("PlainTextTemplate");

            if (popupContentViewer.ViewModel.PdfFile != null)
                return fe.FindResource<DataTemplate>("PdfTemplate");

            if (popupContentViewer.ViewModel.HtmlSource != null)
                return fe.FindResource<DataTemplate>("HtmlTemplate");

            if (popupContentViewer.ViewModel.XamlContent != null)
                return fe.FindResource<DataTemplate>("XamlTemplate");

            throw new NotSupportedException();
        }
    }
}
