using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using Galsavan.Models.Ti;
using GalsavanData.Ti.Entities;
using GalsavanData.Ti.Enums;
using ObnoNix.Models;
using ValbeRia.Logging;
using ValbeRia.Printing;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.UI;
using ZalvoVel.UI.Extended;

namespace Galsavan
{
    /// <summary>
    /// The screen that issues the prescription pool: it checks the forms, prints the paper forms
    /// on the printer set up for their type, sends the e-prescriptions through the TI (signed with
    /// the HBA and SMC-B shown here) and hands everything to the practice system. It also holds the
    /// state of the TI cards, which the e-prescription screens share.
    /// </summary>
    public sealed class PopupPrescriptionViewModel : ViewModelBase
    {
        /// <summary>
        /// Ten seconds between two reads of the PIN states and the connector state.
        /// </summary>
        private const int CardCheckIntervalMilliseconds = 10000;

        /// <summary>
        /// System.Threading.Timer runs CheckCards on a thread-pool thread, so the connector calls
        /// do not block the UI.
        /// </summary>
        private Timer _CardCheckTimer;

        #region Properties

        public PopupPrescription View { get; set; }

        public PrescriptionModel PrescriptionModel => Singletons.ViewModels.MainWindow.PrescriptionModel;

        public Command PrescribeCommand
        {
            get { return RegisterCommand(() => PrescribeCommand, () => new Command(PrescribeCommand_Execute)); }
        }

        public Command<PrescriptionDocument> EditDataCommand
        {
            get { return RegisterCommand(() => EditDataCommand, () => new Command<PrescriptionDocument>(EditDataCommand_Execute)); }
        }

        public Command<PrescriptionDocument> RecurringPrescriptionCommand
        {
            get { return RegisterCommand(() => RecurringPrescriptionCommand, () => new Command<PrescriptionDocument>(RecurringPrescriptionCommand_Execute)); }
        }

        public Command<PrescriptionDocument> PreviewCommand
        {
            get { return RegisterCommand(() => PreviewCommand, () => new Command<PrescriptionDocument>(PreviewCommand_Execute)); }
        }

        public Command<TiCardType> VerifyPinCommand
        {
            get { return RegisterCommand(() => VerifyPinCommand, () => new Command<TiCardType>(VerifyPinCommand_Execute)); }
        }

        public Command ComfortSignatureCommand
        {
            // Available only while an HBA is known; ComfortSignatureCommand_Execute relies on it.
            get { return RegisterCommand(() => ComfortSignatureCommand, () => new Command(ComfortSignatureCommand_Execute, () => CurrentHbaCard != null)); }
        }

        public Command RefreshCardsCommand
        {
            get { return RegisterCommand(() => RefreshCardsCommand, () => new Command(() => LoadCards())); }
        }

        public bool HasElectronicDocuments => Config.App.UseGalsavanForCreationElectronicPrescription && PrescriptionModel.PrescriptionDocuments.Any(document => document.Type == PrescriptionType.InsuredElectronic);

        private bool _ShowToolTip;
        public bool ShowToolTip
        {
            get { return _ShowToolTip; }
            set { Set(ref _ShowToolTip, value); }
        }

        private ObservableCollection<TIHbaCard> _HbaCards = new ObservableCollection<TIHbaCard>();
        public ObservableCollection<TIHbaCard> HbaCards
        {
            get { return _HbaCards; }
            set { Set(ref _HbaCards, value); }
        }

        private ObservableCollection<TISmcBCard> _SmcBCards = new ObservableCollection<TISmcBCard>();
        public ObservableCollection<TISmcBCard> SmcBCards
        {
            get { return _SmcBCards; }
            set { Set(ref _SmcBCards, value); }
        }

        private TIHbaCard _SelectedHbaCard;
        public TIHbaCard SelectedHbaCard
        {
            get { return _SelectedHbaCard; }
            set { Set(ref _SelectedHbaCard, value); }
        }

        private TISmcBCard _SelectedSmcBCard;
        public TISmcBCard SelectedSmcBCard
        {
            get { return _SelectedSmcBCard; }
            set { Set(ref _SelectedSmcBCard, value); }
        }

        private TiCardInfo _CurrentHbaCard;
        public TiCardInfo CurrentHbaCard
        {
            get { return _CurrentHbaCard; }
            set { Set(ref _CurrentHbaCard, value); }
        }

