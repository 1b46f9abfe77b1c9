/*
 * Edit popup for a medication plan that validates patient and author fields by key and lets the
 * user reorder plan entries by drag and drop. Loaded handlers cache the items control and the drag
 * marker, and these must exist before any row event runs. Pressing a row highlights it and records
 * its entry, and the mouse-down that follows starts the drag. Drag-over moves the marker above or
 * below the hovered row, and the drop passes that side to the shared prescription model to
 * reorder. Edits go straight to the main window's prescription model, which this popup shares.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.UI.Extensions;

namespace Galsavan
{
    public partial class PopupMedPlan : EditPopupBase
    {
        public PopupMedPlanViewModel ViewModel { get; private set; }

        /// <summary>
        /// Set by Row_PreviewMouseDown. It is read to start a drag and to enable the
        /// additional-text option, and it is cleared on close.
        /// </summary>
        public GalsavanData.DataService.Entities.GalsavanMedPlanBlockEntry SelectedItem { get; private set; }

        public PopupMedPlan()
        {
            // Built before InitializeComponent so the markup sees a ready view model. The print
            // validator message is read once, at construction.
            ViewModel = new PopupMedPlanViewModel(this)
            {
                PrintValidatorMessage = Singletons.ViewModels.MainWindow.PrescriptionModel.GetPrintValidatorMessage(),
            };

            InitializeComponent();
        }

        /// <summary>
        /// Releases the cached controls and the selection so the closed popup no longer references
        /// them.
        /// </summary>
        private void PopupMedPlan_Closed(object sender, EventArgs e)
        {
            this.ItemsGrid = null;
            this.SelectedRow = null;
            this.DragVisual = null;
            this.SelectedItem = null;
        }

        private void txtBirthdayYear_ValueChanged(object sender, Telerik.Windows.Controls.RadRangeBaseValueChangedEventArgs e)
        {
            // A birthday of year 1, month 1, day 1 counts as the unset default and is left
            // untouched. Any other date has its year rewritten through ToFullYear, in the shared
            // model.
            if (Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Patient.Birthday.Year == 1 && Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Patient.Birthday.Month == 1 && Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Patient.Birthday.Day == 1) return; // Do not alter default BirthDate
            Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Patient.Birthday.Year = ObnoNix.GalsavanConvert.ToFullYear(Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Patient.Birthday.Year);
        }

        /// <summary>
        /// Used both to clear the highlight of all rows and as the coordinate reference for placing
        /// the drag marker.
        /// </summary>
        private ItemsControl ItemsGrid;
        private void ctrlItems_Loaded(object sender, RoutedEventArgs e)
        {
            this.ItemsGrid = (ItemsControl)sender;
        }

        private Panel SelectedRow;
        /// <summary>
        /// WPF raises PreviewMouseDown first, so SelectedItem already holds this row's entry.
        /// DoDragDrop blocks until the drop or cancel, so Hide runs only after the drag ends.
        /// </summary>
        private void Row_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (this.SelectedItem != null)
            {
                this.DragVisual.Show();
                DragDrop.DoDragDrop((DependencyObject)sender, this.SelectedItem, DragDropEffects.Move);
                this.DragVisual.Hide();
            }
        }

        private void Row_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            this.SelectedRow = (Panel)sender;

            // Unsetting the local Background on every inner panel of each item drops any earlier
            // highlight back to its styled default.
            for (int i = 0; i < this.ItemsGrid.Items.Count; i++)
            {
                this.ItemsGrid.ItemContainerGenerator.ContainerFromIndex(i)
                    .FindChild<Panel>(child => true)
                    .FindChildren<Panel>(child => true)
                    .ForEach(r => r.SetValue(Control.BackgroundProperty, DependencyProperty.UnsetValue));
            }

            this.SelectedRow.Background = new SolidColorBrush(ObnoNix.UI.GalsavanColors.Gray1);

            // The entry tied to the pressed row becomes the drag payload and the target for the
            // create menu.
            this.SelectedItem = (ZalvoVel.UI.UIContext.Find<GalsavanData.DataService.Entities.GalsavanMedPlanBlockEntry>(this.SelectedRow));
        }

        private Border DragVisual;
        /// <summary>
        /// Written on each drag-over and read by Row_Drop, so the drop uses the side last hovered.
        /// </summary>
        private bool DropAbove;
        private void Row_DragOver(object sender, DragEventArgs e)
        {
            var sourceItem = (GalsavanData.DataService.Entities.GalsavanMedPlanBlockEntry)e.Data.GetData(typeof(GalsavanData.DataService.Entities.GalsavanMedPlanBlockEntry));
            var targetItem = ZalvoVel.UI.UIContext.Find<GalsavanData.DataService.Entities.GalsavanMedPlanBlockEntry>(sender);

            // Rows without an entry, or data that is not a plan entry, refuse the drop. Marking
            // the event handled stops further processing.
            if (sourceItem == null ||
                targetItem == null)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            var grid = (Panel)sender;

            var transform = grid.TransformToAncestor(this.ItemsGrid);

            // This is the row's top edge within the items control.
            double y = transform.Transform(default(Point)).Y;
            
            // For example, take a row at y=120 with a height of 40. A cursor at 15 inside it is
            // below the halfway point of 20, so DropAbove is true and the marker sits at 120. A
            // cursor at 30 puts the marker at 160, on the row's bottom edge.
            this.DropAbove = e.GetPosition(grid).Y < grid.ActualHeight / 2;

            this.DragVisual.Margin = new Thickness(0, y + (DropAbove ? 0 : grid.ActualHeight), 0, 0);
        }

        private void Row_Drop(object sender, DragEventArgs e)
        {
            var sourceItem = (GalsavanData.DataService.Entities.GalsavanMedPlanBlockEntry)e.Data.GetData(typeof(GalsavanData.DataService.Entities.GalsavanMedPlanBlockEntry));
            var targetItem = ZalvoVel.UI.UIContext.Find<GalsavanData.DataService.Entities.GalsavanMedPlanBlockEntry>(sender);

            // Dropping an entry on itself is ignored. Otherwise the shared model moves the source
            // next to the target, on the side given by DropAbove.
            if (sourceItem != null &&
                targetItem != null &&
                sourceItem != targetItem)
            {
                Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlanReorderItem(sourceItem, targetItem, this.DropAbove);
            }
        }

        private void btnCreateItem_DropDownOpening(object sender, RoutedEventArgs e)
        {
            // Additional text is offered only for an entry still in the plan, of type None, Single
            // or Range, that has no additional text yet.
            this.btnCreateAdditionalText.IsEnabled = Singletons.ViewModels.MainWindow.PrescriptionModel.MedPlan.Items.Contains(this.SelectedItem) &&
                                                     this.SelectedItem.Type.EqualsAny(GalsavanData.DataService.Enums.GalsavanMedPlanBlockEntryType.None, GalsavanData.DataService.Enums.GalsavanMedPlanBlockEntryType.Single, GalsavanData.DataService.Enums.GalsavanMedPlanBlockEntryType.Range) &&
                                                     this.SelectedItem.AdditionalText == null;
        }

        private void txtCreateItem_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the label toggles the create dropdown open or closed.
            this.btnCreateItem.IsOpen = !this.btnCreateItem.IsOpen;
        }

        private void DragVisual_Loaded(object sender, RoutedEventArgs e)
        {
            this.DragVisual = (Border)sender;
        }

        private void PopupMedPlan_Validate(object sender, ValidationEventArgs e)
        {
            // Leaving ErrorMessage unset means the field is valid. Each key used by the markup
            // needs a case here.
            switch (e.Key)
            {
                case "PatientInsuranceID":
                {
                    if (DataValidation.InsuranceID(this.ViewModel.MedPlan.Patient.InsuranceID))
                        break;

                    e.ErrorMessage = "Versichertennummer ist ungültig";

                    break;
                }
                case "PatientFirstName":
                {
                    if (DataValidation.Mandatory(this.ViewModel.MedPlan.Patient.FirstName))
                        break;

                    e.ErrorMessage = "Vorname ist ein Pflichtfeld";

                    break;
                }
                case "PatientLastName":
                {
                    if (DataValidation.Mandatory(this.ViewModel.MedPlan.Patient.LastName))
                        break;

                    e.ErrorMessage = "Nachname ist ein Pflichtfeld";

                    break;
                }
                case "PatientBirthday":
                {
                    // A missing birthday gets the mandatory message. A present one that DateIsPast
                    // rejects gets the future-date message.
                    if (DataValidation.Mandatory(this.ViewModel.MedPlan.Patient.Birthday.AsDate()))
                    {
                        if (this.ViewModel.MedPlan.Patient.Birthday.AsDate() == null || DataValidation.DateIsPast(this.ViewModel.MedPlan.Patient.Birthday.AsDate()))
                            break;

                        e.ErrorMessage = "Datum darf nicht in der Zukunft liegen";

                        break;
                    }

                    e.ErrorMessage = "Geburtsdatum ist ein Pflichtfeld";

                    break;
                }
                case "AuthorName":
                {
                    if (DataValidation.Mandatory(this.ViewModel.MedPlan.Author.Name))
                        break;

                    e.ErrorMessage = "Name ist ein Pflichtfeld";

                    break;
                }
                default:
                    // Unknown keys throw instead of passing silently, so a misspelled key fails at
                    // once.
                    throw new ArgumentException($"Validation key '{e.Key}' not found.");
            }
        }
    }

}
