/*
 * Backs a popup that adds or edits a care account server for one facility. The constructor fixes
 * the mode, the title and the System object that the popup edits, either a new object or a
 * field-by-field copy of the one passed in, so the caller's instance is never changed by edits
 * here. SaveCommand routes to an add or an update request on the session's CareClient. Each
 * request runs asynchronously with a busy indicator on View, and its result decides between a
 * success dialog that closes the view and an error dialog with a log entry.
 */
using ObnoNix.Models;
using GalsavanData.Care.Entities;
using GalsavanData.Care.Results;
using ZalvoVel.UI;
using ZalvoVel.Extensions;
using ValbeRia.Logging;

namespace Galsavan.Care
{
    #region PopupAccountSystemViewModel

    public sealed class PopupAccountSystemViewModel : ViewModelBase
    {
        /// <summary>
        /// Set once in the constructor and sent with every add and update request, so one popup
        /// instance only ever saves to one facility.
        /// </summary>
        private readonly string _facilityId;
        private CareAccountSystem _System;
        private bool _IsNewSystem;
        private string _Title;

        #region View

        public PopupAccountSystem View
        {
            get; private set;
        }

        #endregion

        #region SaveCommand

        public Command SaveCommand
        {
            get
            {
                return RegisterCommand(() => SaveCommand, () => new Command(SaveCommand_Execute));
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// The object bound to the popup and sent by both save requests; in edit mode it is the
        /// copy, never the instance given to the constructor.
        /// </summary>
        public CareAccountSystem System
        {
            get { return _System; }
            set { Set(ref _System, value); }
        }

        public bool IsNewSystem
        {
            get { return _IsNewSystem; }
            set { Set(ref _IsNewSystem, value); }
        }

        public string Title
        {
            get { return _Title; }
            set { Set(ref _Title, value); }
        }

        #endregion

        #region Ctor

        /// <summary>
        /// The optional system argument selects the mode: omitting it or passing null gives add
        /// mode.
        /// </summary>
        public PopupAccountSystemViewModel(PopupAccountSystem view, string facilityId, CareAccountSystem system = null)
        {
            View = view;
            _facilityId = facilityId;

            // A missing system means add mode; a new server starts with one user.
            if (system == null)
            {
                // New system
                System = new CareAccountSystem
                {
                    UserCount = 1
                };
                IsNewSystem = true;
                Title = "Server hinzufuegen";
            }
            else
            {
                // Edit existing system
                System = new CareAccountSystem
                {
                    Id = system.Id,
                    SystemId = system.SystemId,
                    Name = system.Name,
                    UserCount = system.UserCount
                };
                // The copy above carries only Id, SystemId, Name and UserCount, so any other
                // members of the passed system are not part of the update request.
                IsNewSystem = false;
                Title = "Server bearbeiten";
            }
        }
        #endregion

        #region Command implementation

        public void SaveCommand_Execute()
        {
            // The mode chosen in the constructor decides between the add and update requests.
            if (IsNewSystem)
            {
                AddAccountSystem();
            }
            else
            {
                UpdateAccountSystem();
            }
        }

        #endregion

        #region AddAccountSystem

        private void AddAccountSystem()
        {
            Async.Create(() =>
            {
                // Runs inside the Async delegate while View shows the busy indicator; the result
                // is handled in the Run callback below.
                return Singletons.Session.CareClient.AddAccountSystem(_facilityId, System);
            }).BusyIndicator(View).Run(result =>
            {
                // Status is compared by its integer value, and only exactly 200 counts as success,
                // so a status such as 201 or 204 takes the error branch.
                if ((int)result.Status == 200)
                {
                    Dialog.Information("Erfolg", "Der Server wurde erfolgreich hinzugefuegt.");
                    // The popup closes only on success; on failure it stays open with the entered
                    // data so the user can retry.
                    View.Close(true);
                }
                else
                {
                    // The status value goes into the log text, while the user only sees a generic
                    // message.
                    Log.Write(LogEntrySeverity.Error, LogEntrySource.Client, LogEntryType.Custom, $"Failed to add account system. Status: {result.Status}");
                    Dialog.Error("Der Server konnte nicht hinzugefuegt werden.");
                }
            });
        }

        #endregion

        #region UpdateAccountSystem

        private void UpdateAccountSystem()
        {
            Async.Create(() =>
            {
                return Singletons.Session.CareClient.UpdateAccountSystem(_facilityId, System);
            }).BusyIndicator(View).Run(result =>
            {
                // Uses the same exact-200 rule as the add path, and on success closes the view
                // with true.
                if ((int)result.Status == 200)
                {
                    Dialog.Information("Erfolg", "Der Server wurde erfolgreich aktualisiert.");
                    View.Close(true);
                }
                else
                {
                    Log.Write(LogEntrySeverity.Error, LogEntrySource.Client, LogEntryType.Custom, $"Failed to update account system. Status: {result.Status}");
                    Dialog.Error("Der Server konnte nicht aktualisiert werden.");
                }
            });
        }

        #endregion
    }

    #endregion
}
