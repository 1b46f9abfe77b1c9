/*
 * Code-behind for the prescription view. It keeps the view model's section-expanded flags in step
 * with the shared prescription model and turns UI events into view-model calls. The constructor
 * subscribes to the model's change events and to UI-config changes, and registers the control in
 * Singletons.Views even if initialization throws. Dragging an item runs DoDragDrop while
 * IsDragging is set, and drop targets then move, split or delete that item. The document-type
 * combo box reverts or resyncs its selection based on what SetDocumentType reports, using a
 * one-shot flag to skip the selection event its own assignments raise.
 */
using System;
using System.Linq;
using ObnoNix.Controls;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.UI;
using ValbeRia.Logging;
using Singletons = Galsavan.Singletons;

namespace Galsavan
{
    public partial class ContentPrescription : SubControlBase
    {
        /// <summary>
        /// Expression-bodied, so each access looks up the instance currently registered in
        /// Singletons rather than caching one.
        /// </summary>
        public ContentPrescriptionViewModel ViewModel => Singletons.ViewModels.ContentPrescription;

        public ContentPrescription()
        {
            Log.Method(LogEntrySource.UI, () =>
            {
                try
                {
                    InitializeComponent();

                    Singletons.ViewModels.MainWindow.PrescriptionModel.HasDocumentsChanged += PrescriptionModel_HasDocumentsChanged;
                    Singletons.ViewModels.MainWindow.PrescriptionModel.HasCheckListItemsChanged += PrescriptionModel_HasCheckListItemsChanged;
                    Singletons.ViewModels.MainWindow.PrescriptionModel.HasMedPlanItemsChanged += PrescriptionModel_HasMedPlanItemsChanged;
                    Singletons.ViewModels.MainWindow.PrescriptionModel.InteractionsChanged += PrescriptionModel_InteractionsChanged;
                    Config.ViewState.UiConfigChanged +=Config_UiConfigChanged;
                }
                finally { Singletons.Views.ContentPrescription = this; }
            });
        }

        void PrescriptionModel_HasCheckListItemsChanged(object sender, EventArgs e)
        {
            // The expanded state tracks the model flag both ways, so the section opens when it
            // gains items and closes again when it becomes empty.
            ViewModel.IsCheckListExpanded = Singletons.ViewModels.MainWindow.PrescriptionModel.HasCheckListItems;
        }

        void PrescriptionModel_HasDocumentsChanged(object sender, EventArgs e)
        {
            ViewModel.IsPrescriptionDocumentsExpanded = Singletons.ViewModels.MainWindow.PrescriptionModel.HasDocuments;
        }

        void PrescriptionModel_HasMedPlanItemsChanged(object sender, EventArgs e)
        {
            ViewModel.IsMedPlanExpanded = Singletons.ViewModels.MainWindow.PrescriptionModel.HasMedPlanItems;
        }

        void PrescriptionModel_InteractionsChanged(object sender, EventArgs e)
        {
            // Interactions only ever force the section open; when there are none the section keeps
            // its current state, but the view still scrolls to the top in both cases.
            if (Singletons.ViewModels.MainWindow.PrescriptionModel.HasInteractions)
            {
                ViewModel.IsInteractionsExpanded = true;
            }
            ScrollToTop();
        }

        void Config_UiConfigChanged(object sender, EventArgs e)
        {
            ViewModel.UpdateFromUiConfig();
        }

        /// <summary>
        /// One-shot skip flag, armed when a type change is declined or its dialog canceled, so that
        /// the next SelectionChanged, typically raised by this handler's own SelectedItem
        /// assignments below, is swallowed and the flag cleared.
        /// </summary>
        private bool _CmbDocumentPrescriptionTypeSelectionChangedHandled = false;

        private void cmbDocumentPrescriptionType_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_CmbDocumentPrescriptionTypeSelectionChangedHandled)
            {
                _CmbDocumentPrescriptionTypeSelectionChangedHandled = false;
                return;
            }

            var document = UIContext.Find<PrescriptionDocument>(sender);
            if (document == null)
                return;

            var cmbDocumentPrescriptionType = (Telerik.Windows.Controls.RadComboBox)sender;

