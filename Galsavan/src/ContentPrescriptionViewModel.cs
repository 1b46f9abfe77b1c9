using System.Linq;
using GalsavanData.DataService.Entities;
using GalsavanData.Configuration;
using ObnoNix.Models;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.UI;

namespace Galsavan
{
    /// <summary>
    /// The prescription pool beside the search: forms with their items (moved by drag and drop,
    /// split, deleted, form type changed), the check list, the medication plan and the
    /// interactions. "Verordnen" opens PopupPrescription.
    /// </summary>
    public sealed class ContentPrescriptionViewModel : ViewModelBase
    {
        #region Properties

        public ContentPrescription View => Singletons.Views.ContentPrescription;

        public PrescriptionModel PrescriptionModel => Singletons.ViewModels.MainWindow.PrescriptionModel;

        public Command PrescribeCommand
        {
            get { return RegisterCommand(() => PrescribeCommand, () => new Command(PrescribeCommand_Execute)); }
        }

        public Command<PrescriptionDocument> DeleteDocumentCommand
        {
            get { return RegisterCommand(() => DeleteDocumentCommand, () => new Command<PrescriptionDocument>(DeleteDocumentCommand_Execute)); }
        }

        public Command<PrescriptionItem> DeleteItemCommand
        {
            get { return RegisterCommand(() => DeleteItemCommand, () => new Command<PrescriptionItem>(DeleteItem)); }
        }

        public Command ShowInteractionsCommand
        {
            get { return RegisterCommand(() => ShowInteractionsCommand, () => new Command(ShowInteractionsCommand_Execute)); }
        }

        public Command MedPlanCommand
        {
            get { return RegisterCommand(() => MedPlanCommand, () => new Command(() => new PopupMedPlan().Show())); }
        }

        public Command<CheckListItem> CheckListDeleteCommand
        {
            get { return RegisterCommand(() => CheckListDeleteCommand, () => new Command<CheckListItem>(item => PrescriptionModel.CheckListDeletePzn(item.Pzn))); }
        }

        private bool _IsPrescriptionDocumentsExpanded;
        public bool IsPrescriptionDocumentsExpanded
        {
            get { return _IsPrescriptionDocumentsExpanded; }
            set { Set(ref _IsPrescriptionDocumentsExpanded, value); }
        }

        private bool _IsCheckListExpanded;
        public bool IsCheckListExpanded
        {
            get { return _IsCheckListExpanded; }
            set { Set(ref _IsCheckListExpanded, value); }
        }

        private bool _IsMedPlanExpanded;
        public bool IsMedPlanExpanded
        {
            get { return _IsMedPlanExpanded; }
            set { Set(ref _IsMedPlanExpanded, value); }
        }

        private bool _IsInteractionsExpanded;
        public bool IsInteractionsExpanded
        {
            get { return _IsInteractionsExpanded; }
            set { Set(ref _IsInteractionsExpanded, value); }
        }

        private bool _IsDragging;
        public bool IsDragging
        {
            get { return _IsDragging; }
            set { Set(ref _IsDragging, value); }
        }

        private bool _AllowDropSplitDocument;
        public bool AllowDropSplitDocument
        {
            get { return _AllowDropSplitDocument; }
            set { Set(ref _AllowDropSplitDocument, value); }
        }

        /// <summary>
        /// Set when the user cancels the question that a form type change raises; the view then
        /// restores the old type without asking again.
        /// </summary>
        public bool RezeptTypeChangeDialogCanceled { get; set; }

        private bool _AddToMedPlan;
        public bool AddToMedPlan
        {
            get { return _AddToMedPlan; }
            set
            {
                if (Set(ref _AddToMedPlan, value) && Config.ViewState.CurrentUiConfig.AddToMedPlan != value)
                {
                    Config.ViewState.CurrentUiConfig = new UiConfig(Config.ViewState.CurrentUiConfig) { AddToMedPlan = value };
                }
            }
        }

        private bool _MedPlanModule;
        public bool MedPlanModule
        {
            get { return _MedPlanModule; }
            set { Set(ref _MedPlanModule, value); }
        }

        #endregion

        public ContentPrescriptionViewModel()
        {
            UpdateFromUiConfig();
            IsPrescriptionDocumentsExpanded = PrescriptionModel.HasDocuments;
            IsCheckListExpanded = PrescriptionModel.HasCheckListItems;
            IsMedPlanExpanded = PrescriptionModel.HasMedPlanItems;
        }

        #region Methods

        public void UpdateFromUiConfig()
        {
            AddToMedPlan = Config.ViewState.CurrentUiConfig.AddToMedPlan;
            MedPlanModule = Config.ViewState.CurrentUiConfig.CareLicense?.IsMedPlanActive ?? false;
        }

