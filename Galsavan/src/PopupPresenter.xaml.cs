/*
 * Keeps a stack of popups for one window, where the last item in the list is the one on top.
 * ShowPopup subscribes to a popup's Closed event and appends it, and closing removes it again,
 * exposing the popup beneath. The close button and background clicks act only on the top popup.
 * When a popup's content loads, focus is moved into it with retries, and then the popup's opened
 * notification is raised through Dispatch.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using ObnoNix.Controls;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.UI;
using ZalvoVel.UI.Extensions;
using ValbeRia.Logging;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Screen = System.Windows.Forms.Screen;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace Galsavan
{
    public partial class PopupPresenter : ControlBase
    {
        public ObservableCollection<PopupBase> Popups { get; private set; }

        /// <summary>
        /// The topmost popup, or null when none are shown.
        /// </summary>
        public PopupBase CurrentItem
        {
            get
            {
                var popups = Popups;
                return popups != null ? popups.LastOrDefault() : null;
            }
        }

        public PopupPresenter()
        {
            Popups = new ObservableCollection<PopupBase>();

            InitializeComponent();
        }

        private void PopupPresenter_GotFocus(object sender, RoutedEventArgs e)
        {
            var parent = this.FindParent<Window>(UITreeType.Visual);
            var dialogPresenter = parent.FindChild<DialogPresenter>(UITreeType.Visual, child => true);

            // While a dialog is open, focus is sent back to that dialog instead of staying in the
            // popup layer.
            if (dialogPresenter.Dialog != null)
                dialogPresenter.FocusDefaultControl();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            CurrentItem.Close();
        }

        private void BackgroundBorder_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (CurrentItem.CloseOnBackgroundClick)
            {
                // Marking the click handled keeps it from routing further once it has closed the
                // popup.
                e.Handled = true;
                CurrentItem.Close();
            }
        }

        private void ContentPresenter_Loaded(object sender, RoutedEventArgs e)
        {
            var popup = UIContext.Find<PopupBase>(sender);

            // Prefer the popup's remembered element, falling back to its first focusable visual
            // descendant.
            var focusElement = popup.FocusedElement ?? popup.FindChild<UIElement>(UITreeType.Visual, child => child.Focusable);
            Async.Create(() =>
            {
                // No operation
            }).Run(() =>
            {
                CSharp.Timeout(() =>
                {
                    // With nothing focusable inside, the items control itself becomes focusable so
                    // focus still lands in the popup layer.
                    if (focusElement == null)
                    {
                        ItemsControl.Focusable = true;
                        return ItemsControl.Focus();
                    }
                    // The items control is made unfocusable here so it does not compete with the
                    // chosen element.
                    ItemsControl.Focusable = false;
                    return focusElement.Focus();
                }, TimeSpan.FromMilliseconds(500), TimeSpan.FromMilliseconds(10));

                Dispatch(popup.RaiseOpened);
            });
        }

        private void PopupBase_Closed(object sender, EventArgs e)
        {
            Log.Write(LogEntrySeverity.Debug, LogEntrySource.UI, LogEntryType.Message, "Closing " + sender.GetType().Name + ".");

            var popup = (PopupBase)sender;
            // Unsubscribing before removal drops the presenter's handler from a popup it no longer
            // lists.
            popup.Closed -= PopupBase_Closed;
            Popups.Remove(popup);
        }

        public void ShowPopup(PopupBase popup)
        {
            Log.Method(LogEntrySource.UI, () =>
            {
                popup.Closed += PopupBase_Closed;
                Popups.Add(popup);
            });
        }

        public TPopup FindPopup<TPopup>() where TPopup : PopupBase
        {
            // Returns the earliest-shown popup of that type, or null.
            return Popups.OfType<TPopup>().FirstOrDefault();
        }
    }
}
