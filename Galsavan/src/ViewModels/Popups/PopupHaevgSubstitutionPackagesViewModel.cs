/*
 * Builds the view model behind the popup that lists substitution packages for one medication. The
 * constructor takes the packages and the original package, wraps the packages in a display
 * collection, and uses the original package's recipe name as the heading text. It reads the
 * current patient's contract id from the main window singleton and sets three visibility flags,
 * each true when that id appears in its matching lookup list. All values are fixed once at
 * construction; the setters only raise change notifications.
 */
using System.Linq;

using GalsavanData.DataService.Entities;

using ObnoNix.Models;

namespace Galsavan.ViewModels.Popups
{
	public sealed class PopupHaevgSubstitutionPackagesViewModel : ViewModelBase
	{
		#region Attributes

		private GalsavanHaevgPackageCollection _HaevgSubstitutionPackages;

		private GalsavanHaevgSubstitutionPackage _SelectedHaevgSubstitutionPackage;

		private string _SubstitutableMedicationName;

		private bool _IsPriscusInfoVisible;

		private bool _IsReimbursementInfoVisible;
		
		private bool _IsCopaymentInfoVisible;

		#endregion

		#region Properties

		public PopupHaevgSubstitutionPackages View { get; set; }

		public string SubstitutableMedicationName
		{
			get { return _SubstitutableMedicationName; }
			set { Set(ref _SubstitutableMedicationName, value, nameof(SubstitutableMedicationName)); }
		}

		public GalsavanHaevgPackageCollection HaevgSubstitutionPackages
		{
			get { return _HaevgSubstitutionPackages; }
			set { Set(ref _HaevgSubstitutionPackages, value, nameof(HaevgSubstitutionPackages)); }
		}

		public GalsavanHaevgSubstitutionPackage SelectedHaevgSubstitutionPackage
		{
			get { return _SelectedHaevgSubstitutionPackage; }
			set { Set(ref _SelectedHaevgSubstitutionPackage, value, nameof(SelectedHaevgSubstitutionPackage)); }
		}

		public bool IsPriscusInfoVisible
		{
			get { return _IsPriscusInfoVisible; }
			set { Set(ref _IsPriscusInfoVisible, value, nameof(IsPriscusInfoVisible)); }
		}

		public bool IsReimbursementInfoVisible
		{
			get { return _IsReimbursementInfoVisible; }
			set { Set(ref _IsReimbursementInfoVisible, value, nameof(IsReimbursementInfoVisible)); }
		}

		public bool IsCopaymentInfoVisible
		{
			get { return _IsCopaymentInfoVisible; }
			set { Set(ref _IsCopaymentInfoVisible, value, nameof(IsCopaymentInfoVisible)); }
		}

		#endregion

		#region Constructors

		public PopupHaevgSubstitutionPackagesViewModel(
			PopupHaevgSubstitutionPackages view,
			GalsavanHaevgSubstitutionPackageCollection haevgSubstitutionPackages,
			GalsavanProductPackage originalPackage
			)
		{
			// A missing patient gives a null id, and a null id matches only a null entry in the
			// lookup lists, so the flags are normally false then.
			string currentHaevgContractId = Singletons.ViewModels.MainWindow.PatientModel.Patient?.HaevgContractId;
			View = view;
			SubstitutableMedicationName = originalPackage.NameRecipe;
			// The incoming substitution collection is used to build a new package collection,
			// which is the type the view binds to.
			HaevgSubstitutionPackages = new GalsavanHaevgPackageCollection(haevgSubstitutionPackages);
			IsPriscusInfoVisible = DataLookup.HaevgContractIdsShouldShowPriscusInfo.Any(haevgContractId => haevgContractId == currentHaevgContractId);
			IsReimbursementInfoVisible = DataLookup.HaevgContractIdsShouldShowReimbursementInfo.Any(haevgContractId => haevgContractId == currentHaevgContractId);
			// Copayment info is also shown whenever reimbursement info is shown. For example, an
			// id listed only for reimbursement sets both flags true.
			IsCopaymentInfoVisible = IsReimbursementInfoVisible || DataLookup.HaevgContractIdsShouldShowCopaymentInfo.Any(haevgContractId => haevgContractId == currentHaevgContractId);
		}

		#endregion
	}
}