        private TiCardInfo _CurrentSmcBCard;
        public TiCardInfo CurrentSmcBCard
        {
            get { return _CurrentSmcBCard; }
            set { Set(ref _CurrentSmcBCard, value); }
        }

        private string _HbaCardHolder;
        public string HbaCardHolder
        {
            get { return _HbaCardHolder; }
            set { Set(ref _HbaCardHolder, value); }
        }

        private string _SmcBCardHolder;
        public string SmcBCardHolder
        {
            get { return _SmcBCardHolder; }
            set { Set(ref _SmcBCardHolder, value); }
        }

        private string _HbaValidUntil;
        public string HbaValidUntil
        {
            get { return _HbaValidUntil; }
            set { Set(ref _HbaValidUntil, value); }
        }

        private string _SmcBValidUntil;
        public string SmcBValidUntil
        {
            get { return _SmcBValidUntil; }
            set { Set(ref _SmcBValidUntil, value); }
        }

        private TiPinStatus? _HbaPinStatus;
        public TiPinStatus? HbaPinStatus
        {
            get { return _HbaPinStatus; }
            set { Set(ref _HbaPinStatus, value); }
        }

        private TiPinStatus? _SmcBPinStatus;
        public TiPinStatus? SmcBPinStatus
        {
            get { return _SmcBPinStatus; }
            set { Set(ref _SmcBPinStatus, value); }
        }

        private bool _IsHbaPinStateVerifiable;
        public bool IsHbaPinStateVerifiable
        {
            get { return _IsHbaPinStateVerifiable; }
            set { Set(ref _IsHbaPinStateVerifiable, value); }
        }

        private bool _IsSmcBPinStateVerifiable;
        public bool IsSmcBPinStateVerifiable
        {
            get { return _IsSmcBPinStateVerifiable; }
            set { Set(ref _IsSmcBPinStateVerifiable, value); }
        }

        private string _TiStatus;
        public string TiStatus
        {
            get { return _TiStatus; }
            set { Set(ref _TiStatus, value); }
        }

        #endregion

        #region Opening and cards

        /// <summary>
        /// Called by the view when it opens: with e-prescriptions to send, the TI must offer the
        /// e-prescription module and the cards are read and watched.
        /// </summary>
        public void Open()
        {
            // HasElectronicDocuments is computed and raises no change of its own, so the view is
            // told here.
            RaisePropertyChanged(nameof(HasElectronicDocuments));
            // The hint is shown when there are e-prescriptions that this application does not
            // create itself.
            ShowToolTip = !Config.App.UseGalsavanForCreationElectronicPrescription && PrescriptionModel.PrescriptionDocuments.Any(document => document.Type == PrescriptionType.InsuredElectronic);
            if (!HasElectronicDocuments)
                return;
            // With several BSNRs each SMC-B brings its own easyTI entry, so a missing default
            // connection does not stop the loading.
            if (!Ti.CanTiClientBeUsed && !Config.App.UseMultipleBSNRs)
            {
                Dialog.Warning("E-Rezept", "Es ist keine Verbindung zur Telematikinfrastruktur (easyTI) eingerichtet. Bitte prüfen Sie die Einstellungen unter \"Verwaltung -> TI\".");
                return;
            }
            LoadCards();
        }

