using System;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ZalvoVel.UI;

namespace Galsavan
{
    /// <summary>
    /// Base of popups that edit data. Save runs OnValidate, the ValidatorControls and then OnSave.
    /// Closing without saving asks before it drops changes, found by comparing the values of
    /// OnGetState with those taken when the popup opened or was last saved.
    /// </summary>
    public class EditPopupBase : PopupBase
    {
        public event EventHandler Saved;

        private bool _IsCreate;
        private bool _IsValid = true;
        private string _State;

        public bool IsCreate
        {
            get { return _IsCreate; }
            set { Set(ref _IsCreate, value); }
        }

        /// <summary>
        /// Set to true before OnValidate; OnValidate sets it to false to stop the save.
        /// </summary>
        public bool IsValid
        {
            get { return _IsValid; }
            set { Set(ref _IsValid, value); }
        }

        public Command SaveCommand
        {
            get { return RegisterCommand(() => SaveCommand, () => new Command(Save)); }
        }

        public EditPopupBase()
        {
            Opened += (sender, e) => _State = GetState();
            Loaded += EditPopupBase_Loaded;
        }

        /// <summary>
        /// A button (WPF or GalsavanButton) named btnSave or btnCancel without a command of its own
        /// saves or closes.
        /// </summary>
        private void EditPopupBase_Loaded(object sender, RoutedEventArgs e)
        {
            WireButton("btnSave", SaveCommand);
            WireButton("btnCancel", CancelCommand);
        }

        private void WireButton(string name, ICommand command)
        {
            if (FindName(name) is ButtonBase button && button.Command == null)
                button.Command = command;
            else if (FindName(name) is GalsavanButton galsavanButton && galsavanButton.Command == null)
                galsavanButton.Command = command;
        }

        private ICommand CancelCommand
        {
            get { return RegisterCommand(() => CancelCommand, () => new Command(Close)); }
        }

        public void Save()
        {
            IsValid = true;
            OnValidate();

            if (!IsValid || !RaiseValidate())
                return;

            _State = GetState();
            OnSave();
        }

        public void RaiseSaved()
        {
            Saved?.Invoke(this, EventArgs.Empty);
        }

        public EditPopupBase HandleSaved(Action action)
        {
            Saved += (sender, e) => action();
            return this;
        }

        public EditPopupBase HandleSaved(ICommand command)
        {
            Saved += (sender, e) =>
            {
                if (command.CanExecute(null))
                    command.Execute(null);
            };
            return this;
        }

        protected virtual void OnValidate()
        {
        }

        protected virtual void OnSave()
        {
        }

        protected virtual IEnumerable OnGetState()
        {
            return Enumerable.Empty<object>();
        }

        protected override bool ConfirmClose()
        {
            if (_State == null || _State == GetState())
                return true;

            bool? save = Dialog.Confirmation("Änderungen speichern", "Es gibt ungespeicherte Änderungen. Möchten Sie diese speichern?", "Speichern", "Verwerfen", "Abbrechen");

            // Save closes the popup itself once it succeeds.
            if (save == true)
                Save();

            return save == false;
        }

        private string GetState()
        {
            return string.Join("\u001f", OnGetState().Cast<object>().Select(value => value == null ? "\0" : value is IEnumerable items && !(value is string) ? string.Join("\u001e", items.Cast<object>()) : value.ToString()));
        }
    }
}
