/*
 * Represents one entry of a pager, which may be a page button, a text label or a navigation
 * button, owned by a PaginationModel. Page buttons keep a single checked entry among the page
 * buttons in Parent.Items. Checking one unchecks the others and sets Parent.CurrentPage, which
 * makes the parent rebuild its Items. Unchecking the only checked page button is reverted.
 */
using System.Linq;
using ZalvoVel.Extensions;
using ZalvoVel.UI.Data;

namespace Galsavan
{
    public sealed class PaginationItem : ObservableObject
    {
        private PaginationItemType _Type;
        public PaginationItemType Type
        {
            get => _Type;
            set => Set(ref _Type, value);
        }

        public PaginationModel Parent { get; private set; }

        private int _Page;
        public int Page
        {
            get => _Page;
            set => Set(ref _Page, value);
        }

        private string _Text;
        public string Text
        {
            get => _Text;
            set => Set(ref _Text, value);
        }

        private bool _IsChecked;
        public bool IsChecked
        {
            get => _IsChecked;
            set
            {
                // The field is stored first because the checks below read IsChecked back.
                Set(ref _IsChecked, value);

                if (Type == PaginationItemType.PageButton)
                {
                    if (IsChecked)
                    {
                        // These assignments re-enter the setter with false. Because this item is
                        // already checked, the None test fails and the other buttons stay
                        // unchecked.
                        Parent.Items.Where(item => item.Type == PaginationItemType.PageButton)
                            .Where(item => item != this)
                            .ForEach(item => item.IsChecked = false);

                        // If the page differs, this replaces Parent.Items with a new collection,
                        // leaving this item outside it.
                        Parent.CurrentPage = Page;
                    }
                    else
                    {
                        // Setting true again goes through the checked branch above.
                        if (Parent.Items.None(item => item.Type == PaginationItemType.PageButton && item.IsChecked))
                        {
                            // Can not uncheck manually.
                            IsChecked = true;
                        }
                    }
                }
            }
        }

        public PaginationItem(PaginationItemType type, PaginationModel parent)
        {
            Type = type;
            Parent = parent;
        }
    }
}