        /// <summary>
        /// Reads the cards from the connector: with several BSNRs the SMC-Bs of every easyTI entry
        /// (the HBA is chosen in the issuer data), otherwise the first HBA and SMC-B plugged in.
        /// </summary>
        public void LoadCards()
        {
            Async.Create(() =>
            {
                bool useMultipleBSNRs = Config.App.UseMultipleBSNRs;
                // Null when there is nothing to ask, which shows no warning.
                string canCreate = useMultipleBSNRs && !Ti.CanTiClientBeUsed ? null : Ti.CanCreateERecipe();
                // With one BSNR the SMC-Bs come from the same card list, so the connector is asked once.
                var cardInfos = useMultipleBSNRs ? null : Ti.GetCardInfos();
                var smcBCards = useMultipleBSNRs ? PatientModel.GetTiCardInfos() : cardInfos?.Where(card => card.CardType == TiCardType.SmcB).Select(card => new TISmcBCard(card)).ToList();
                // Item1 is the easyTI answer, Item2 the SMC-Bs, and Item3 the plugged-in cards
                // (null with several BSNRs).
                return Tuple.Create(canCreate, smcBCards, cardInfos);
            })
            .BusyIndicator(View)
            .Run(result =>
            {
                // easyTI answers whether its e-prescription module (EREZ_CRE) is usable; anything
                // else is an error message.
                if (bool.TryParse(result.Item1, out bool available))
                {
                    if (!available)
                        Dialog.Warning("E-Rezept", "Das Modul 'EREZ_CRE' für die Anwendung E-Rezept ist in easyTI nicht verfügbar.");
                }
                else if (!result.Item1.IsNullOrWhiteSpace())
                {
                    Dialog.Warning("E-Rezept", result.Item1);
                }
                // The list is replaced as a whole; a null result gives an empty list.
                SmcBCards = new ObservableCollection<TISmcBCard>(result.Item2 ?? new List<TISmcBCard>());
                if (Config.App.UseMultipleBSNRs)
                {
                    // An earlier selection is kept. A card is picked automatically only when
                    // exactly one is offered.
                    SelectedSmcBCard ??= SmcBCards.Count == 1 ? SmcBCards[0] : null;
                    if (SelectedSmcBCard != null)
                    {
                        // Points the TI client at the easyTI entry of the chosen SMC-B, so the
                        // later card and send calls go there.
                        Ti.TIEntryModel = new TIEntryModel { Url = SelectedSmcBCard.TiClientUrl, UserName = SelectedSmcBCard.TiClientUserName, Password = SelectedSmcBCard.TiClientPassword };
                        CurrentSmcBCard = SelectedSmcBCard.CardInfo;
                        SmcBCardHolder = SelectedSmcBCard.Name;
                    }
                    if (SelectedHbaCard != null)
                    {
                        CurrentHbaCard = SelectedHbaCard.CardInfo;
                        HbaCardHolder = SelectedHbaCard.FirstName + " " + SelectedHbaCard.LastName;
                    }
                }
                else
                {
                    // Without several BSNRs, the first HBA and the first SMC-B the connector lists
                    // are used.
                    CurrentHbaCard = result.Item3?.FirstOrDefault(card => card.CardType == TiCardType.HBACard);
                    CurrentSmcBCard = result.Item3?.FirstOrDefault(card => card.CardType == TiCardType.SmbCard);
                    HbaCardHolder = CurrentHbaCard?.CardHolderName ?? "Es wurde kein HBA gefunden.";
                    SmcBCardHolder = CurrentSmcBCard?.CardHolderName ?? "Es wurde keine SMC-B-Karte gefunden.";
                }
                HbaValidUntil = CurrentHbaCard == null ? null : ConvertToOutputdate(CurrentHbaCard.CertificateExpirationDate);
                SmcBValidUntil = CurrentSmcBCard == null ? null : ConvertToOutputdate(CurrentSmcBCard.CertificateExpirationDate);
                // The PIN states are read at once, so the new cards do not wait for the interval.
                StartCheck(true);
            });
        }

        /// <summary>
        /// Starts watching the PIN states of the cards and the connector, at once or after the
        /// interval.
        /// </summary>
        public void StartCheck(bool immediately = false)
        {
            // Only one timer runs; a restart disposes the old one first.
            StopCheck();
            // A due time of 0 runs the first check at once, then every interval.
            _CardCheckTimer = new Timer(_ => CheckCards(), null, immediately ? 0 : CardCheckIntervalMilliseconds, CardCheckIntervalMilliseconds);
        }

        public void StopCheck()
        {
            // Disposing does not wait for a check already running, so that check may still set the
            // states.
            _CardCheckTimer?.Dispose();
            _CardCheckTimer = null;
        }

        private void CheckCards()
        {
            try
            {
                // Local copies keep the card from changing between its null check and its use
                // during this run.
                var hba = CurrentHbaCard;
                var smcB = CurrentSmcBCard;
                // Without a card the status is null, and ValidateCards lets a null status pass.
                HbaPinStatus = hba == null ? null : Ti.GetPinStateByCardHandleAndCardType(hba.CardHandle, TiCardType.HBACard);
                SmcBPinStatus = smcB == null ? null : Ti.GetPinStateByCardHandleAndCardType(smcB.CardHandle, TiCardType.SmbCard);
                // The PIN popup verifies a card that reports Required (the PIN is awaited at the terminal).
                IsHbaPinStateVerifiable = HbaPinStatus == TiPinStatus.Verifiable || HbaPinStatus == TiPinStatus.Required;
                IsSmcBPinStateVerifiable = SmcBPinStatus == TiPinStatus.Verifiable || SmcBPinStatus == TiPinStatus.SMCB_Pin_Verifiable || SmcBPinStatus == TiPinStatus.Required;
                TiStatus = Ti.GetConnectorState();
            }
            catch (Exception ex)
            {
                // On failure the states keep their last values and the timer keeps running.
                Log.Exception(LogEntrySeverity.Warning, LogEntrySource.TI, ex);
            }
        }

