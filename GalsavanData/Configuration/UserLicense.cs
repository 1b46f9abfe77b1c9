using System;
using ValbeRia.Entities;

namespace GalsavanData.Configuration
{
    /// <summary>
    /// The licence a doctor ordered (modules with their expiry dates, practice and billing data), kept in the user's UiConfig.
    /// A module counts only while it is booked and its expiry date has not passed.
    /// </summary>
    public sealed class UserLicense : Entity
    {
        private string _FirstName;
        private string _LastName;
        private string _PracticeName;
        private string _GroupPracticeName;
        private string _Street;
        private string _ZipCode;
        private string _City;
        private string _Phone;
        private string _Email;
        private string _BillingEmail;
        private bool _ModuleBase;
        private DateTime? _ModuleBaseExpiry;
        private bool _ModuleAdditionalDoctor;
        private DateTime? _ModuleAdditionalDoctorExpiry;
        private bool _ModuleDentist;
        private DateTime? _ModuleDentistExpiry;
        private bool _ModuleDentistGroup;
        private DateTime? _ModuleDentistGroupExpiry;
        private bool _ModulePsychotherapist;
        private DateTime? _ModulePsychotherapistExpiry;
        private bool _ModulePsychotherapistGroup;
        private DateTime? _ModulePsychotherapistGroupExpiry;
        private bool _ModuleHzv;
        private DateTime? _ModuleHzvExpiry;
        private bool _ModuleAdFree;
        private DateTime? _ModuleAdFreeExpiry;
        private bool _SpecialPromotionEPrescription;
        private DateTime? _CancellationDate;
        private string _SelectedPrimarySystemProduct;

        public UserLicense()
        {
        }

        /// <summary>
        /// Copies by serializing the source to JSON and reading it back into this instance, so only
        /// members Newtonsoft serializes are copied. The computed JsonIgnore flags take no part. A
        /// null source leaves every field at its default.
        /// </summary>
        public UserLicense(UserLicense source)
        {
            if (source != null)
            {
                // PopulateObject writes through the public setters, so each value passes through
                // Set just as a normal assignment would.
                Newtonsoft.Json.JsonConvert.PopulateObject(Newtonsoft.Json.JsonConvert.SerializeObject(source), this);
            }
        }

        public string FirstName { get => _FirstName; set => Set(ref _FirstName, value); }
        public string LastName { get => _LastName; set => Set(ref _LastName, value); }
        public string PracticeName { get => _PracticeName; set => Set(ref _PracticeName, value); }
        public string GroupPracticeName { get => _GroupPracticeName; set => Set(ref _GroupPracticeName, value); }
        public string Street { get => _Street; set => Set(ref _Street, value); }
        public string ZipCode { get => _ZipCode; set => Set(ref _ZipCode, value); }
        public string City { get => _City; set => Set(ref _City, value); }
        public string Phone { get => _Phone; set => Set(ref _Phone, value); }
        public string Email { get => _Email; set => Set(ref _Email, value); }
        public string BillingEmail { get => _BillingEmail; set => Set(ref _BillingEmail, value); }
        public bool ModuleBase { get => _ModuleBase; set => Set(ref _ModuleBase, value); }
        public DateTime? ModuleBaseExpiry { get => _ModuleBaseExpiry; set => Set(ref _ModuleBaseExpiry, value); }
        public bool ModuleAdditionalDoctor { get => _ModuleAdditionalDoctor; set => Set(ref _ModuleAdditionalDoctor, value); }
        public DateTime? ModuleAdditionalDoctorExpiry { get => _ModuleAdditionalDoctorExpiry; set => Set(ref _ModuleAdditionalDoctorExpiry, value); }
        public bool ModuleDentist { get => _ModuleDentist; set => Set(ref _ModuleDentist, value); }
        public DateTime? ModuleDentistExpiry { get => _ModuleDentistExpiry; set => Set(ref _ModuleDentistExpiry, value); }
        public bool ModuleDentistGroup { get => _ModuleDentistGroup; set => Set(ref _ModuleDentistGroup, value); }
        public DateTime? ModuleDentistGroupExpiry { get => _ModuleDentistGroupExpiry; set => Set(ref _ModuleDentistGroupExpiry, value); }
        public bool ModulePsychotherapist { get => _ModulePsychotherapist; set => Set(ref _ModulePsychotherapist, value); }
        public DateTime? ModulePsychotherapistExpiry { get => _ModulePsychotherapistExpiry; set => Set(ref _ModulePsychotherapistExpiry, value); }
        public bool ModulePsychotherapistGroup { get => _ModulePsychotherapistGroup; set => Set(ref _ModulePsychotherapistGroup, value); }
        public DateTime? ModulePsychotherapistGroupExpiry { get => _ModulePsychotherapistGroupExpiry; set => Set(ref _ModulePsychotherapistGroupExpiry, value); }
        public bool ModuleHzv { get => _ModuleHzv; set => Set(ref _ModuleHzv, value); }
        public DateTime? ModuleHzvExpiry { get => _ModuleHzvExpiry; set => Set(ref _ModuleHzvExpiry, value); }
        public bool ModuleAdFree { get => _ModuleAdFree; set => Set(ref _ModuleAdFree, value); }
        public DateTime? ModuleAdFreeExpiry { get => _ModuleAdFreeExpiry; set => Set(ref _ModuleAdFreeExpiry, value); }
        public bool SpecialPromotionEPrescription { get => _SpecialPromotionEPrescription; set => Set(ref _SpecialPromotionEPrescription, value); }
        public DateTime? CancellationDate { get => _CancellationDate; set => Set(ref _CancellationDate, value); }

