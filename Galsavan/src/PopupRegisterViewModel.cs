/*
 * View model passed between the registration popups: it holds the user being registered, the
 * password carried across a mode switch, and the flags that control closing. OnClose cancels a
 * close while the database is empty and more than 15 days have passed since installation, unless
 * BypassCloseLock is set; OnClosed clears that flag after each close, so every programmatic close
 * must set it again. Its commands add or remove LANR entries and download and show the
 * terms-and-conditions PDF.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Windows;
using ObnoNix;
using GalsavanData.UserManagement.Entities;
using ZalvoVel.Data;
using ZalvoVel.UI;
using ValbeRia.Logging;

namespace Galsavan
{
    /// <summary>
    /// View model for registering a new physician; the new user always starts with IsDalverex set.
    /// </summary>
    public sealed class PopupRegisterViewModel : ObnoNix.Models.ViewModelBase
    {
        private GalsavanData.UserManagement.Entities.GalsavanUser _User;
        private GalsavanData.Dalverex.Entities.DalverexProfession _Profession;
        private GalsavanData.Dalverex.Entities.DalverexDiscipline _Discipline;
        /// <summary>
        /// Holds the password across a switch between registration popups, because the password box
        /// is not bound to the view model.
        /// </summary>
        private string _PreviousPassword;
        /// <summary>
        /// Set right before a programmatic close and cleared again in OnClosed.
        /// </summary>
        private bool _BypassCloseLock;
        private bool _TosAccepted;
        private bool _NewsletterGelbeListe;

        public Command AddLanrCommand => RegisterCommand(() => new Command(AddLanrCommand_Execute));
        public Command<int> RemoveLanrCommand => RegisterCommand(() => new Command<int>(RemoveLanrCommand_Execute));
        public Command GeneralTermsAndConditionsCommand => RegisterCommand(() => new Command(GeneralTermsAndConditionsCommand_Execute));

        public GalsavanUser User
        {
            get { return _User; }
            set { Set(ref _User, value); }
        }
        public GalsavanData.Dalverex.Entities.DalverexProfession Profession
        {
            get { return _Profession; }
            set { Set(ref _Profession, value); }
        }
        public GalsavanData.Dalverex.Entities.DalverexDiscipline Discipline
        {
            get { return _Discipline; }
            set { Set(ref _Discipline, value); }
        }
        public string PreviousPassword
        {
            get { return _PreviousPassword; }
            set { Set(ref _PreviousPassword, value); }
        }
        public bool BypassCloseLock
        {
            get { return _BypassCloseLock; }
            set { Set(ref _BypassCloseLock, value); }
        }
        public bool TosAccepted
        {
            get { return _TosAccepted; }
            set { Set(ref _TosAccepted, value); }
        }
        public bool NewsletterGelbeListe
        {
            get { return _NewsletterGelbeListe; }
            set { Set(ref _NewsletterGelbeListe, value); }
        }

        public PopupRegisterViewModel()
            : base()
        {
            // Every new registration starts with IsDalverex set.
            User = new GalsavanUser() { IsDalverex = true, };
        }

        public void OnClose(CancelEventArgs e)
        {
            // The lock applies only while the database is empty; a successful registration in
            // PopupRegister clears IsDatabaseEmpty, which lifts it.
            if (Singletons.Session.Current.IsDatabaseEmpty)
            {
                // Whole days since installation: installed 16 days ago gives 16 > 15 and the close
                // is cancelled, while exactly 15 days still allows it.
                if ((DateTime.Today - Config.App.InstallDate.Date).TotalDays > 15 && !BypassCloseLock)
                {
                    Dialog.Information("Registrierung", App.ProductName + " muss nach spätestens 15 Tagen registriert werden.");
                    e.Cancel = true;
                }
            }
        }
        public void OnClosed()
        {
            // Reset after every close so the next close attempt is checked again.
            BypassCloseLock = false;
        }

        private void AddLanrCommand_Execute()
        {
            // Appends an empty LANR after the last one: with two entries, LanrCount + 1 is 3.
            User.SetLanr(User.LanrCount + 1, "");
        }

        private void RemoveLanrCommand_Execute(int parameter)
        {
            // The parameter is the position of the LANR to remove.
            User.RemoveLanr(parameter);
        }

        private void GeneralTermsAndConditionsCommand_Execute()
        {
            // Stays null if the download fails, which skips opening the viewer below.
            Blob bytes = null;
            try
            {
                bytes = new Blob(string.Empty, new WebClient().DownloadData("https://documents.example/terms-of-sale-2021.pdf"));
            }
            catch (Exception)
            {
                // Any exception from the download is logged and reported, and the viewer is not
                // opened.
                Log.Write(LogEntrySeverity.Error, LogEntrySource.Limited, LogEntryType.Unknown, "General terms and conditions could not be loaded.");
                Dialog.Error("Allgemeine Geschäftsbedingungen konnten nicht geöffnet werden. Bitte prüfen Sie Ihre Internetverbindung");
            }
            if (bytes != null) PopupContentViewer.CreatePdf("Allgemeine Geschäftsbedingungen", bytes).Show();
        }
    }
}