        /// <summary>
        /// Both cards must be present with their PIN entered before anything is signed; a PIN still
        /// to be entered opens the PIN popup.
        /// </summary>
        public bool ValidateCards()
        {
            // The SMC-B is checked before the HBA, and each call reports only the first problem.
            if (CurrentSmcBCard == null)
            {
                Dialog.Warning("E-Rezept", "Es ist keine SMC-B-Karte ausgewählt oder gesteckt.");
                return false;
            }
            // A null status means the state was not read; it does not block.
            if (SmcBPinStatus != null && SmcBPinStatus != TiPinStatus.Verified)
            {
                Dialog.Warning("E-Rezept", "Die PIN der SMC-B-Karte ist nicht verifiziert.");
                if (IsSmcBPinStateVerifiable)
                {
                    VerifyPinCommand.Execute(TiCardType.SmbCard);
                }
                return false;
            }
            if (CurrentHbaCard == null)
            {
                Dialog.Warning("E-Rezept", "Es ist kein HBA ausgewählt oder gesteckt.");
                return false;
            }
            if (HbaPinStatus != null && HbaPinStatus != TiPinStatus.Verified)
            {
                Dialog.Warning("E-Rezept", "Die PIN des HBA ist nicht verifiziert.");
                if (IsHbaPinStateVerifiable)
                {
                    VerifyPinCommand.Execute(TiCardType.HBACard);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// The expiry date of a card certificate as shown to the user ("31.12.2027").
        /// </summary>
        public string ConvertToOutputdate(DateTime? date)
        {
            // A missing date gives null, which leaves the field empty.
            return date?.ToString("dd.MM.yyyy");
        }

        /// <summary>
        /// Activates the comfort signature of the HBA; the popup waits until the connector reports it active.
        /// </summary>
        private void ComfortSignatureCommand_Execute()
        {
            // Opens the same popup as the PIN verification, with the last argument false.
            var popup = new PopupPinEntryRequired(TiCardType.HBACard, CurrentHbaCard.CardHandle, false);
            // The check restarts at once after the popup closes, so the new state shows without
            // waiting.
            popup.Closed += (sender, e) => StartCheck(true);
            popup.Show();
        }

        private void VerifyPinCommand_Execute(TiCardType cardType)
        {
            var card = cardType == TiCardType.HBACard ? CurrentHbaCard : CurrentSmcBCard;
            if (card == null)
                return;
            var popup = new PopupPinEntryRequired(cardType, card.CardHandle, true);
            popup.Closed += (sender, e) => StartCheck(true);
            popup.Show();
        }

        #endregion

        #region Forms

        private void EditDataCommand_Execute(PrescriptionDocument document)
        {
            // A missing document is edited as an insured prescription.
            EditData(document?.Type ?? PrescriptionType.Insured, false);
        }

        private void EditData(PrescriptionType type, bool validateImmediately)
        {
            if (type == PrescriptionType.InsuredElectronic)
            {
                var popup = PopupEditElectronicPrescriptionData.Edit(type, HbaCards, SmcBCards, validateImmediately);
                popup.Closed += (sender, e) => StartCheck(true);
                popup.Show();
            }
            else
            {
                PopupEditNonElectronicPrescriptionData.Edit(type, validateImmediately).Show();
            }
        }

        /// <summary>
        /// Only an e-prescription can be issued as a repeat prescription (up to four parts).
        /// </summary>
        private void RecurringPrescriptionCommand_Execute(PrescriptionDocument document)
        {
            if (document?.Type != PrescriptionType.InsuredElectronic)
            {
                Dialog.Information("Mehrfachverordnung", "Eine Mehrfachverordnung ist nur bei E-Rezepten möglich.");
                return;
            }
            new PopupRecurringPrescription(document).Show();
        }

        private void PreviewCommand_Execute(PrescriptionDocument document)
        {
            if (document?.Type != PrescriptionType.InsuredElectronic)
                return;
            string errorMessage = null;
            Async.Create(() => Ti.GetStatelessDocumentPreview(Singletons.ViewModels.MainWindow.PatientModel.GalsavanBaseBundlePvsGalsavan, document, ref errorMessage))
                 .BusyIndicator(View)
                 .Run(html =>
                 {
                     if (html == null)
                     {
                         Dialog.Warning("E-Rezept", errorMessage ?? "Die Vorschau konnte nicht erstellt werden.");
                         return;
                     }
                     new PopupElectronicPrescriptionPreview(html).Show();
                 });
        }

        /// <summary>
        /// Checks every form; the first one with missing data is named and opened for editing,
        /// unless the user chooses the substitute procedure for it.
        /// </summary>
        private bool ValidateDocuments()
        {
            // Iterates a copy, since the dialogs and edits may change the pool.
            foreach (var document in PrescriptionModel.PrescriptionDocuments.ToArray())
            {
                List<InvalidField> invalidFields;
                bool isShowPopup;
                // When the dialog returns false the form is validated again, so the loop ends only
                // when Validate passes or the user chooses to edit.
                while (!document.Validate(out invalidFields, out isShowPopup))
                {
                    if (Dialog.InvalidPrescriptionFieldsWarning("Verordnen", "Das Rezept kann nicht ausgestellt werden, da folgende Angaben fehlen oder ungültig sind:", invalidFields, document))
                    {
                        EditData(document.Type, true);
                        return false;
                    }
                }
                // The issuer data of an e-prescription may be incomplete even when no field is
                // listed.
                if (isShowPopup && Config.App.UseGalsavanForCreationElectronicPrescription)
                {
                    EditData(document.Type, true);
                    return false;
                }
            }
            return true;
        }

        #endregion

        #region Issue

        /// <summary>
        /// Issues the pool: paper forms are printed, e-prescriptions are built, signed, sent and
        /// their patient printout made, then everything is handed to the practice system.
        /// </summary>
        private void PrescribeCommand_Execute()
        {
            // The printing check comes before the forms and the cards, so nothing is sent or
            // printed while it fails.
            string message = PrescriptionModel.GetPrintValidatorMessage();
            if (message != null)
            {
                Dialog.Warning("Verordnen", message);
                return;
            }
            if (!ValidateDocuments())
                return;

            var documents = PrescriptionModel.PrescriptionDocuments.ToArray();
            var electronic = documents.Where(document => document.Type == PrescriptionType.InsuredElectronic).ToArray();
            // Paper means every form that is not an e-prescription.
            var paper = documents.Except(electronic).ToArray();
            // E-prescriptions are sent only when this application creates them; otherwise they are
            // handed over unsent.
            bool sendElectronic = electronic.Any() && Config.App.UseGalsavanForCreationElectronicPrescription;
            if (sendElectronic && !ValidateCards())
                return;

            // The form lines are built once per paper form; the PDF and the printout use the same.
            var pdfs = new Dictionary<string, byte[]>();
            var forms = new Dictionary<PrescriptionDocument, string[][]>();
            foreach (var document in paper)
            {
                var printables = document.GetPrintableDocuments();
                // A null result means the text does not fit the form; the issue stops before
                // anything is sent or printed.
                if (printables == null)
                {
                    Dialog.Warning("Verordnen", "Die Verordnung passt nicht auf das Rezept. Bitte kürzen Sie den Text.");
                    return;
                }
                forms[document] = printables.Select(GetFormLines).ToArray();
                // Keyed by Identifier. CreatePdf may return null, which is handed over as no PDF.
                pdfs[document.Identifier] = CreatePdf(forms[document]);
            }

            // Starts empty, so without sending the loops over sent documents do nothing.
            PrescriptionDocument[] sentDocuments = new PrescriptionDocument[0];
            string errorMessage = null;
            Async.Create(() =>
            {
                if (sendElectronic)
                {
                    // The PIN checks pause while sending so that they do not query the connector
                    // at the same time.
                    StopCheck();
                    Ti.SendStatelessDocuments(Singletons.ViewModels.MainWindow.PatientModel.GalsavanBaseBundlePvsGalsavan, electronic, out sentDocuments, out errorMessage);
                }
            })
            .BusyIndicator(View)
            .Run(() =>
            {
                if (sendElectronic)
                {
                    // Restarts after the interval, not at once.
                    StartCheck();
                    if (!errorMessage.IsNullOrEmpty())
                    {
                        Dialog.Warning("E-Rezept", errorMessage);
                        // After a send error nothing is printed or handed over, and the pool stays
                        // as it was.
                        return;
                    }
                }

                // Paper forms are printed only after the e-prescriptions were sent without error.
                if (Config.Printer.EnablePrinting)
                {
                    foreach (var document in paper)
                    {
                        Print(document, forms[document]);
                    }
                }
                foreach (var document in sentDocuments)
                {
                    // A sent e-prescription's printout becomes its PDF and replaces any earlier
                    // entry under that identifier.
                    pdfs[document.Identifier] = document.ElectronicPrint;
                }
                // Only the first sent document that has a printout is printed, and only when
                // printing is enabled.
                var printout = sentDocuments.FirstOrDefault(document => document.ElectronicPrint != null)?.ElectronicPrint;
                if (printout != null && Config.Printer.EnablePrinting)
                {
                    Singletons.Views.MainWindow.PrintPdf(printout);
                }
                var cannotPrint = sentDocuments.FirstOrDefault(document => document.ElectronicCanNotDruckMessage != null)?.ElectronicCanNotDruckMessage;
                if (cannotPrint != null)
                {
                    Dialog.Warning("E-Rezept", cannotPrint);
                }

                // Without Galsavan creating them, e-prescriptions are handed to the practice
                // system as they are.
                var handedOver = paper.Concat(sendElectronic ? sentDocuments : electronic).ToArray();
                // Every handed-over form gets an entry, null when it has no PDF.
                foreach (var document in handedOver.Where(document => !pdfs.ContainsKey(document.Identifier)))
                {
                    pdfs[document.Identifier] = null;
                }
                // The practice system's answer closes this popup and empties the pool when the
                // settings ask for it; without a practice system the pool is emptied here.
                if (Singletons.ViewModels.MainWindow.PatientModel.BundleData != null)
                {
                    PrescriptionModel.SendToPrimarySystem(handedOver, pdfs, View, true);
                    // Issued e-prescriptions leave the pool once handed over (their PZNs were read
                    // from it), so they cannot be sent twice; the practice system got the sent parts.
                    if (sendElectronic)
                    {
                        // Removes the forms taken from the pool, not the sent copies returned by
                        // the send.
                        PrescriptionModel.PrescriptionDocuments.RemoveRange(electronic);
                    }
                }
                else
                {
                    // Removes every form of the snapshot, including e-prescriptions that were not
                    // sent.
                    foreach (var document in documents)
                    {
                        PrescriptionModel.PrescriptionDocuments.Remove(document);
                    }
                    Singletons.ViewModels.ContentProductDetails.Refresh();
                    View?.Close();
                }
            });
        }

        /// <summary>
        /// Prints each part of a paper form (its form lines) on the printer, tray, orientation and
        /// offset set up for its type in the device settings.
        /// </summary>
        private void Print(PrescriptionDocument document, string[][] forms)
        {
            // Without a valid printer this form is skipped; the other forms are still printed.
            if (!Config.Printer.GetPrinter(document.Type, out string printer, out int? paperSourceRawKind, out PaperOrientation orientation, out int? paperSize, out int copies, out int top, out int left))
            {
                Dialog.Warning("Drucken", "Für diesen Rezepttyp ist kein gültiger Drucker eingerichtet. Bitte prüfen Sie die Einstellungen unter \"Geräte\".");
                return;
            }
            // Each PrintPage call prints and removes one part, and printing goes on while parts
            // are left.
            var pages = new Queue<string[]>(forms);
            try
            {
                using (var printDocument = new PrintDocument())
                {
                    printDocument.DocumentName = "Rezept";
                    printDocument.PrinterSettings.PrinterName = printer;
                    // At least one copy, for the whole document.
                    printDocument.PrinterSettings.Copies = (short)Math.Max(1, copies);
                    printDocument.DefaultPageSettings.Landscape = orientation == PaperOrientation.Landscape;
                    // A null or unknown raw kind matches nothing, so the printer's default tray
                    // stays.
                    var source = printDocument.PrinterSettings.PaperSources.Cast<PaperSource>().FirstOrDefault(s => s.RawKind == paperSourceRawKind);
                    if (source != null)
                        printDocument.DefaultPageSettings.PaperSource = source;
                    var size = printDocument.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(s => s.RawKind == paperSize);
                    if (size != null)
                        printDocument.DefaultPageSettings.PaperSize = size;
                    printDocument.PrintPage += (sender, e) =>
                    {
                        // Positions are in millimetres. With top 5 and left 3 the first line
                        // starts at x 13, y 15, and the third line at y 23.4 (15 + 2 × 4.2).
                        e.Graphics.PageUnit = GraphicsUnit.Millimeter;
                        using (var font = new Font("Courier New", 10, GraphicsUnit.Point))
                        {
                            float y = 10 + top;
                            foreach (var line in pages.Dequeue())
                            {
                                // A null line prints as empty and keeps its row.
                                e.Graphics.DrawString(line ?? "", font, Brushes.Black, 10 + left, y);
                                y += 4.2f;
                            }
                        }
                        e.HasMorePages = pages.Count > 0;
                    };
                    printDocument.Print();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(LogEntrySeverity.Error, LogEntrySource.UI, ex);
                // The error is shown but not rethrown, so the issue continues with the handing
                // over.
                Dialog.Error("Das Rezept konnte nicht gedruckt werden: " + ex.Message);
            }
        }

        /// <summary>
        /// The lines of one printed form: boxes, insurance and patient, practice, then the six
        /// package lines with their aut-idem crosses.
        /// </summary>
        private string[] GetFormLines(PrintablePrescriptionDocument printable)
        {
            var patient = PrescriptionModel.Patient ?? new PrescriptionPatient();
            string box(bool value) => value ? "X" : " ";
            var lines = new List<string>
            {
                $"[{box(printable.FreeOfCharge)}] Gebühr frei  [{box(printable.Billable)}] Geb.-pfl.  [{box(printable.Emergency)}] noctu  [{box(printable.Misc)}] Sonstige",
                $"[{box(printable.Accident)}] Unfall {printable.AccidentDate}  [{box(printable.WorkAccident)}] Arbeitsunfall {printable.AccidentPlace}",
                $"[{box(printable.Bvg)}] BVG  [{box(printable.Vaccine)}] Impfstoff  [{box(printable.Auxiliary)}] Hilfsmittel",
                patient.InsuranceCompany,
                $"{patient.LastName}, {patient.FirstName}    geb. {patient.Birthday}",
                patient.Address1,
                patient.Address2,
                $"{patient.IkNrForRecipe}   {patient.InsuranceID}   {printable.Status}",
                $"{patient.Bsnr}   {patient.Lanr}   {patient.Date}",
                ""
            };
            if (printable.Type == PrescriptionType.Thalidomide)
            {
                // This extra line moves the package lines down by one.
                lines.Add($"[{box(printable.ThalidomideInLabel)}] In-Label  [{box(printable.ThalidomideOffLabel)}] Off-Label");
            }
            string[] packages = { printable.Package1, printable.Package2, printable.Package3, printable.Package4, printable.Package5, printable.Package6 };
            bool[] autIdem = { printable.AutIdem1, printable.AutIdem2, printable.AutIdem3 };
            for (int i = 0; i < packages.Length; i++)
            {
                // Packages 1, 3 and 5 carry the aut-idem boxes 1 to 3 (for i = 4 the box is
                // autIdem[2]). Packages 2, 4 and 6 are indented by four spaces, the width of "[X]
                // ".
                lines.Add((i % 2 == 0 ? $"[{box(autIdem[i / 2])}] " : "    ") + packages[i]);
            }
            return lines.ToArray();
        }

        /// <summary>
        /// The form as a PDF page per printed part (its form lines), the cover sheet handed to the
        /// practice system.
        /// </summary>
        private byte[] CreatePdf(string[][] forms)
        {
            var html = new StringBuilder("<html><body style=\"font-family:Courier New;font-size:10pt\">");
            foreach (var formLines in forms)
            {
                // One block per printed part, each followed by a page break.
                html.Append("<div style=\"page-break-after:always\">");
                foreach (var line in formLines)
                {
                    // Encoded so that characters such as "<" and "&" in the text do not break the
                    // markup.
                    html.Append(System.Net.WebUtility.HtmlEncode(line ?? "")).Append("<br/>");
                }
                html.Append("</div>");
            }
            html.Append("</body></html>");
            try
            {
                return DocumentHelper.HtmlToPdf(html.ToString(), new Thickness(40));
            }
            catch (Exception ex)
            {
                Log.Exception(LogEntrySeverity.Warning, LogEntrySource.UI, ex);
                // A failed conversion gives null, and the form is handed over without a PDF.
                return null;
            }
        }

        #endregion
    }
}
