using System.Linq;
using Galsavan.ViewModels.Popups;
using GalsavanData.Configuration;
using GalsavanData.UserManagement.Entities;
using GalsavanData.Vidal.Entities;

namespace Galsavan
{
    /// <summary>
    /// View model of the licence order form: the licence with its billing data and modules, the
    /// practice type, primary system, terms and promo code (these as in the registration), and, in a
    /// group practice, the itemized modules of the practice before and after this order.
    /// </summary>
    public sealed class PopupActivationViewModel : PopupRegisterDalverexAndActivationViewModel
    {
        private bool _IsGroupPractice;
        private string _GroupPracticePreviousCostsItemization;
        private string _GroupPracticeNewCostsItemization;
        private string _GroupPracticeTotalCostsItemization;
        private GalsavanUserCollection _Users;

        public new PopupActivation View { get; private set; }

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

            CalculateGroupPracticeNewCosts();
        }

        protected override void OnTypeChanged()
        {
            View.valLicense.RaiseValidate();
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
    }
}
