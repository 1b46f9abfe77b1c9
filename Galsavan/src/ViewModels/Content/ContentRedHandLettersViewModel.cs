using System;
using System.Collections.Generic;
using System.Linq;
using GalsavanData.DataService.Entities;
using ObnoNix.Models;
using ValbeRia.Logging;
using ZalvoVel;
using ZalvoVel.Extensions;
using Singletons = Galsavan.Singletons;

namespace Galsavan.ViewModels.Content
{
    /// <summary>
    /// Red-Hand letters from the Medic server: a table that sorts by the clicked column and filters
    /// by search text and date range. The attachment is opened by the view.
    /// </summary>
    public sealed class ContentRedHandLettersViewModel : ViewModelBase, IContentViewModel
    {
        #region Properties

        public ContentRedHandLetters View => Singletons.Views.ContentRedHandLetters;

        IContentView IContentViewModel.View => View;

        public GalsavanRedHandLettersTableColumn[] Columns { get; } =
        {
            new GalsavanRedHandLettersTableColumn { Title = "Datum", Key = nameof(GalsavanRedHandLetter.Date) },
            new GalsavanRedHandLettersTableColumn { Title = "Wirkstoff / Produkt", Key = nameof(GalsavanRedHandLetter.NameShort) },
            new GalsavanRedHandLettersTableColumn { Title = "Titel", Key = nameof(GalsavanRedHandLetter.Title) }
        };

        /// <summary>
        /// Date ranges of the filter, in months back from today; 0 means all.
        /// </summary>
        public Dictionary<int, string> DateFilters { get; } = new Dictionary<int, string>
        {
            { 0, "Alle" },
            { 1, "Letzter Monat" },
            { 6, "Letzte 6 Monate" },
            { 12, "Letztes Jahr" },
            { 24, "Letzte 2 Jahre" }
        };

        private int _SelectedDateFilter;
        public int SelectedDateFilter
        {
            get { return _SelectedDateFilter; }
            set { Set(ref _SelectedDateFilter, value); }
        }

        private string _SearchText;
        public string SearchText
        {
            get { return _SearchText; }
            set { Set(ref _SearchText, value); }
        }

        private GalsavanRedHandLetterCollection _Letters;
        public GalsavanRedHandLetterCollection Letters
        {
            get { return _Letters; }
            set { Set(ref _Letters, value); }
        }

        private GalsavanRedHandLetterCollection _FilteredLetters;
        public GalsavanRedHandLetterCollection FilteredLetters
        {
            get { return _FilteredLetters; }
            set { Set(ref _FilteredLetters, value); }
        }

        private GalsavanRedHandLettersTableColumn _SortColumn;
        public GalsavanRedHandLettersTableColumn SortColumn
        {
            get { return _SortColumn; }
            set { Set(ref _SortColumn, value); }
        }

        private bool _SortAscending;
        public bool SortAscending
        {
            get { return _SortAscending; }
            set { Set(ref _SortAscending, value); }
        }

        #endregion

        public ContentRedHandLettersViewModel()
        {
            // Newest first until the user picks another column.
            SortColumn = Columns[0];
            SortAscending = false;
            // Clearing Letters on login makes the next SetSearchText load the new user's letters.
            // The old filtered list stays visible until then.
            Singletons.Session.Current.OnLogin += (sender, e) => Letters = null;
            // On logout both lists are cleared, so no letters from the previous session remain
            // visible.
            Singletons.Session.Current.OnLogout += (sender, e) =>
            {
                Letters = null;
                FilteredLetters = null;
            };
        }

        #region IContentViewModel

        public bool SetSearchText(string searchText)
        {
            SearchText = searchText?.Trim();
            if (Letters == null)
            {
                UpdateLetters();
            }
            else
            {
                UpdateFilters();
            }
            // Always reports success. A load failure is shown by UpdateLetters itself.
            return true;
        }

        public IEnumerable<SearchTag> GetSearchTags()
        {
            yield break;
        }

        public void RemoveSearchTag(SearchTag tag)
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// The letters are kept on the Medic server, so a logged-in user with a Medic session is
        /// needed.
        /// </summary>
        public void UpdateLetters()
        {
            string sessionId = Singletons.Session.Current.User?.EffectiveMedicSessionId;
            if (sessionId == null)
            {
                // The wording depends on the login state: logged in without a Medic session, or
                // not logged in at all.
                Dialog.Warning("Rote-Hand-Briefe", Singletons.Session.Current.IsLoggedIn ? "Rote-Hand-Briefe können nicht angezeigt werden, da keine Verbindung zu Medic besteht." : "Bitte melden Sie sich an, um Rote-Hand-Briefe zu erhalten.");
                return;
            }
            Async.Create(() => Singletons.Session.DataServiceClient.GetRedHandLetters(sessionId))
                 .BusyIndicator(View)
                 .Run(letters =>
                 {
                     // A null result becomes an empty collection. Otherwise Letters would stay
                     // null, and every search would reload from the server instead of filtering.
                     Letters = letters ?? new GalsavanRedHandLetterCollection();
                     UpdateFilters();
                 },
                 ex =>
                 {
                     Log.Exception(LogEntrySeverity.Error, LogEntrySource.Service, ex);
                     Dialog.Error("Die Rote-Hand-Briefe konnten nicht geladen werden.");
                 });
        }

        public void SortResult(GalsavanRedHandLettersTableColumn column)
        {
            if (column == null)
                return;
            // A second click on the same column turns the order around.
            SortAscending = column == SortColumn ? !SortAscending : true;
            SortColumn = column;
            UpdateFilters();
        }

        public void UpdateFilters()
        {
            // Terms split on spaces, and runs of spaces give no empty terms. Every term must occur
            // in either the short name or the title: "abc  def" needs both "abc" and "def".
            string[] terms = SearchText.IsNullOrEmpty() ? new string[0] : SearchText.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // The range is counted back from today and includes its start. For example, 6 on 31
            // August gives 29 February in a leap year, because AddMonths clamps to the month's
            // last day.
            DateTime? from = SelectedDateFilter > 0 ? DateTime.Today.AddMonths(-SelectedDateFilter) : (DateTime?)null;
            IEnumerable<GalsavanRedHandLetter> letters = (Letters ?? new GalsavanRedHandLetterCollection())
                .Where(letter => from == null || letter.Date >= from)
                .Where(letter => terms.All(term => (letter.NameShort + " " + letter.Title).Contains(term, SpecialStringComparisons.Any)));

            // Missing or unknown sort keys fall back to Date, and so does a null SortColumn.
            Func<GalsavanRedHandLetter, object> key = SortColumn?.Key switch
            {
                nameof(GalsavanRedHandLetter.NameShort) => letter => letter.NameShort,
                nameof(GalsavanRedHandLetter.Title) => letter => letter.Title,
                _ => letter => letter.Date
            };
            letters = SortAscending ? letters.OrderBy(key) : letters.OrderByDescending(key);
            // A new collection is assigned each time, so the property setter runs on every filter
            // change.
            FilteredLetters = new GalsavanRedHandLetterCollection(letters);
        }

        #endregion
    }
}
