/*
 * View model for the content order screen. LoadData fetches order licenses and modules from the
 * care client and wraps them in observable entity collections. Picking a license through
 * LicenseSelectedCommand leaves only that license flagged as selected, and the
 * SelectedOrderLicense setter then recomputes which modules it includes. Modules whose names
 * appear in the license's included modules are marked included and selected, while
 * ModuleSelectedCommand toggles the selection of enabled modules. Both collections must be loaded
 * before a license is chosen, because selection iterates them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using GalsavanData.Care.Entities;
using GalsavanData.Care.Results;
using ZalvoVel.UI;
using Galsavan.Models.Care;
using ObnoNix.Models;

namespace Galsavan.Care
{
    #region ContentOrderViewModel
    public sealed class ContentOrderViewModel : ViewModelBase
    {
        #region View

        public ContentOrder View
        {
            get;
            private set;
        }

#endregion

        #region LicenseSelectedCommand

        /// <summary>
        /// The command's parameter is the clicked license entity, and execution goes to
        /// LicenseSelectedCommand_Execute.
        /// </summary>
        public Command<CareOrderLicenseEntity> LicenseSelectedCommand
        {
            get
            {
                return RegisterCommand(
                        () => LicenseSelectedCommand,
                        () => new Command<CareOrderLicenseEntity>(LicenseSelectedCommand_Execute)
                    );
            }
        }

        #endregion

        #region ModuleSelectedCommand

        public Command<CareOrderModuleEntity> ModuleSelectedCommand
        {
            get
            {
                return RegisterCommand(
                        () => ModuleSelectedCommand,
                        () => new Command<CareOrderModuleEntity>(ModuleSelectedCommand_Execute)
                    );
            }
        }


        #endregion

        #region IsLicenseSelectionEnabled

        /// <summary>
        /// Starts as true, and no code in this class changes it.
        /// </summary>
        private bool _IsLicenseSelectionEnabled = true;
        public bool IsLicenseSelectionEnabled
        {
            get { return _IsLicenseSelectionEnabled; }
            set { Set(ref _IsLicenseSelectionEnabled, value); }
        }

        #endregion

        #region SelectedOrderLicense

        private CareOrderLicenseEntity _SelectedOrderLicense;
        public CareOrderLicenseEntity SelectedOrderLicense
        {
            get { return _SelectedOrderLicense; }
            set
            {
                Set(ref _SelectedOrderLicense, value);
                // The setter marks the new license as selected even when the value comes straight
                // from a binding rather than the command.
                if (SelectedOrderLicense != null)
                {
                    SelectedOrderLicense.IsSelected = true;
                }
                // Runs on every assignment, including null. A null license clears the included and
                // selected flags of all modules.
                UpdateModuls();
            }
        }

        #endregion

        #region OrderLicenses

        private ObservableCollection<CareOrderLicenseEntity> _OrderLicenses;
        public ObservableCollection<CareOrderLicenseEntity> OrderLicenses
        {
            get { return _OrderLicenses; }
            set { Set(ref _OrderLicenses, value); }
        }

        #endregion

        #region OrderModules

        private ObservableCollection<CareOrderModuleEntity> _OrderModules;
        public ObservableCollection<CareOrderModuleEntity> OrderModules
        {
            get { return _OrderModules; }
            set { Set(ref _OrderModules, value); }
        }

        #endregion

        #region AdditionalUsers

        private int _AdditionalUsers;
        public int AdditionalUsers
        {
            get { return _AdditionalUsers; }
            set { Set(ref _AdditionalUsers, value); }
        }

        #endregion

        #region Notes

        private string _Notes;
        public string Notes
        {
            get { return _Notes; }
            set { Set(ref _Notes, value); }
        }

        #endregion

        #region PromoCode

        private string _PromoCode;
        public string PromoCode
        {
            get { return _PromoCode; }
            set { Set(ref _PromoCode, value); }
        }

        #endregion

        #region Ctor

        public ContentOrderViewModel(ContentOrder view)
        {
            this.View = view;
        }

        #endregion

        #region LoadData

        public void LoadData()
        {
            // Both requests run one after the other before either status is checked.
            var licensesResult = Singletons.Session.CareClient.GetOrderLicenses();
            var modulesResult = Singletons.Session.CareClient.GetOrderModules();

            // A status other than 200 leaves the collection unchanged, which on the first load
            // means it stays null.
            if ((int)licensesResult.Status == 200)
            {
                // Each call builds a new collection, so bindings see a new instance through Set
                // rather than item changes.
                OrderLicenses = new ObservableCollection<CareOrderLicenseEntity>(licensesResult.Licenses.Select(l =>
                {
                    return CareOrderLicenseEntity.FromCareOrderLicense(l);
                }));
            }

            if ((int)modulesResult.Status == 200)
            {
                OrderModules = new ObservableCollection<CareOrderModuleEntity>(modulesResult.Modules.Select(m =>
                {
                    return CareOrderModuleEntity.FromCareOrderModule(m);
                }));
            }
        }

        #endregion

        #region Command methods

        /// <summary>
        /// Clearing every license first keeps at most one flagged. The entity passed in must not be
        /// null, because its IsSelected is set directly.
        /// </summary>
        private void LicenseSelectedCommand_Execute(CareOrderLicenseEntity selectedOrderLicenseEntity)
        {
            foreach(var orderLicense in OrderLicenses)
            {
                orderLicense.IsSelected = false;
            }
            selectedOrderLicenseEntity.IsSelected = true;
            SelectedOrderLicense = selectedOrderLicenseEntity;
        }

        private void ModuleSelectedCommand_Execute(CareOrderModuleEntity selectedModuleEntity)
        {
            // Null or disabled modules are ignored. A manual toggle lasts only until the next
            // license change, because UpdateModuls resets every module.
            if(selectedModuleEntity != null && selectedModuleEntity.IsEnabled)
            {
                selectedModuleEntity.IsSelected = !selectedModuleEntity.IsSelected;
            }
        }

        private void UpdateModuls()
        {
            // Resets every module before the included set is applied, so modules from a previous
            // license do not stay flagged.
            OrderModules.ToList().ForEach(m => { m.IsIncluded = false; m.IsSelected = false; });

            if (SelectedOrderLicense?.IncludedModules != null)
            {
                // Matches by Name, not by object identity. For example, if the license includes A
                // and B and the list holds A, B and C, then A and B become included and selected
                // and C stays cleared.
                var includedNames = SelectedOrderLicense.IncludedModules.Select(m => m.Name).ToHashSet();

                OrderModules
                .Where(m => includedNames.Contains(m.Name))
                .ToList()
                .ForEach(m => { m.IsIncluded = true; m.IsSelected = true; });
            }
        }

        #endregion

        #region SearchTags

        /// <summary>
        /// The search hooks do nothing here: there are no tags, removal has no effect, and setting
        /// search text returns false.
        /// </summary>
        public IEnumerable<SearchTag> GetSearchTags()
        {
            yield break;
        }

        public void RemoveSearchTag(SearchTag tag)
        {
        }

        public bool SetSearchText(string searchText)
        {
            return false;
        }

        #endregion
    }
    #endregion
}