        /// <summary>The practice management system the doctor named when ordering.</summary>
        public string SelectedPrimarySystemProduct { get => _SelectedPrimarySystemProduct; set => Set(ref _SelectedPrimarySystemProduct, value); }

        /// <summary>
        /// The Is...Active flags are derived from the booked flag and expiry date of their module.
        /// They are ignored by JSON so they are neither stored nor read back.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsModuleBaseActive => IsBooked(ModuleBase, ModuleBaseExpiry);

        /// <summary>
        /// Either the single or the group dentist module is enough to count as active.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsModuleDentistActive => IsBooked(ModuleDentist, ModuleDentistExpiry) || IsBooked(ModuleDentistGroup, ModuleDentistGroupExpiry);

        [Newtonsoft.Json.JsonIgnore]
        public bool IsModulePsychotherapistActive => IsBooked(ModulePsychotherapist, ModulePsychotherapistExpiry) || IsBooked(ModulePsychotherapistGroup, ModulePsychotherapistGroupExpiry);

        /// <summary>
        /// Hzv and AdFree are checked on their own and never count towards IsActive.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsModuleHzvActive => IsBooked(ModuleHzv, ModuleHzvExpiry);

        [Newtonsoft.Json.JsonIgnore]
        public bool IsModuleAdFreeActive => IsBooked(ModuleAdFree, ModuleAdFreeExpiry);

        /// <summary>A licence is active while one of the base modules (doctor, dentist, psychotherapist) is booked and not expired.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsActive => IsModuleBaseActive || IsModuleDentistActive || IsModulePsychotherapistActive;

        /// <summary>
        /// IsDentist and IsDoctor look only at the booked flags and ignore expiry, so an expired
        /// booking still counts here but not in IsActive.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsDentist => ModuleDentist || ModuleDentistGroup;

        [Newtonsoft.Json.JsonIgnore]
        public bool IsDoctor => ModuleBase;

        /// <summary>
        /// Any cancellation date counts, even one already in the past.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsCancellationInProgress => CancellationDate != null;

        /// <summary>
        /// Trims the contact and billing fields in place. Null stays null, and a whitespace-only
        /// value becomes an empty string, not null.
        /// </summary>
        public void Wellform()
        {
            FirstName = FirstName?.Trim();
            LastName = LastName?.Trim();
            PracticeName = PracticeName?.Trim();
            GroupPracticeName = GroupPracticeName?.Trim();
            Street = Street?.Trim();
            ZipCode = ZipCode?.Trim();
            City = City?.Trim();
            Phone = Phone?.Trim();
            Email = Email?.Trim();
            BillingEmail = BillingEmail?.Trim();
        }

        /// <summary>
        /// A module without an expiry date never counts, even when booked. Only the date part is
        /// compared against the local DateTime.Today, so an expiry of today still counts for the
        /// whole day.
        /// </summary>
        private static bool IsBooked(bool module, DateTime? expiry)
        {
            return module && expiry != null && expiry.Value.Date >= DateTime.Today;
        }
    }
}
