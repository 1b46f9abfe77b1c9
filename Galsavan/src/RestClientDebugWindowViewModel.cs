/*
 * Keeps a capped, newest-first history of REST call records and shows a filtered copy of it in a
 * debug window, with per-client checkboxes and clipboard copy commands. Records arrive through
 * AddItem, which stores each one in a private list and also adds it to the bound collection when
 * it passes the current filter. Any change to a filter flag runs ApplyFilter, which rebuilds the
 * bound collection from the private list. The flags are linked: turning ShowAll on turns all four
 * client flags on, and turning any client flag off turns ShowAll off.
 */
#region using

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ObnoNix.Models;
using Galsavan.Models.Debug;
using ZalvoVel.UI;

#endregion

namespace Galsavan
{
    public sealed class RestClientDebugWindowViewModel : ViewModelBase
    {
        #region Properties

        public RestClientDebugWindow View => Singletons.Views.RestClientDebugWindow;

        private bool _ShowAll;

        private bool _ShowPro;
        private bool _ShowMedic;
        private bool _ShowVidal;
        private bool _ShowTi;
        /// <summary>
        /// Full history with the newest record at index 0, capped at 100 entries by AddItem; every
        /// filtered view is built from this list.
        /// </summary>
        private List<RestClientDebugCallItem> _Items;

        /// <summary>
        /// Collection the view binds to; ApplyFilter replaces it outright and AddItem prepends to
        /// it.
        /// </summary>
        private ObservableCollection<RestClientDebugCallItem> _DebugCallItems;

        #region Commands

        public Command<RestClientDebugCallItem> CopyRequestBodyCommand => RegisterCommand(() => CopyRequestBodyCommand,
            () => new Command<RestClientDebugCallItem>(CopyRequestBodyCommand_Execute));

        public Command<RestClientDebugCallItem> CopyBaseUrlCommand => RegisterCommand(() => CopyBaseUrlCommand, () => new Command<RestClientDebugCallItem>(CopyBaseUrlCommand_Execute));

        public Command<RestClientDebugCallItem> CopyPathAndQueryCommand => RegisterCommand(() => CopyPathAndQueryCommand, () => new Command<RestClientDebugCallItem>(CopyPathAndQueryCommand_Execute));

        public Command<RestClientDebugCallItem> CopyFullUrlCommand => RegisterCommand(() => CopyFullUrlCommand, () => new Command<RestClientDebugCallItem>(CopyFullUrlCommand_Execute));

        public Command ClearCommand => RegisterCommand(() => ClearCommand, () => new Command(ClearCommand_Execute));

        #endregion

        #endregion

        #region Properties binding view


        /// <summary>
        /// Setting true first switches each client flag on, and each of those runs ApplyFilter
        /// while ShowAll is still false; only after _ShowAll is stored does the last ApplyFilter
        /// show the full list. Setting false leaves the client flags as they are.
        /// </summary>
        public bool ShowAll
        {
            get { return _ShowAll; }
            set
            {
                if (value == true)
                {
                    ShowPro = true;
                    ShowMedic = true;
                    ShowVidal = true;
                    ShowTi = true;
                }
                Set(ref _ShowAll, value, nameof(ShowAll));
                ApplyFilter();
            }
        }

        /// <summary>
        /// Clearing this flag also clears ShowAll, so the "all" box cannot stay ticked while a
        /// client is hidden; the other three client flags follow the same pattern. Setting it true
        /// does not turn ShowAll back on.
        /// </summary>
        public bool ShowPro
        {
            get { return _ShowPro; }
            set
            {
                if (value == false)
                {
                    ShowAll = false;
                }
                Set(ref _ShowPro, value, nameof(ShowPro));
                ApplyFilter();
            }
        }

        public bool ShowMedic
        {
            get { return _ShowMedic; }
            set
            {
                if (value == false)
                {
                    ShowAll = false;
                }
                Set(ref _ShowMedic, value, nameof(ShowMedic));
                ApplyFilter();
            }
        }

        public bool ShowVidal
        {
            get { return _ShowVidal; }
            set
            {
                if (value == false)
                {
                    ShowAll = false;
                }
                Set(ref _ShowVidal, value, nameof(ShowVidal));
                ApplyFilter();
            }
        }

