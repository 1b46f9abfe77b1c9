/*
 * Code-behind for the red-hand-letters list. It registers itself in Singletons.Views, exposes
 * scroll and focus methods that drive its ScrollViewer, and forwards header clicks and date-filter
 * changes to the view model. An attachment click builds a URL from the letter and session and
 * downloads it via Async with a busy indicator on this control. A PDF popup is shown only when the
 * bytes carry the PDF signature; otherwise the user gets an error or a notice.
 */
using System;
using ZalvoVel.Extensions;
using System.Net.Http;
using ObnoNix.Controls;
using GalsavanData.DataService;
using GalsavanData.DataService.Entities;
using ZalvoVel;
using ZalvoVel.Data;
using ZalvoVel.IO.Http;
using ZalvoVel.UI;
using ValbeRia.Json;
using ValbeRia.Logging;
using Singletons = Galsavan.Singletons;

namespace Galsavan
{
	public partial class ContentRedHandLetters : SubControlBase, IContentView
	{
        public Galsavan.ViewModels.Content.ContentRedHandLettersViewModel ViewModel => Singletons.ViewModels.ContentRedHandLetters;

        public ContentRedHandLetters()
        {
            Log.Method(LogEntrySource.UI, () =>
            {
                try
                {
                    InitializeComponent();
                }
                finally { Galsavan.Singletons.Views.ContentRedHandLetters = this; }
            });
        }

        public void ScrollToTop()
        {
            ScrollViewer.ScrollToTop();
        }

        public void FocusResultList()
        {
            ScrollViewer.Focus();
        }

		/// <summary>
		/// Line and page scrolling map one-to-one onto ScrollViewer calls.
		/// </summary>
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

        private void txtHeader_Clicked(object sender, System.Windows.RoutedEventArgs e)
        {
            // The clicked header's context column is passed to SortResult.
            ViewModel.SortResult(UIContext.Find<GalsavanRedHandLettersTableColumn>(sender));
        }

        private void txtAttatchment_Clicked(object sender, System.Windows.RoutedEventArgs e)
        {
            GalsavanRedHandLetter rhl = UIContext.Find<GalsavanRedHandLetter>(sender);
            // MedicUrl is concatenated directly, so it must end with the separator before dms; the
            // last path segment is the serialized anonymous object with partner id and effective
            // session id.
            var url = Config.Database.MedicUrl + string.Format("dms/FileManager/{0}/{1}", rhl.Id, new { medicPartnerId = Config.Database.MedicPartnerId, sessionId = Singletons.Session.Current.User.EffectiveMedicSessionId }.Serialize());

            Async
            .Create(
                () =>
            {
                try
                {
                    var client = new HttpClient();
                    var request = client.CreateGetRequest(url);
                    var data = request.ReadBytes();

                    // Only data starting with the four bytes %PDF counts as an attachment; shorter
                    // or different content falls through to null.
                    if (data.Length >= 4
                            && data[0] == '%'
                            && data[1] == 'P'
                            && data[2] == 'D'
                            && data[3] == 'F')
                    {
                        return data;
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged and end in null, so the continuation reports them rather
                    // than an exception escaping.
                    Log.Write(LogEntrySeverity.Error, LogEntrySource.Other, LogEntryType.Failure, "Red-Hand-Letters-Attatchment could not be loaded.");
                    Log.Exception(LogEntrySeverity.Error, LogEntrySource.Other, ex);
                }
                return null;
            })
            .BusyIndicator(this)
            .Run((pdf) =>
            {
                // A PDF opens in a popup titled with NameShort; without one, a known document file
                // name gives an error naming it, and no document gives a notice that no attachment
                // exists.
                if (pdf != null)
                {
                    PopupContentViewer.CreatePdf(rhl.NameShort, new Blob(rhl.Document?.FileName, pdf)).Show();
                }
                else if(rhl.Document != null)
                {
                    Dialog.Error(rhl.Document.FileName + " konnte nicht geladen werden.");
                }
                else
                {
                    Dialog.Information("Hinweis", "Derzeit ist für diesen Rote-Hand-Brief kein Anhang verfügbar.");
                }
            });
        }

		private void dateFilter_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
            // Any date selection change re-applies all filters through the view model.
            ViewModel.UpdateFilters();
		}
	}
}
