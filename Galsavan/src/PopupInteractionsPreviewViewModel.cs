/*
 * Backing state for an interactions preview popup: a message text and a "do not show again"
 * choice, each raising change notifications through Set, with the owning view kept for reference.
 */
using ObnoNix.Models;
using ZalvoVel.UI;
using ZalvoVel.UI.Controls;

namespace Galsavan
{
    public sealed class PopupInteractionsPreviewViewModel : ViewModelBase
    {
        #region Fields

        private string _Message;
        private bool _DoNotShowAgain;

        #endregion

        #region Properties

        public PopupInteractionsPreview View { get; private set; }
        public string Message { get => _Message; set => Set(ref _Message, value); }
        public bool DoNotShowAgain { get => _DoNotShowAgain; set => Set(ref _DoNotShowAgain, value); }

        #endregion

        #region Constructors

        public PopupInteractionsPreviewViewModel(PopupInteractionsPreview view)
        {
            View = view;
        }

        #endregion
    }
}