        public bool ShowTi
        {
            get { return _ShowTi; }
            set
            {
                if (value == false)
                {
                    ShowAll = false;
                }
                Set(ref _ShowTi, value, nameof(ShowTi));
                ApplyFilter();
            }
        }

        public ObservableCollection<RestClientDebugCallItem> DebugCallItems
        {
            get { return _DebugCallItems; }
            set { Set(ref _DebugCallItems, value, nameof(DebugCallItems)); }
        }

        #endregion

        /// <summary>
        /// The list must exist before ShowAll is set, because that setter runs ApplyFilter, which
        /// reads _Items and assigns DebugCallItems.
        /// </summary>
        public RestClientDebugWindowViewModel()
        {
            _Items = new List<RestClientDebugCallItem>();
            DebugCallItems = new ObservableCollection<RestClientDebugCallItem>();
            ShowAll = true;
        }

        /// <summary>
        /// Inserts at index 0 in both collections so the newest call appears first. The visible
        /// collection gets the item only if ShowAll is on or the item's Client string matches a
        /// ticked client flag.
        /// </summary>
        public void AddItem(RestClientDebugCallItem item)
        {
            _Items.Insert(0, item);

            if (ShowAll)
            {
                DebugCallItems.Insert(0, item);
            }
            else if (ShowPro && item.Client == "ProClient")
            {
                DebugCallItems.Insert(0, item);
            }
            else if (ShowMedic && item.Client == "MedicClient")
            {
                DebugCallItems.Insert(0, item);
            }
            else if (ShowVidal && item.Client == "VidalClient")
            {
                DebugCallItems.Insert(0, item);
            }
            else if (ShowTi && item.Client == "TiClient")
            {
                DebugCallItems.Insert(0, item);
            }

            // Trimming from index 100 drops the oldest entries; with 101 items, RemoveRange(100,
            // 1) removes only the last one.
            if (_Items.Count > 100)
            {
                _Items.RemoveRange(100, _Items.Count - 100);
            }
        }

        /// <summary>
        /// Assigns a new collection through the property instead of editing the existing one, so
        /// the view is told about the replacement. With ShowAll on, it copies _Items in full and
        /// skips the per-client checks.
        /// </summary>
        private void ApplyFilter()
        {
            List<string> filter = new List<string>();

            if (ShowAll)
            {
                DebugCallItems = new ObservableCollection<RestClientDebugCallItem>(_Items);
                return;
            }
            if (ShowPro)
            {
                filter.Add("ProClient");
            }
            if (ShowMedic)
            {
                filter.Add("MedicClient");
            }
            if (ShowVidal)
            {
                filter.Add("VidalClient");
            }
            if (ShowTi)
            {
                filter.Add("TiClient");
            }

            // Keeps each item whose Client equals one of the collected names, in newest-first
            // order; if no client flag is on, the filter is empty and the view shows nothing.
            DebugCallItems = new ObservableCollection<RestClientDebugCallItem>(_Items.Where(item => filter.Contains(item.Client)));
        }

        #region Commands Execute

        private void CopyBaseUrlCommand_Execute(RestClientDebugCallItem item)
        {
            System.Windows.Clipboard.SetText(item.BaseUrl);
        }

        private void CopyPathAndQueryCommand_Execute(RestClientDebugCallItem item)
        {
            // When FullUri is null, the null-conditional yields null instead of throwing on the
            // property access; the full-URL command works the same way.
            System.Windows.Clipboard.SetText(item.FullUri?.PathAndQuery);
        }

        private void CopyRequestBodyCommand_Execute(RestClientDebugCallItem item)
        {
            System.Windows.Clipboard.SetText(item.RequestBody);
        }

        private void CopyFullUrlCommand_Execute(RestClientDebugCallItem item)
        {
            System.Windows.Clipboard.SetText(item.FullUri?.OriginalString);
        }

        private void ClearCommand_Execute()
        {
            // Both lists are cleared so the history and the visible view stay empty together until
            // the next AddItem.
            _Items.Clear();
            DebugCallItems.Clear();
        }

        #endregion
    }
}
