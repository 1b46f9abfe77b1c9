using System;
using System.Linq;
using GalsavanData.Configuration;
using GalsavanData.OrderServer;
using GalsavanData.UserManagement.Entities;
using GalsavanData.Vidal.Entities;
using ObnoNix.Models;
using ZalvoVel.Extensions;

namespace Galsavan
{
    /// <summary>
    /// View model of the licence order form: the licence with its billing data and modules, the
    /// practice type, primary system, terms and promo code, and, in a group practice, the itemized
    /// modules of the practice before and after this order.
    /// </summary>
    public sealed class PopupActivationViewModel : ViewModelBase
    {
        private UserLicense _License;
        private string _SelectedPrimarySystemProduct;
        private bool _TosAccepted;
        private string _PromoCode;
        private bool _IsDoctor;
        private bool _IsDentist;
        private bool _IsPsychotherapist;
        private bool _IsGroupPractice;
        private string _GroupPracticePreviousCostsItemization;
        private string _GroupPracticeNewCostsItemization;
        private string _GroupPracticeTotalCostsItemization;
        private GalsavanUserCollection _Users;
        private PromoCodeThin[] _ValidPromoCodes;

        public PopupActivation View { get; private set; }

        public UserLicense License
        {
            get { return _License; }
            set { Set(ref _License, value); }
        }

        public string SelectedPrimarySystemProduct
        {
            get { return _SelectedPrimarySystemProduct; }
            set { Set(ref _SelectedPrimarySystemProduct, value); }
        }

        public string[] PrimarySystemProducts => DataLookup.PrimarySystemProducts
            .OrderBy(product => product, StringComparer.OrdinalIgnoreCase)
            .Concat(new[] { "- anderes Primärsystem -" })
            .ToArray();

        public bool TosAccepted
        {
            get { return _TosAccepted; }
            set { Set(ref _TosAccepted, value); }
        }

        public string PromoCode
        {
            get { return _PromoCode; }
            set { Set(ref _PromoCode, value); }
        }

        /// <summary>
        /// Choosing a practice type clears the modules of the other types; dentists and
        /// psychotherapists always get the ad-free module.
        /// </summary>
        public bool IsDoctor
        {
            get { return _IsDoctor; }
            set
            {
                Set(ref _IsDoctor, value);
                if (value)
                {
                    IsDentist = false;
                    IsPsychotherapist = false;
                    License.ModuleDentist = false;
                    License.ModuleDentistGroup = false;
                    License.ModulePsychotherapist = false;
                    License.ModulePsychotherapistGroup = false;
                    License.ModuleAdFree = false;
                }
                CalculateGroupPracticeNewCosts();
            }
        }

        public bool IsDentist
        {
            get { return _IsDentist; }
            set
            {
                Set(ref _IsDentist, value);
                if (value)
                {
                    IsDoctor = false;
                    IsPsychotherapist = false;
                    License.ModuleBase = false;
                    License.ModuleAdditionalDoctor = false;
                    License.ModulePsychotherapist = false;
                    License.ModulePsychotherapistGroup = false;
                    License.ModuleHzv = false;
                    License.ModuleAdFree = true;
                }
                CalculateGroupPracticeNewCosts();
            }
        }

        public bool IsPsychotherapist
        {
            get { return _IsPsychotherapist; }
            set
            {
                Set(ref _IsPsychotherapist, value);
                if (value)
                {
                    IsDoctor = false;
                    IsDentist = false;
                    License.ModuleBase = false;
                    License.ModuleAdditionalDoctor = false;
                    License.ModuleDentist = false;
                    License.ModuleDentistGroup = false;
                    License.ModuleHzv = false;
                    License.ModuleAdFree = true;
                }
                CalculateGroupPracticeNewCosts();
            }
        }

        /// <summary>
        /// True when another doctor of this installation already holds an active licence; the
        /// order then joins that practice.
        /// </summary>
        public bool IsGroupPractice
        {
            get { return _IsGroupPractice; }
            set { Set(ref _IsGroupPractice, value); }
        }