            // Cast to nullable so an empty selection yields null and skips the type change; the
            // final resync still runs.
            var selectedType = (PrescriptionType?)cmbDocumentPrescriptionType.SelectedItem;

            if (selectedType != null)
            {
                var changed = ViewModel.SetDocumentType(document, (PrescriptionType)selectedType, false);

                // When the change took effect and the dialog was not canceled, the combo box is
                // set to the document's actual type; otherwise the cancel flag is reset and the
                // skip flag armed before any further selection change.
                if (changed && ! ViewModel.RezeptTypeChangeDialogCanceled)
                {
                    cmbDocumentPrescriptionType.SelectedItem = document.Type;
                }
                else
                {
                    ViewModel.RezeptTypeChangeDialogCanceled = false;
                    _CmbDocumentPrescriptionTypeSelectionChangedHandled = true;
                }

                if (! changed)
                {
                    // RemovedItems[0] is the type shown before this selection; it is restored in
                    // the combo box and, if the document no longer has that type, applied again
                    // with the final argument true.
                    var removedItem = e.RemovedItems.Any() ? e.RemovedItems[0] : null;
                    if (removedItem != null)
                    {
                        var removedType = (PrescriptionType?)removedItem;

                        cmbDocumentPrescriptionType.SelectedItem = removedType;

                        if (document.Type != removedType)
                        {
                            ViewModel.SetDocumentType(document, (PrescriptionType)removedType, true);
                        }
                    }
                }
            }

            // Every path past the null-document check ends here, so the combo box shows the
            // document's current type whatever happened above.
            cmbDocumentPrescriptionType.SelectedItem = document.Type;
        }

        private void ctrlItem_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
			var item = UIContext.Find<PrescriptionItem>(sender);

            // DoDragDrop blocks until the drag ends, so IsDragging is true for the whole drag and
            // the finally resets it even on failure; a document holding one item gives
            // AllowDropSplitDocument false.
            ViewModel.IsDragging = true;
            ViewModel.AllowDropSplitDocument = Singletons.ViewModels.MainWindow.PrescriptionModel.GetDocumentFromItem(item).Items.Count > 1;

            try
            {
                System.Windows.DragDrop.DoDragDrop((System.Windows.DependencyObject)sender, item, System.Windows.DragDropEffects.Move);
            }
            finally
            {
                ViewModel.IsDragging = false;
            }
        }

        private void ctrlMoveItem_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            var item = (PrescriptionItem)e.Data.GetData(typeof(PrescriptionItem));
            var document = UIContext.Find<PrescriptionDocument>(sender);

            // A missing payload or a move the model rejects shows no drop effect; otherwise the
            // effect set by the drag source is left in place.
            if (item == null || (! Singletons.ViewModels.MainWindow.PrescriptionModel.CanMoveItemToDocument(item, document)))
            {
                e.Effects = System.Windows.DragDropEffects.None;
                e.Handled = true;
            }
        }

        private void ctrlMoveItem_Drop(object sender, System.Windows.DragEventArgs e)
        {
			var item = (PrescriptionItem)e.Data.GetData(typeof(PrescriptionItem));
			var document = UIContext.Find<PrescriptionDocument>(sender);

            if (item == null || (! Singletons.ViewModels.MainWindow.PrescriptionModel.CanMoveItemToDocument(item, document)))
                return;

            // The source document's substitute type is cleared before the item leaves it.
            item.Document.ClearSubstituteType();

            ViewModel.MoveItem((PrescriptionItem)e.Data.GetData(typeof(PrescriptionItem)), UIContext.Find<PrescriptionDocument>(sender));
        }

        private void ctrlSplitDocument_Drop(object sender, System.Windows.DragEventArgs e)
        {
            // The item comes from the drag payload placed by ctrlItem_MouseDown.
            ViewModel.SplitDocument((PrescriptionItem)e.Data.GetData(typeof(PrescriptionItem)));
        }

        private void ctrlDeleteItem_Drop(object sender, System.Windows.DragEventArgs e)
        {
            ViewModel.DeleteItem((PrescriptionItem)e.Data.GetData(typeof(PrescriptionItem)));
        }

        private void ScrollToTop()
        {
            // Called after interaction changes so newly expanded content is visible from the top.
            ScrollViewer.ScrollToTop();
        }
    }
}
