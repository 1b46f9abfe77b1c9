using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using ZalvoVel.UI;
using ZalvoVel.UI.Controls;
using ZalvoVel.UI.Extensions;

namespace Galsavan
{
    /// <summary>
    /// Base of all popups: shown by the main window's popup presenter, closed through Closing and
    /// Closed, validated through the ValidatorControls it contains.
    /// </summary>
    public class PopupBase : ObservableUserControl
    {
        public event EventHandler Opened;
        public event CancelEventHandler Closing;
        public event EventHandler Closed;
        public event EventHandler<ValidationEventArgs> Validate;

        private string _Title;
        private PopupAlignment _Alignment;
        private bool _CloseOnBackgroundClick;
        private bool _CloseOnClickAway;
        private bool _DisplayCloseButton = true;
        private bool _IsBusy;
        private UIElement _FocusedElement;

        public string Title
        {
            get { return _Title; }
            set { Set(ref _Title, value); }
        }

        public PopupAlignment Alignment
        {
            get { return _Alignment; }
            set { Set(ref _Alignment, value); }
        }

        public bool CloseOnBackgroundClick
        {
            get { return _CloseOnBackgroundClick; }
            set { Set(ref _CloseOnBackgroundClick, value); }
        }

        public bool CloseOnClickAway
        {
            get { return _CloseOnClickAway; }
            set { Set(ref _CloseOnClickAway, value); }
        }

        public bool DisplayCloseButton
        {
            get { return _DisplayCloseButton; }
            set { Set(ref _DisplayCloseButton, value); }
        }

        public bool IsBusy
        {
            get { return _IsBusy; }
            set { Set(ref _IsBusy, value); }
        }

        /// <summary>
        /// The element that gets the focus when the popup opens; null means its first focusable
        /// child.
        /// </summary>
        public UIElement FocusedElement
        {
            get { return _FocusedElement; }
            set { Set(ref _FocusedElement, value); }
        }

        public double PopupWidth
        {
            get { return Width; }
            set { Width = value; }
        }

        public double PopupHeight
        {
            get { return Height; }
            set { Height = value; }
        }

        public void Show()
        {
            Singletons.ViewModels.MainWindow.ShowPopup(this);
        }

        /// <summary>
        /// Raised by the presenter once the popup is laid out and focused.
        /// </summary>
        public void RaiseOpened()
        {
            Opened?.Invoke(this, EventArgs.Empty);
        }

        public void Close()
        {
            Close(false);
        }

        /// <summary>
        /// Closing handlers may cancel. ignoreChanges skips the question about unsaved changes
        /// that an edit popup asks first; it is given after a successful save.
        /// </summary>
        public void Close(bool ignoreChanges)
        {
            if (!ignoreChanges && !ConfirmClose())
                return;

            CancelEventArgs e = new CancelEventArgs();
            Closing?.Invoke(this, e);

            if (e.Cancel)
                return;

            Closed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Asks every ValidatorControl of the popup for its key; all are asked so that every
        /// message shows. True when none has an error.
        /// </summary>
        public bool RaiseValidate()
        {
            bool isValid = true;

            foreach (ValidatorControl validator in this.FindChildren<ValidatorControl>(UITreeType.Logical, child => true).ToList())
                isValid &= validator.RaiseValidate();

            return isValid;
        }

        internal void RaiseValidate(ValidationEventArgs e)
        {
            Validate?.Invoke(this, e);
        }

        protected virtual bool ConfirmClose()
        {
            return true;
        }
    }
}
