/*
 * Edit window for a business unit, built through three static factories. Edit loads an existing
 * unit, Create makes a new one placed in the tree, and Clone loads a unit and resets its Id so it
 * saves as new. The Validate handler checks one field per key. OnValidate normalises the unit, and
 * OnSave sends it with the checked user ids to the session's user-management client, then
 * refreshes the session and closes. OnGetState yields the edited values and each user's id and
 * checked flag.
 */
using System.Collections;
using System.Linq;
using System.Windows;
using GalsavanData.UserManagement.Entities;
using ValbeRia.Entities;

namespace Galsavan
{
    /// <summary>
    /// Interaktionslogik für PopupBusinessUnit.xaml
    /// </summary>
    public partial class PopupBusinessUnit : EditPopupBase
    {
        public PopupBusinessUnitViewModel ViewModel { get; private set; }

        private PopupBusinessUnit()
        {
            // ViewModel is assigned before InitializeComponent, so it already exists while the
            // XAML components are built.
            ViewModel = new PopupBusinessUnitViewModel(this);
            InitializeComponent();
        }

        public static PopupBusinessUnit Edit(int businessUnitId)
        {
            // The nested initializer sets BusinessUnit on the view model the constructor created;
            // it does not replace the view model.
            return new PopupBusinessUnit { ViewModel = { BusinessUnit = Singletons.Session.UserManagementClient.GetBusinessUnit(businessUnitId) } };
        }

        public static PopupBusinessUnit Create(int? parentBusinessUnitId)
        {
            var result = new PopupBusinessUnit { IsCreate = true };
            result.ViewModel.BusinessUnit = new GalsavanBusinessUnit();
            // The house list is the first unit in BusinessUnits without a parent; First throws if
            // there is none.
            var houseList = result.ViewModel.BusinessUnits.First(unit => unit.ParentBusinessUnit == null);
            result.ViewModel.BusinessUnit.HouseListBusinessUnit = houseList;
            // A null parent id puts the new unit directly under the house list; otherwise the id
            // is searched through the whole tree via each unit's child BusinessUnits.
            result.ViewModel.BusinessUnit.ParentBusinessUnit = parentBusinessUnitId == null ? houseList :
                result.ViewModel.BusinessUnits.FindByIdTree(parentBusinessUnitId.Value, b => b.BusinessUnits);
            return result;
        }

        public static PopupBusinessUnit Clone(int businessUnitId)
        {
            var result = new PopupBusinessUnit { IsCreate = true, ViewModel = { BusinessUnit = Singletons.Session.UserManagementClient.GetBusinessUnit(businessUnitId) } };
            // With Id reset to 0 and IsCreate set, OnSave goes through CreateBusinessUnit instead
            // of updating the loaded unit.
            result.ViewModel.BusinessUnit.Id = 0;
            return result;
        }

        private void chkAllUsers_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, and Value throws if it is null at this point.
            var allChecked = chkAllUsers.IsChecked.Value;
            ViewModel.Users.SelectVisible().SetChecked(allChecked);
            // Writes the clicked value back after the visible users have been changed.
            chkAllUsers.IsChecked = allChecked;
        }

        private void chkUser_CheckedChanged(object sender, RoutedEventArgs e)
        {
            UpdateSelectAll();
        }

