/*
 * Defines a date picker that hides its drop-down button, and a medication-entry popup. Saving
 * closes the popup and then raises the saved event. Validation first moves focus through both date
 * pickers and then to the save button.
 */
using System.Windows;
using System.Windows.Controls;

namespace Galsavan
{
	#region Custom date picker control that doesn't have the small grey arrow on the right to avoid overlapping with the calendar on small screens.
	public class RadDatePickerNoIcon : Telerik.Windows.Controls.RadDatePicker
	{
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			// If the template has no part of that name or its type is not Button, the pattern test
			// fails and the template stays as it is.
			if (Template.FindName("PART_DropDownButton", this) is Button dropDownButton) {
				dropDownButton.Visibility = Visibility.Hidden;
			}
		}
	}
	#endregion


	public partial class PopupMedPlanEmpMedicationEntry : EditPopupBase
	{
		#region Starter
		public PopupMedPlanEmpMedicationEntryViewModel ViewModel { get; private set; }
		public PopupMedPlanEmpMedicationEntry() : base()
		{
			ViewModel = new PopupMedPlanEmpMedicationEntryViewModel(this);

			InitializeComponent();
		}
		#endregion

		protected override void OnSave()
		{
			// The popup is closed before RaiseSaved, so saved listeners run after the window is
			// gone.
			Close();
			RaiseSaved();
		}

		protected override void OnValidate()
		{
			// Dodgiest possible Telerik fix.
			dpEndDate.Focus();
			dpRecordedDate.Focus();
			btnSave.Focus();
		}
	}
}
