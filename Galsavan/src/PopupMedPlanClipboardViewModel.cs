/*
 * Polls the Windows clipboard on a background thread every 100 ms until it holds text starting
 * with <MP and ending with </MP>, ignoring case. A match is passed to the main window's
 * scanner-input handling on the UI thread, and the popup is then closed. StartClipboardCheck
 * begins polling. StopClipboardCheck sets the stop flag, so the loop ends at its next check
 * without closing the view.
 */
using System;
using ObnoNix.Models;
using ZalvoVel.Threading;
using ZalvoVel.UI;
using ZalvoVel.UI.Controls;
using System.Threading;

namespace Galsavan
{
    public sealed class PopupMedPlanClipboardViewModel : ViewModelBase
    {
        #region Fields
        private Thread ClipboardCheckThread;
        /// <summary>
        /// Volatile so the polling thread sees a stop request written from another thread.
        /// </summary>
        private volatile bool _ClipboardCheckStopped;

        #endregion

        #region Properties

        public PopupMedPlanClipboard View { get; private set; }

        #endregion

        #region Constructors

        public PopupMedPlanClipboardViewModel(PopupMedPlanClipboard view)
        {
            View = view;
        }
        #endregion

        #region Public Methods
        public void StartClipboardCheck()
        {
            _ClipboardCheckStopped = false;
            ClipboardCheckThread = ThreadFactory.StartThread(() =>
            {
                while (!_ClipboardCheckStopped)
                {
                    try
                    {
                        if (System.Windows.Clipboard.ContainsText())
                        {
                            string text = System.Windows.Clipboard.GetText();
                            string trimmedText = text?.Trim();
                            if (trimmedText != null)
                            {
                                if (trimmedText.StartsWith("<MP", StringComparison.OrdinalIgnoreCase) && trimmedText.EndsWith("</MP>", StringComparison.OrdinalIgnoreCase))
                                {
                                    ((ObservableUserControl)View).Dispatch(() => Singletons.ViewModels.MainWindow.ProcessScannerInput(trimmedText));
                                    // Leaves the loop after the first match, so the plan is
                                    // processed only once.
                                    break;
                                }
                            }
                        }
                    }
                    catch { } // (Datenschutz) ignore errors in clipboard access
                    Thread.Sleep(100);
                }
                // A stop request ends the thread quietly; only a found plan leads to closing the
                // view.
                if (_ClipboardCheckStopped)
                    return;

                ((ObservableUserControl)View).Dispatch(() =>
                {
                    View.Close();
                });
            }, App.HandleException);
        }

        public void StopClipboardCheck()
        {
            _ClipboardCheckStopped = true;
            // This only drops the reference. The thread exits on its own once it next reads the
            // flag, after its current sleep.
            ClipboardCheckThread = null;
        }
        #endregion
    }
}