        /// <summary>
        /// Changes the type of a form. Items that do not allow the type get forms of their own, and
        /// items beyond what the new type holds move to further forms of that type after the user
        /// agreed. force applies the type without questions (used to restore the previous type).
        /// Returns whether the form now has the type.
        /// </summary>
        public bool SetDocumentType(PrescriptionDocument document, PrescriptionType type, bool force)
        {
            // The combo box reports its first selection too; the form already has that type.
            if (document.Type == type)
                return true;
            if (force)
            {
                document.Type = type;
                return true;
            }

            if (document.Items.None(item => item.ValidTypes?.Contains(type) == true))
            {
                Dialog.Warning("Rezepttyp", "Keine Verordnung dieses Rezepts kann auf diesem Rezepttyp verordnet werden.");
                return false;
            }

            var invalidItems = document.Items.Where(item => item.ValidTypes?.Contains(type) != true).ToArray();
            var validItems = document.Items.Except(invalidItems).ToArray();
            // As PrescriptionDocument.MaxItems for the new type, taken before the type or the items change.
            int maxItems = type.EqualsAny(PrescriptionType.Thalidomide, PrescriptionType.InsuredElectronic, PrescriptionType.DiGA) || document.IsSubstitutePrescription || document.IsArtificialInsemination ? 1 : 3;
            if (invalidItems.Any() || validItems.Length > maxItems)
            {
                if (!Dialog.Confirmation("Rezepttyp", "Nicht alle Verordnungen dieses Rezepts passen auf den gewählten Rezepttyp. Sollen sie auf mehrere Rezepte aufgeteilt werden?", "Aufteilen", "Abbrechen", true))
                {
                    RezeptTypeChangeDialogCanceled = true;
                    return false;
                }
            }

            foreach (var item in invalidItems)
            {
                PrescriptionModel.SplitDocument(item);
            }
            // Set after the invalid items left (they keep the old type where they allow it) and
            // before the overflow, which SplitDocument puts on forms of the form's type.
            document.Type = type;
            foreach (var item in validItems.Skip(maxItems))
            {
                PrescriptionModel.SplitDocument(item);
            }
            document.ClearSubstituteType();
            return true;
        }

        public void MoveItem(PrescriptionItem item, PrescriptionDocument document)
        {
            if (item == null || document == null || !PrescriptionModel.CanMoveItemToDocument(item, document))
                return;
            PrescriptionModel.DeleteItem(item);
            // Deleting the last item of a form removes the form; the target keeps its place.
            if (!PrescriptionModel.PrescriptionDocuments.Contains(document))
            {
                PrescriptionModel.PrescriptionDocuments.Add(document);
            }
            document.Items.Add(item);
        }

        public void SplitDocument(PrescriptionItem item)
        {
            if (item != null && PrescriptionModel.GetDocumentFromItem(item)?.Items.Count > 1)
            {
                PrescriptionModel.SplitDocument(item);
            }
        }

        public void DeleteItem(PrescriptionItem item)
        {
            if (item != null)
            {
                PrescriptionModel.DeleteItem(item);
                Singletons.ViewModels.ContentProductDetails.Refresh();
            }
        }

        private void DeleteDocumentCommand_Execute(PrescriptionDocument document)
        {
            PrescriptionModel.PrescriptionDocuments.Remove(document);
            Singletons.ViewModels.ContentProductDetails.Refresh();
        }

        /// <summary>
        /// Opens the interaction overview of the products in the pool.
        /// </summary>
        private void ShowInteractionsCommand_Execute()
        {
            var items = PrescriptionModel.PrescriptionDocuments.SelectMany(document => document.Items).ToArray();
            string name(int productId) => items.FirstOrDefault(item => item.ProductId == productId)?.Name;
            var popup = new PopupInteractions();
            popup.ViewModel.Interactions = PrescriptionModel.Interactions.Select(interaction => new GalsavanInteractionEx(interaction)
            {
                ProductName1 = name(interaction.ProductId1),
                ProductName2 = name(interaction.ProductId2)
            }).ToArray();
            popup.Show();
        }

        /// <summary>
        /// Opens the screen that checks, prints and issues the forms of the pool.
        /// </summary>
        private void PrescribeCommand_Execute()
        {
            if (!PrescriptionModel.HasDocuments)
                return;
            string message = PrescriptionModel.GetPrintValidatorMessage();
            if (message != null)
            {
                Dialog.Warning("Verordnen", message);
                return;
            }
            new PopupPrescription().Show();
        }

        #endregion
    }
}
