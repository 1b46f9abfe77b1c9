/*
 * Code-behind for a catalog view. The constructor builds the XAML tree and registers the view as
 * the shared catalog view. A link click on a catalog entry passes that entry to the shared view
 * model's product command. The scroll methods move the list's inner scroll viewer by one line or
 * one page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ObnoNix.Controls;
using ZalvoVel.UI;
using ZalvoVel.UI.Extensions;
using ValbeRia.Logging;

namespace Galsavan
{
    public partial class ContentCatalog : SubControlBase, IContentView
    {
        public ContentCatalogViewModel ViewModel { get { return Singletons.ViewModels.ContentCatalog; } }

        public ContentCatalog()
        {
            Log.Method(LogEntrySource.UI, () =>
            {
                try
                {
                    InitializeComponent();
                }
                finally
                {
                    // Registration sits in finally, so the shared slot is set even when
                    // InitializeComponent throws.
                    Singletons.Views.ContentCatalog = this;
                }
            });
        }


        private void txtCode_LinkClicked(object sender, EventArgs e)
        {
            ViewModel.ViewProductsCommand.Execute(sender.Find<GalsavanData.DataService.Entities.GalsavanCatalogEntry>());
        }

        public void ScrollUp()
        {
            // The predicate accepts any child, so the first ScrollViewer found in the list's
            // visual tree does the scrolling; each scroll method repeats this search.
            lstCatalog.FindChild<ScrollViewer>(UITreeType.Visual, child => true).LineUp();
        }

        public void ScrollDown()
        {
            lstCatalog.FindChild<ScrollViewer>(UITreeType.Visual, child => true).LineDown();
        }

        public void ScrollPageUp()
        {
            lstCatalog.FindChild<ScrollViewer>(UITreeType.Visual, child => true).PageUp();
        }

        public void ScrollPageDown()
        {
            lstCatalog.FindChild<ScrollViewer>(UITreeType.Visual, child => true).PageDown();
        }
    }
}