        public string GroupPracticePreviousCostsItemization
        {
            get { return _GroupPracticePreviousCostsItemization; }
            set { Set(ref _GroupPracticePreviousCostsItemization, value); }
        }

        public string GroupPracticeNewCostsItemization
        {
            get { return _GroupPracticeNewCostsItemization; }
            set { Set(ref _GroupPracticeNewCostsItemization, value); }
        }

        public string GroupPracticeTotalCostsItemization
        {
            get { return _GroupPracticeTotalCostsItemization; }
            set { Set(ref _GroupPracticeTotalCostsItemization, value); }
        }

        public PopupActivationViewModel(PopupActivation view)
        {
            View = view;

            GalsavanUser user = Singletons.Session.Current.User;
            _Users = Singletons.Session.UserManagementClient.GetUsers();

            // The stored licence keeps the billing data of an earlier order; what it lacks comes
            // from the user's own data.
            License = new UserLicense(Config.ViewState.CurrentUiConfig?.License);
            License.FirstName = License.FirstName ?? user.FirstName;
            License.LastName = License.LastName ?? user.LastName;
            License.Email = License.Email ?? user.Email;
            License.Street = License.Street ?? user.Street;
            License.ZipCode = License.ZipCode ?? user.ZipCode;
            License.City = License.City ?? user.City;
            License.Phone = License.Phone ?? user.Phone;
            SelectedPrimarySystemProduct = License.SelectedPrimarySystemProduct;

            IsGroupPractice = _Users?.Any(u => u.Id != user.Id && u.UiConfig?.License?.IsActive == true) ?? false;

            // Only codes valid today count, both bounds included.
            _ValidPromoCodes = OrderServerClient.GetPromoCodes()
                .Where(promoCode => DateTime.Today >= promoCode.ValidFrom.Date && DateTime.Today <= promoCode.ValidTo.Date)
                .Select(promoCode => new PromoCodeThin(promoCode))
                .ToArray();

            CalculateGroupPracticeNewCosts();
        }

        /// <summary>
        /// The doctor who first licensed the practice; their billing data is the practice's.
        /// </summary>
        public GalsavanUser GetUserForBillingAddress()
        {
            return _Users?.FirstOrDefault(u => u.Id != Singletons.Session.Current.User.Id
                && (u.UiConfig?.License?.IsModuleBaseActive == true || u.UiConfig?.License?.IsModuleDentistActive == true));
        }

        /// <summary>
        /// Itemizes the modules the practice has booked, the modules of this order, and both
        /// together, for the group practice order mail.
        /// </summary>
        public void CalculateGroupPracticeNewCosts()
        {
            if (!IsGroupPractice || License == null)
                return;

            string[] previous = _Users
                .Where(u => u.UiConfig?.License?.IsActive == true)
                .SelectMany(u => VidalLicenseNames.GetLicenseName(u.UiConfig.License, true, false))
                .ToArray();
            string[] ordered = VidalLicenseNames.GetLicenseName(License, true, true);

            GroupPracticePreviousCostsItemization = string.Join(", ", previous);
            GroupPracticeNewCostsItemization = string.Join(", ", ordered);
            GroupPracticeTotalCostsItemization = string.Join(", ", previous.Concat(ordered));
        }

        /// <summary>
        /// Matching ignores case; the code comes back in its stored spelling.
        /// </summary>
        public bool IsPromoCodeValid(string promoCode, out string caseSensitivePromoCode)
        {
            caseSensitivePromoCode = _ValidPromoCodes
                .FirstOrDefault(valid => valid.Code.Equals(promoCode, StringComparison.OrdinalIgnoreCase))?.Code;
            return caseSensitivePromoCode != null;
        }

        public bool IsPromoCodeInstantAccess(string promoCode)
        {
            if (promoCode.IsNullOrEmpty())
                return false;

            return _ValidPromoCodes.FirstOrDefault(valid => valid.Code.Equals(promoCode))?.InstantAccess ?? false;
        }
    }
}
