/*
 * Manages a list of stamps in settings. Adding creates a stamp with the first free name of the
 * form "Stempel N" and selects it; deleting removes the selected stamp and selects another.
 * Deletion never leaves the list empty, because removing the last stamp adds a fresh one. Stamps
 * must be assigned before either command runs.
 */
using System;
using System.Linq;
using ObnoNix.Models;
using ZalvoVel.UI;
using ZalvoVel.UI.Controls;

namespace Galsavan
{
    public sealed class PopupSettingsStampViewModel : ViewModelBase
    {
        #region Fields

        private System.Collections.ObjectModel.ObservableCollection<Stamp> _Stamps;
        private Stamp _SelectedStamp;

        #endregion

        #region Properties

        public PopupSettingsStamp View { get; private set; }

        public Command StampAddCommand => RegisterCommand(() => new Command(StampAddCommand_Execute));
        public Command StampDeleteCommand => RegisterCommand(() => new Command(StampDeleteCommand_Execute));

        public System.Collections.ObjectModel.ObservableCollection<Stamp> Stamps
        {
            get { return _Stamps; }
            set { Set(ref _Stamps, value); }
        }

        public Stamp SelectedStamp
        {
            get { return _SelectedStamp; }
            set { Set(ref _SelectedStamp, value); }
        }

        #endregion

        #region Constructors

        public PopupSettingsStampViewModel(PopupSettingsStamp view)
        {
            View = view;
        }

        #endregion

        #region Command related

        private void StampAddCommand_Execute()
        {
            int counter = 1;
            // Example: with "Stempel 1" and "stempel 3" present, counter stops at 2, because names
            // are compared without regard to case.
            while (Stamps.Any(stamp => stamp.Name.Equals("Stempel " + counter, StringComparison.OrdinalIgnoreCase)))
            {
                counter++;
            }

            Stamps.Add(new Stamp("Stempel " + counter));
            SelectedStamp = Stamps.Last();
        }

        private void StampDeleteCommand_Execute()
        {
            // The index is taken before removal, so the next selection can be derived from the
            // removed stamp's position.
            int index = Stamps.IndexOf(SelectedStamp);
            Stamps.Remove(SelectedStamp);

            if (!Stamps.Any())
            {
                // Re-adding through the command gives the new stamp the name "Stempel 1" and
                // selects it.
                StampAddCommand.Execute();
            }
            else
            {
                // The old index is mapped against the shrunken list's last index to choose the new
                // selection.
                SelectedStamp = Stamps[ZalvoVel.Mathematics.MathEx.Map(index, 0, Stamps.Count - 1)];
            }
        }
        #endregion
    }
}
