using System.Linq;
using GalsavanData.DataService.Entities;
using GalsavanData.DataService.Enums;
using ObnoNix.Models;
using ZalvoVel.Extensions;
using ZalvoVel.UI;

namespace Galsavan
{
    /// <summary>
    /// Edits the medication plan of the prescription model: entries, their dosage, active
    /// substances and eMP data, patient and author. Printing and sending to the PVS encode the plan
    /// at the data service, which returns the carrier segments and the plan's PDF.
    /// </summary>
    public sealed class PopupMedPlanViewModel : ViewModelBase
    {
        private const int MedPlanTextMaxLength = 200;
        private const int MedPlanDosageTextMaxLength = 20;

        private string _PrintValidatorMessage;

        public PopupMedPlan View { get; private set; }

        public MedPlan MedPlan => Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan;

        /// <summary>
        /// Why the plan may not be printed or sent; null when it may.
        /// </summary>
        public string PrintValidatorMessage
        {
            get { return _PrintValidatorMessage; }
            set { Set(ref _PrintValidatorMessage, value); }
        }

        public Command<string> CreateItemCommand
        {
            get { return RegisterCommand(() => CreateItemCommand, () => new Command<string>(CreateItemCommand_Execute)); }
        }

        public Command<GalsavanMedPlanBlockEntry> DeleteItemCommand
        {
            get { return RegisterCommand(() => DeleteItemCommand, () => new Command<GalsavanMedPlanBlockEntry>(item => Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlanDeleteItem(item))); }
        }

        public Command<GalsavanMedPlanBlockEntry> DosageCommand
        {
            get { return RegisterCommand(() => DosageCommand, () => new Command<GalsavanMedPlanBlockEntry>(DosageCommand_Execute)); }
        }

        public Command<GalsavanMedPlanBlockEntry> ActiveSubstanceCommand
        {
            get { return RegisterCommand(() => ActiveSubstanceCommand, () => new Command<GalsavanMedPlanBlockEntry>(ActiveSubstanceCommand_Execute)); }
        }

        public Command<GalsavanMedPlanBlockEntry> EmpEntryCommand
        {
            get { return RegisterCommand(() => EmpEntryCommand, () => new Command<GalsavanMedPlanBlockEntry>(EmpEntryCommand_Execute)); }
        }

        public Command PrintCommand
        {
            get { return RegisterCommand(() => PrintCommand, () => new Command(() => Output(false))); }
        }

        public Command SendCommand
        {
            get { return RegisterCommand(() => SendCommand, () => new Command(() => Output(true))); }
        }

        public PopupMedPlanViewModel(PopupMedPlan view)
        {
            View = view;
        }

        /// <summary>
        /// "FreeText" adds a free-text line; "AdditionalText" adds a text line to the selected
        /// entry (the view enables it only where the plan allows one).
        /// </summary>
        private void CreateItemCommand_Execute(string parameter)
        {
            switch (parameter)
            {
                case "FreeText":
                    if (Dialog.MedPlanText("Freitext", DataLookup.MedPlanReferences, MedPlanTextMaxLength, 1, null, null, out string freeText) && freeText != null)
                    {
                        Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlanAddItem(new GalsavanMedPlanBlockEntry { Type = GalsavanMedPlanBlockEntryType.FreeText, AdditionalText = freeText });
                    }
                    break;

                case "AdditionalText":
                    if (View.SelectedItem != null && Dialog.MedPlanText("Zusatzzeile", DataLookup.MedPlanReferences, MedPlanTextMaxLength, 1, null, View.SelectedItem.AdditionalText, out string additionalText))
                    {
                        View.SelectedItem.AdditionalText = additionalText;
                    }
                    break;

                default:
                    throw new System.ArgumentException($"'{parameter}' is not a valid parameter.");
            }
        }

        /// <summary>
        /// A changed dosage is copied to the matching prescription item of the pool.
        /// </summary>
        private void DosageCommand_Execute(GalsavanMedPlanBlockEntry item)
        {
            var popupDosage = new PopupDosage(item.Dosage, MedPlanDosageTextMaxLength, null);
            popupDosage.HandleSaved(() =>
            {
                item.Dosage = popupDosage.Dosage;
                Singletons.ViewModels.MainWindow.PrescriptionModel.SynchronizeDosage(item);
            });
            popupDosage.Show();
        }

        private void ActiveSubstanceCommand_Execute(GalsavanMedPlanBlockEntry item)
        {
            var popup = new PopupMedPlanActiveSubstance();
            popup.ViewModel.SetActiveSubstances(item.ActiveSubstanceName);
            popup.ViewModel.SetStrengths(item.Strength);
            popup.HandleSaved(() =>
            {
                item.ActiveSubstanceName = popup.ViewModel.GetActiveSubstances();
                item.Strength = popup.ViewModel.GetStrengths();
            });
            popup.Show();
        }

        private void EmpEntryCommand_Execute(GalsavanMedPlanBlockEntry item)
        {
            var popup = new PopupMedPlanEmpMedicationEntry();
            popup.ViewModel.SetValues(item);
            popup.HandleSaved(() => popup.ViewModel.GetValues(item));
            popup.Show();
        }

        /// <summary>
        /// Checks the licence and login conditions and the plan fields first. Printing sends the
        /// plan's PDF to the printer; sending hands carrier segments and PDF to the PVS.
        /// </summary>
        private void Output(bool sendToPrimarySystem)
        {
            PrintValidatorMessage = Singletons.ViewModels.MainWindow.PrescriptionModel.GetPrintValidatorMessage();
            if (PrintValidatorMessage != null)
            {
                Dialog.Warning("Medikationsplan", PrintValidatorMessage);
                return;
            }

            if (!MedPlan.Items.Any())
            {
                Dialog.Warning("Medikationsplan", "Der Medikationsplan enthält keine Einträge.");
                return;
            }

            if (!View.RaiseValidate())
                return;

            var medPlan = new GalsavanMedPlan
            {
                Identification = MedPlan.Identification,
                Patient = MedPlan.Patient,
                Author = MedPlan.Author,
                Blocks = new GalsavanMedPlanBlockCollection { new GalsavanMedPlanBlock { Entries = new GalsavanMedPlanBlockEntryCollection(MedPlan.Items) } }
            };

            Async.Create(() => Singletons.Session.DataServiceClient.CreateMedPlanDocument(medPlan))
                .BusyIndicator(View)
                .Run(document =>
                {
                    if (sendToPrimarySystem)
                        Singletons.ViewModels.MainWindow.PrescriptionModel.SendToPrimarySystem(document.CarrierSegments, document.CarrierSegmentsEmp, document.Pdf, View);
                    else
                        Singletons.ViewModels.MainWindow.PrintPdf(document.Pdf);
                });
        }
    }
}
