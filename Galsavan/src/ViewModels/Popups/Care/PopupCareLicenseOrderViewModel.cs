/*
 * A popup view model for ordering: the user picks a license, toggles modules and enters extra
 * users, sees a running price, and submits the order. LoadData fetches the orderable licenses and
 * modules from the care client and marks modules the current license already holds. License
 * selection, AdditionalUsers and every module's IsSelected change all lead to RecalculateCosts,
 * which fills the price properties and the breakdown text. Order validates the choices, posts a
 * CareOrder, and on status 200 sets HasOrdered and closes the view. The optional order type given
 * to the constructor limits which sections are shown and which choices count.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ObnoNix;
using ObnoNix.Models;
using GalsavanData.Care.Entities;
using GalsavanData.Care.Results;
using ZalvoVel;
using ZalvoVel.UI;
using ValbeRia.Logging;
using ZalvoVel.Extensions;
using Galsavan.Models.Care;

namespace Galsavan.ViewModels.Popups.Care;

public sealed class PopupCareLicenseOrderViewModel : ViewModelBase
{
	private ObservableCollection<CareOrderLicenseEntity> _OrderLicenses;

	private ObservableCollection<CareOrderModuleEntity> _OrderModules;

	private CareOrderLicenseEntity _SelectedOrderLicense;

	private int _AdditionalUsers;

	private string _Notes;
	
	private string _PromoCode;

	private bool _IsLoading;

	/// <summary>
	/// Null shows all three sections; "license", "modules" or "users" shows only the matching one
	/// and limits what CanOrder and ValidateOrderSelection count.
	/// </summary>
	private string _OrderType;

	/// <summary>
	/// Sum of the base license price, the prices of modules already held under the current license,
	/// and the prices of newly selected modules that are not included.
	/// </summary>
	private float _BaseCostX;

	private float _AdditionalUserPriceXp;

	private int _TotalUsers;

	/// <summary>
	/// Combined existing and requested additional users minus two, never below zero.
	/// </summary>
	private int _UsersChargedCount;

	private float _AdditionalUsersCost;

	private float _TotalCost;

	private string _CostBreakdown;

	public PopupCareLicenseOrder View { get; private set; }

	public Command<CareOrderLicenseEntity> LicenseSelectedCommand => base.RegisterCommand(() => LicenseSelectedCommand, () => new Command<CareOrderLicenseEntity>(LicenseSelectedCommand_Execute));

	public Command<CareOrderModuleEntity> ModuleSelectedCommand => base.RegisterCommand(() => ModuleSelectedCommand, () => new Command<CareOrderModuleEntity>(ModuleSelectedCommand_Execute));

	public ObservableCollection<CareOrderLicenseEntity> OrderLicenses
	{
		get
		{
			return _OrderLicenses;
		}
		set
		{
			Set(ref _OrderLicenses, value, "OrderLicenses");
		}
	}

	public ObservableCollection<CareOrderModuleEntity> OrderModules
	{
		get
		{
			return _OrderModules;
		}
		set
		{
			// Handlers come off the old items first, so modules from a replaced list stop
			// triggering recalculation.
			if (_OrderModules != null)
			{
				foreach (CareOrderModuleEntity item in _OrderModules)
				{
					item.PropertyChanged -= Module_PropertyChanged;
				}
			}

			// Every module in the new list gets a handler, so toggling its IsSelected recalculates
			// the costs.
			if (Set(ref _OrderModules, value, "OrderModules") && _OrderModules != null)
			{
				foreach (CareOrderModuleEntity item in _OrderModules)
				{
					item.PropertyChanged += Module_PropertyChanged;
				}
			}
		}
	}

	public CareOrderLicenseEntity SelectedOrderLicense
	{
		get
		{
			return _SelectedOrderLicense;
		}
		set
		{
			// Recalculates only when Set reports a real change, so re-selecting the same license
			// does nothing here.
			if (Set(ref _SelectedOrderLicense, value, "SelectedOrderLicense"))
			{
				RecalculateCosts();
			}
		}
	}

	public int AdditionalUsers
	{
		get
		{
			return _AdditionalUsers;
		}
		set
		{
			if (Set(ref _AdditionalUsers, value, "AdditionalUsers"))
			{
				RecalculateCosts();
			}
		}
	}

	public string Notes
	{
		get
		{
			return _Notes;
		}
		set
		{
			Set(ref _Notes, value, "Notes");
		}
	}
	
	public string PromoCode
	{
		get
		{
			return _PromoCode;
		}
		set
		{
			Set(ref _PromoCode, value, "PromoCode");
		}
	}

	public bool IsLoading
	{
		get
		{
			return _IsLoading;
		}
		set
		{
			Set(ref _IsLoading, value, "IsLoading");
		}
	}

	/// <summary>
	/// With no order type all three flags are true.
	/// </summary>
	public bool ShowLicenseSelection => _OrderType == null || _OrderType == "license";
	public bool ShowModuleSelection => _OrderType == null || _OrderType == "modules";
	public bool ShowUserSelection => _OrderType == null || _OrderType == "users";

	public bool HasOrdered { get; set; }

	/// <summary>
	/// Traced by order type: null or "license" reduces to SelectedOrderLicense != null. "modules"
	/// needs at least one module with IsSelected, where included modules count. "users" needs
	/// AdditionalUsers &gt; 0. Order checks the selection again with ValidateOrderSelection.
	/// </summary>
	public bool CanOrder
	{
		get
		{
			if (ShowLicenseSelection && SelectedOrderLicense == null)
				return false;
				
			if (ShowModuleSelection && (OrderModules == null || !OrderModules.Any(m => m.IsSelected)))
				return ShowLicenseSelection || ShowUserSelection;

			return !ShowUserSelection || AdditionalUsers > 0 || ShowLicenseSelection || ShowModuleSelection;
		}
	}

	public float BaseCostX
	{
		get
		{
			return _BaseCostX;
		}
		private set
		{
			// The formatted Output property depends on this value, so it is raised as well to
			// refresh its bindings.
			if (Set(ref _BaseCostX, value, "BaseCostX"))
			{
				base.RaisePropertyChanged("BaseCostXOutput");
			}
		}
	}

	/// <summary>
	/// Formats with a non-breaking space before the euro sign; the same pattern is used for the
	/// other Output properties.
	/// </summary>
	public string BaseCostXOutput => GalsavanConvert.NumberToString(BaseCostX, useNonBreakingSpace: true) + " €";

	public float AdditionalUserPriceXp
	{
		get
		{
			return _AdditionalUserPriceXp;
		}
		private set
		{
			if (Set(ref _AdditionalUserPriceXp, value, "AdditionalUserPriceXp"))
			{
				base.RaisePropertyChanged("AdditionalUserPriceXpOutput");
			}
		}
	}

	public string AdditionalUserPriceXpOutput => GalsavanConvert.NumberToString(AdditionalUserPriceXp, useNonBreakingSpace: true) + " €";

	public int TotalUsers
	{
		get
		{
			return _TotalUsers;
		}
		private set
		{
			Set(ref _TotalUsers, value, "TotalUsers");
		}
	}

	public int UsersChargedCount
	{
		get
		{
			return _UsersChargedCount;
		}
		private set
		{
			Set(ref _UsersChargedCount, value, "UsersChargedCount");
		}
	}

	public float AdditionalUsersCost
	{
		get
		{
			return _AdditionalUsersCost;
		}
		private set
		{
			if (Set(ref _AdditionalUsersCost, value, "AdditionalUsersCost"))
			{
				base.RaisePropertyChanged("AdditionalUsersCostOutput");
			}
		}
	}

	public string AdditionalUsersCostOutput => GalsavanConvert.NumberToString(AdditionalUsersCost, useNonBreakingSpace: true) + " €";

	public float TotalCost
	{
		get
		{
			return _TotalCost;
		}
		private set
		{
			if (Set(ref _TotalCost, value, "TotalCost"))
			{
				base.RaisePropertyChanged("TotalCostOutput");
			}
		}
	}

	public string TotalCostOutput => GalsavanConvert.NumberToString(TotalCost, useNonBreakingSpace: true) + " €";

	public string CostBreakdown
	{
		get
		{
			return _CostBreakdown;
		}
		private set
		{
			Set(ref _CostBreakdown, value, "CostBreakdown");
		}
	}

	/// <summary>
	/// Both collections start empty rather than null, so bindings and CanOrder work before LoadData
	/// runs.
	/// </summary>
	public PopupCareLicenseOrderViewModel(PopupCareLicenseOrder view, string orderType = null)
	{
		View = view;
		_OrderType = orderType;
		_OrderLicenses = new ObservableCollection<CareOrderLicenseEntity>();
		_OrderModules = new ObservableCollection<CareOrderModuleEntity>();
	}

	public void LoadData()
	{
		// IsLoading blocks a second load from starting while one is running.
		if (IsLoading)
		{
			return;
		}
		IsLoading = true;
		try
		{
			CareGetOrderLicenses licensesResult = Singletons.Session.CareClient.GetOrderLicenses();
			// The license and module requests are handled on their own, so a failed license
			// request is logged and the modules are still loaded.
			if ((int)licensesResult.Status == 200)
			{
				OrderLicenses = new ObservableCollection<CareOrderLicenseEntity>(licensesResult.Licenses.Select(l => CareOrderLicenseEntity.FromCareOrderLicense(l)));
			}
			else
			{
				Log.Write(LogEntrySeverity.Warning, LogEntrySource.System, LogEntryType.Exception, $"Failed to load order licenses: {licensesResult.Status}");
			}

			CareGetOrderModules modulesResult = Singletons.Session.CareClient.GetOrderModules();
			if ((int)modulesResult.Status == 200)
			{
				// Assigning through the property attaches the PropertyChanged handlers to the new
				// modules.
				OrderModules = new ObservableCollection<CareOrderModuleEntity>(modulesResult.Modules.Select(m => CareOrderModuleEntity.FromCareOrderModule(m)));
				
				// Check current license to enable/disable additional modules & mark included modules
				GalsavanData.Care.Entities.CareLicense currentLicense = GetCurrentLicense();
				// A module is disabled if its Id is among the current license's additional
				// modules, and enabled otherwise.
				if (currentLicense?.AdditionalModules != null)
				{
					foreach (CareOrderModuleEntity m in OrderModules)
					{
						bool isInLicense = currentLicense.AdditionalModules.FirstOrDefault(x => x.Id == m.Id) != null;
						m.IsEnabled = !isInLicense;
					}
				}

				// Included modules are matched by Name, not Id; each match is locked, marked
				// included and selected, and each selection change triggers a recalculation
				// through the handler.
				if (currentLicense?.IncludedModules != null)
				{
					foreach (CareOrderModuleEntity m in OrderModules)
					{
						GalsavanData.Care.Entities.CareModule existingIncluded = currentLicense.IncludedModules.FirstOrDefault(x => x.Name == m.Name);
						if (existingIncluded != null)
						{
							m.IsEnabled = false;
							m.IsIncluded = true;
							m.IsSelected = true;
						}
					}
				}
			}
			else
			{
				Log.Write(LogEntrySeverity.Warning, LogEntrySource.System, LogEntryType.Exception, $"Failed to load order modules: {modulesResult.Status}");
			}
		}
		catch (Exception ex)
		{
			Log.Write(LogEntrySeverity.Error, LogEntrySource.System, LogEntryType.Exception, "Exception while loading order data.");
			Log.Exception(LogEntrySeverity.Error, LogEntrySource.System, ex);
			Dialog.Error("Beim Laden der Bestelldaten ist ein Fehler aufgetreten.");
		}
		finally
		{
			// Runs after success or failure, so CanOrder and the costs reflect whatever data did
			// load.
			IsLoading = false;
			RaisePropertyChanged("CanOrder");
			RecalculateCosts();
		}
	}

	/// <summary>
	/// Returns null when the user has no care facility id, the status is not 200, or the call
	/// throws, which is logged as a warning. RecalculateCosts calls this every time, so each
	/// recalculation makes a GetLicense call.
	/// </summary>
	private GalsavanData.Care.Entities.CareLicense GetCurrentLicense()
	{
		try
		{
			if (Singletons.Session.Current.User?.CareFacilityId != null)
			{
				CareGetLicense res = Singletons.Session.CareClient.GetLicense(Singletons.Session.Current.User.CareFacilityId, null);
				if ((int)res.Status == 200)
				{
					return res.License;
				}
			}
		}
		catch (Exception ex)
		{
			Log.Write(LogEntrySeverity.Warning, LogEntrySource.System, LogEntryType.Exception, "Exception while getting current license.");
			Log.Exception(LogEntrySeverity.Warning, LogEntrySource.System, ex);
		}
		return null;
	}

	private void LicenseSelectedCommand_Execute(CareOrderLicenseEntity selectedOrderLicenseEntity)
	{
		if (selectedOrderLicenseEntity == null)
		{
			return;
		}
		// Selection is exclusive: every license is cleared before the chosen one is marked.
		foreach (CareOrderLicenseEntity licenseEntity in OrderLicenses)
		{
			licenseEntity.IsSelected = false;
		}
		selectedOrderLicenseEntity.IsSelected = true;
		SelectedOrderLicense = selectedOrderLicenseEntity;
		// Resets the module flags to the chosen license's included modules, which replaces the
		// included and selected marks LoadData made from the current license. IsEnabled is left
		// unchanged.
		UpdateModules();
		RaisePropertyChanged("CanOrder");
	}

	private void ModuleSelectedCommand_Execute(CareOrderModuleEntity selectedModuleEntity)
	{
		// Disabled modules, such as already owned or included ones, cannot be toggled. The toggle
		// raises IsSelected, and the handler then recalculates.
		if (selectedModuleEntity != null && selectedModuleEntity.IsEnabled)
		{
			selectedModuleEntity.IsSelected = !selectedModuleEntity.IsSelected;
		}
	}

	private void UpdateModules()
	{
		if (OrderModules == null)
			return;

		// Clearing IsSelected on each module triggers a recalculation per module through the
		// handler; the final call below is always made anyway.
		foreach (CareOrderModuleEntity m in OrderModules)
		{
			m.IsIncluded = false;
			m.IsSelected = false;
		}

		if (SelectedOrderLicense?.IncludedModules != null)
		{
			// A name set makes each module lookup constant-time; matching is by Name, as in
			// LoadData.
			var includedNames = new System.Collections.Generic.HashSet<string>(SelectedOrderLicense.IncludedModules.Select(m => m.Name));
			foreach (CareOrderModuleEntity m in OrderModules.Where(m => includedNames.Contains(m.Name)))
			{
				m.IsIncluded = true;
				m.IsSelected = true;
			}
		}

		RecalculateCosts();
	}

	private void Module_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		// Other property changes on a module do not affect the price.
		if (e.PropertyName == "IsSelected")
		{
			RecalculateCosts();
		}
	}

	private void RecalculateCosts()
	{
		try
		{
			GalsavanData.Care.Entities.CareLicense currentLicense = GetCurrentLicense();

			// x Calculation
			float licensePriceX = 0;
			int includedUsers = 0;
			int currentAdditionalUsers = currentLicense?.TotalActiveAdditionalUsers ?? 0;

			if (SelectedOrderLicense != null) 
			{
				licensePriceX = SelectedOrderLicense.Price;
				includedUsers = SelectedOrderLicense.IncludedUsers;
			}
			else if (currentLicense != null)
			{
				// Fallback if they select just modules or users
				CareOrderLicenseEntity licenseEntity = OrderLicenses?.FirstOrDefault(l => !(string.IsNullOrEmpty(currentLicense.LicenseId)) && l.Id == currentLicense.LicenseId || !string.IsNullOrEmpty(currentLicense.LicenseName) && l.Name.Equals(currentLicense.LicenseName, StringComparison.OrdinalIgnoreCase));
				if (licenseEntity != null)
				{
					licensePriceX = licenseEntity.Price;
					includedUsers = licenseEntity.IncludedUsers;
				}
			}

			float currentModulesXPrice = 0;
			// Owned modules are priced from the current order list, found by Id; an owned module
			// missing from the list adds nothing.
			if (currentLicense?.AdditionalModules != null && OrderModules != null)
			{
				foreach (var mod in currentLicense.AdditionalModules)
				{
					CareOrderModuleEntity om = OrderModules.FirstOrDefault(m => m.Id == mod.Id);
					if (om != null)
					{
						currentModulesXPrice += om.Price;
					}
				}
			}

			float selectedSelectableXModulesPrice = 0;
			if (OrderModules != null)
			{
				foreach (CareOrderModuleEntity m in OrderModules)
				{
					// Included modules are selected but add no price.
					if (m.IsSelected && !m.IsIncluded)
					{
						selectedSelectableXModulesPrice += m.Price;
					}
				}
			}

			// Worked example: license 100, one owned module 20, one new module 30 gives 150. xp is
			// then 45. With 2 included users, 1 existing and 3 requested extra users, TotalUsers
			// is 6, charged users are 4 - 2 = 2, the user cost is 90 and the total is 240.
			BaseCostX = licensePriceX + currentModulesXPrice + selectedSelectableXModulesPrice;
			
			// xp Calculation (30% of x)
			AdditionalUserPriceXp = BaseCostX * 0.3f;

			// User Calculation
			TotalUsers = includedUsers + currentAdditionalUsers + AdditionalUsers;
			// Only additional users are counted here, not the license's included users; for
			// example 1 extra user gives -1, which is clamped to 0.
			UsersChargedCount = (currentAdditionalUsers + AdditionalUsers) - 2;
			if (UsersChargedCount < 0) UsersChargedCount = 0;

			// Price calc
			AdditionalUsersCost = AdditionalUserPriceXp * UsersChargedCount;
			TotalCost = BaseCostX + AdditionalUsersCost;

			// Breakdown text for UI
			this.CostBreakdown = $"Lizenz: {GalsavanConvert.NumberToString(licensePriceX, true)} €\r\n" +
			                     $"Module (bestehend): {GalsavanConvert.NumberToString(currentModulesXPrice, true)} €\r\n" +
			                     (selectedSelectableXModulesPrice > 0 ? $"Module (neu): {GalsavanConvert.NumberToString(selectedSelectableXModulesPrice, true)} €\r\n" : string.Empty) +
			                     $"Grundpreis x (Lizenz + Module): {BaseCostXOutput}\r\n" +
			                     $"xp (30% von x): {AdditionalUserPriceXpOutput}\r\n" +
			                     $"Benutzer gesamt: {TotalUsers} (2 inklusive)\r\n" +
			                     $"Zusatznutzer zur Berechnung: {UsersChargedCount}\r\n" +
			                     $"Kosten Zusatznutzer: {UsersChargedCount} × {AdditionalUserPriceXpOutput} = {AdditionalUsersCostOutput}\r\n" +
			                     $"Gesamtkosten: {TotalCostOutput}";

			// The costs are set before the breakdown text is built, because the text reads the
			// Output properties.
			RaisePropertyChanged("CanOrder");
		}
		catch (Exception ex)
		{
			Log.Write(LogEntrySeverity.Warning, LogEntrySource.System, LogEntryType.Exception, "Exception while calculating costs.");
			Log.Exception(LogEntrySeverity.Warning, LogEntrySource.System, ex);
		}
	}

	public void Order()
	{
		// Validation errors are shown to the user and nothing is sent.
		if (!ValidateOrderSelection(out string validationError))
		{
			Dialog.Error(validationError);
			return;
		}

		try
		{
			// Included modules are left out of ModuleIds, negative user counts are sent as 0, and
			// null notes are sent as an empty string.
			var order = new CareOrder
			{
				LicenseId = SelectedOrderLicense?.Id,
				ModuleIds = OrderModules?.Where(m => m.IsSelected && !m.IsIncluded).Select(m => m.Id).ToArray(),
				AdditionalUsers = AdditionalUsers > 0 ? AdditionalUsers : 0,
				Notes = Notes ?? string.Empty,
				PromoCode = PromoCode
			};

			CarePostOrder result = Singletons.Session.CareClient.PostOrder(order);
			if ((int)result.Status == 200)
			{
				Dialog.Information("Bestellung erfolgreich", $"Ihre Bestellung wurde erfolgreich übermittelt.\n\nSie erhalten in Kürze eine Bestätigung via E-Mail.\n\nBestellnummer: {result.OrderNumber}");
				// HasOrdered is set before View.Close(), so it is already true when the view
				// closes.
				HasOrdered = true;
				View.Close();
			}
			else
			{
				Dialog.Error($"Bei der Bestellung ist ein Fehler aufgetreten: {result.Message}");
			}
		}
		catch (Exception ex)
		{
			Log.Write(LogEntrySeverity.Error, LogEntrySource.System, LogEntryType.Exception, "Exception while placing order.");
			Log.Exception(LogEntrySeverity.Error, LogEntrySource.System, ex);
			Dialog.Error("Bei der Bestellung ist ein Fehler aufgetreten.");
		}
	}

	private bool ValidateOrderSelection(out string message)
	{
		// Promo codes longer than 20 characters are rejected before any other check.
		if (!string.IsNullOrEmpty(PromoCode) && PromoCode.Length > 20)
		{
			message = "Der Promo-Code darf maximal 20 Zeichen lang sein.";
			return false;
		}

		var licenseSelected = ShowLicenseSelection && SelectedOrderLicense != null;
		// Unlike CanOrder, included modules do not count as a module selection here.
		var modulesSelected = ShowModuleSelection && OrderModules != null && OrderModules.Any(m => m.IsSelected && !m.IsIncluded);
		var userSelected = ShowUserSelection && AdditionalUsers > 0;

		// At least one visible section needs a real choice; for example, with order type "users"
		// and AdditionalUsers at 0, validation fails.
		if (!licenseSelected && !modulesSelected && !userSelected)
		{
			message = "Bitte wählen Sie mindestens eine Lizenz, ein Modul oder geben Sie zusätzliche Benutzer an.";
			return false;
		}

		message = null;
		return true;
	}
}