        private void PopupBusinessUnit_Validate(object sender, ValidationEventArgs e)
        {
            // The keys must match the ones the XAML validates, because any unlisted key throws in
            // the default branch.
            switch (e.Key)
            {
                case "ParentBusinessUnit":
                    if (!DataValidation.ParentInChild(ViewModel.BusinessUnit, businessUnit => businessUnit.ParentBusinessUnit, (a, b) => a.Id == b.Id))
                        e.ErrorMessage = ValidationMessages.Children.BusinessUnits.ParentInChild(ViewModel.BusinessUnit.ParentBusinessUnit?.Name);
                    break;

                case "Name":
                    if (!DataValidation.Mandatory(ViewModel.BusinessUnit.Name))
                        e.ErrorMessage = "Name ist ein Pflichtfeld";
                    break;

                // The "City" key checks ZipCode, not City.
                case "City":
                    if (!DataValidation.ZipCode(ViewModel.BusinessUnit.ZipCode))
                        e.ErrorMessage = "Postleitzahl ist ungültig";
                    break;

                case "Phone":
                    if (!DataValidation.PhoneNumber(ViewModel.BusinessUnit.Phone))
                        e.ErrorMessage = "Telefonnummer ist ungültig";
                    break;

                case "Fax":
                    if (!DataValidation.PhoneNumber(ViewModel.BusinessUnit.Fax))
                        e.ErrorMessage = "Faxnummer ist ungültig";
                    break;

                case "Email":
                    // A malformed address gets only the format message; the umlaut check runs only
                    // once the format passes.
                    if (!DataValidation.EmailAddress(ViewModel.BusinessUnit.Email))
                    {
                        e.ErrorMessage = "E-Mail-Adresse ist ungültig";
                        break;
                    }
                    if (!DataValidation.VidalEmailUmlautRestriction(ViewModel.BusinessUnit.Email))
                    {
                        e.ErrorMessage = "Die Eingabe von Umlauten wird nicht unterstützt. Bitte verwenden Sie eine alternative E-Mail-Adresse.";
                    }
                    break;

                case "Bsnr":
                    if (!DataValidation.Bsnr(ViewModel.BusinessUnit.Bsnr))
                        e.ErrorMessage = "BSNR ist ungültig";
                    break;

                case "Users":
                    // Users that were in PreviousUserIds but are no longer checked. If such a
                    // user's only unit is this one, for example units {this}, the error is set; a
                    // user with units {this, other} passes.
                    var changedUsers = ViewModel.Users.FindByIds(ViewModel.PreviousUserIds.Except(ViewModel.Users.SelectChecked().GetIds().ToArray()));
                    if (changedUsers.Any(user => user.BusinessUnits.Count == 1 && user.BusinessUnits.First().Id == ViewModel.BusinessUnit.Id))
                        e.ErrorMessage = "Einer oder mehrere Benutzer wurden entfernt, die ansonsten keiner Organisation mehr zugeordnet wären";
                    break;

                default:
                    throw new System.ArgumentException($"Validation key '{e.Key}' not found.");
            }
        }

        protected override void OnValidate()
        {
            // An empty name only moves focus here; the "Name" validation key reports the error.
            if (string.IsNullOrEmpty(txtName.Text))
                txtName.Focus();

            // Normalises the business unit before it is saved.
            ViewModel.BusinessUnit.Wellform();
        }

        protected override void OnSave()
        {
            // Only checked users are sent, and the service receives this list for both create and
            // update.
            var selectedUserIds = ViewModel.Users.SelectChecked().GetIds().ToArray();
            if (IsCreate)
                Singletons.Session.UserManagementClient.CreateBusinessUnit(ViewModel.BusinessUnit, selectedUserIds);
            else
                Singletons.Session.UserManagementClient.UpdateBusinessUnit(ViewModel.BusinessUnit, selectedUserIds);

            // Refresh runs before Close and RaiseSaved, so Saved is raised only after the session
            // has reloaded.
            Singletons.Session.Current.Refresh();
            Close();
            RaiseSaved();
        }

        protected override IEnumerable OnGetState()
        {
            yield return ViewModel.BusinessUnit.Name;
            yield return ViewModel.BusinessUnit.Name2;
            yield return ViewModel.BusinessUnit.Street;
            yield return ViewModel.BusinessUnit.ZipCode;
            yield return ViewModel.BusinessUnit.City;
            yield return ViewModel.BusinessUnit.Phone;
            yield return ViewModel.BusinessUnit.Fax;
            yield return ViewModel.BusinessUnit.Email;
            yield return ViewModel.BusinessUnit.Bsnr;
            // Yields null when there is no parent, so a missing parent and a set parent give
            // different state values.
            yield return ViewModel.BusinessUnit.ParentBusinessUnit?.Id;
            yield return ViewModel.BusinessUnit.HouseListBusinessUnit?.Id;
            yield return ViewModel.BusinessUnit.EnableReleaseManagement;
            // Each user adds two values, its id and then its checked flag.
            foreach (var user in ViewModel.Users)
            {
                yield return user.Id;
                yield return user.IsChecked;
            }
        }

        public void UpdateSelectAll()
        {
            // Reflects only the visible users, so hidden checked users do not change the
            // select-all box.
            chkAllUsers.IsChecked = ViewModel.Users.SelectVisible().GetCheckedState();
        }
    }
}
