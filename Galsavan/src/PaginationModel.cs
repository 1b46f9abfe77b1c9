/*
 * Builds the pager entries in Items from PageCount and the zero-based CurrentPage, and exposes
 * CanGoBack and CanGoForward. Each PageCount set, and each actual CurrentPage change, rebuilds
 * Items as a new collection and checks the current page's button. Checking a page button sets
 * CurrentPage back through PaginationItem. Up to ten pages are all listed. Beyond that the pager
 * shows the first and last pages and a window around the current page. Each gap is shown as "..."
 * or, when only one page is missing, as that page.
 */
using System.Collections.ObjectModel;
using System;
using System.Linq;
using ZalvoVel.Extensions;
using ZalvoVel.UI.Data;
using ZalvoVel;

namespace Galsavan
{
    public sealed class PaginationModel : ObservableObject
    {
        private ObservableCollection<PaginationItem> _Items;
        public ObservableCollection<PaginationItem> Items
        {
            get => _Items;
            private set => Set(ref _Items, value);
        }

        private int _PageCount;
        public int PageCount
        {
            get => _PageCount;
            set
            {
                // Every set rebuilds, even with an unchanged value. CurrentPage is not clamped
                // here.
                Set(ref _PageCount, value);
                UpdateItems();
            }
        }

        private int _CurrentPage;
        public int CurrentPage
        {
            get => _CurrentPage;
            set
            {
                // This is read before Set, which overwrites the field.
                var changed = value != _CurrentPage;
                Set(ref _CurrentPage, value);
                if (changed)
                {
                    UpdateItems();
                    // The event is raised after the rebuild, so handlers see the new Items.
                    CurrentPageChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private bool _CanGoBack;
        public bool CanGoBack
        {
            get => _CanGoBack;
            private set => Set(ref _CanGoBack, value);
        }

        private bool _CanGoForward;
        public bool CanGoForward
        {
            get => _CanGoForward;
            private set => Set(ref _CanGoForward, value);
        }

        public event EventHandler CurrentPageChanged;

        public PaginationModel()
        {
            UpdateItems();
        }

        private void UpdateItems()
        {
            void AddPageButton(int page) => Items.Add(new PaginationItem(PaginationItemType.PageButton, this) { Page = page });
            void AddText(string text) => Items.Add(new PaginationItem(PaginationItemType.Text, this) { Text = text });
            void AddBackButton()
            {
                if (PageCount > 1)
                {
                    Items.Add(new PaginationItem(PaginationItemType.FirstButton, this));
                    Items.Add(new PaginationItem(PaginationItemType.BackButton, this));
                }
            }
            void AddForwardButton()
            {
                if (PageCount > 1)
                {
                    Items.Add(new PaginationItem(PaginationItemType.ForwardButton, this));
                    Items.Add(new PaginationItem(PaginationItemType.LastButton, this));
                }
            }

            // A new collection replaces the old one rather than clearing it.
            Items = new ObservableCollection<PaginationItem>();
            // With zero or one page, Items stays empty.
            if (PageCount > 1)
            {
                if (PageCount <= 10)
                {
                    AddBackButton();
                    for (int i = 0; i < PageCount; i++)
                    {
                        AddPageButton(i);
                    }
                    AddForwardButton();
                }
                else
                {
                    // Example: PageCount 20, CurrentPage 10 gives 0, "...", 7 to 13, "...", 19.
                    // The window runs from max(1, 7) up to but not including min(14, 19).
                    AddBackButton();
                    AddPageButton(0);

                    if (PageCount > 1)
                    {
                        if (CurrentPage > 4)
                        {
                            // At CurrentPage 5 the window starts at 2, so only page 1 is missing,
                            // and it is shown as a button instead of "...".
                            if (CurrentPage == 5)
                            {
                                AddPageButton(1);
                            }
                            else
                            {
                                AddText("...");
                            }
                        }

                        for (int i = Math.Max(1, CurrentPage - 3); i < Math.Min(CurrentPage + 4, PageCount - 1); i++)
                        {
                            AddPageButton(i);
                        }

                        if (CurrentPage < PageCount - 5)
                        {
                            // Here the window ends at PageCount - 3, so only PageCount - 2 is
                            // missing, and it is shown as a button.
                            if (CurrentPage == PageCount - 6)
                            {
                                AddPageButton(PageCount - 2);
                            }
                            else
                            {
                                AddText("...");
                            }
                        }

                        AddPageButton(PageCount - 1);
                    }

                    AddForwardButton();
                }

                var match = Items.FirstOrDefault(item => item.Type == PaginationItemType.PageButton && item.Page == CurrentPage);
                if (match != null)
                {
                    match.IsChecked = true;
                }
                else
                {
                    // This runs when CurrentPage has no button, for example after PageCount
                    // shrinks. Checking the lowest page sets CurrentPage to it, which triggers a
                    // nested rebuild before this one finishes.
                    var first = Items.OrderBy(item => item.Page).FirstOrDefault(item => item.Type == PaginationItemType.PageButton);
                    if (first != null)
                        first.IsChecked = true;
                }
            }

            // These depend only on CurrentPage and PageCount. With PageCount 0, CanGoForward is
            // false whenever CurrentPage is 0 or more.
            CanGoBack = CurrentPage > 0;
            CanGoForward = CurrentPage < PageCount - 1;
        }
    }
}
