using System;
using System.Collections.Generic;
using System.Linq;
using GalsavanData.Configuration;
using Newtonsoft.Json;

namespace GalsavanData.UserManagement.Entities
{
    /// <summary>
    /// A user of the program: a doctor with an account on the account server (IsVidal) or a local staff member who
    /// works for assigned doctors. Holds up to five physician numbers (LANR), roles, business units and UI settings.
    /// </summary>
    public sealed class GalsavanUser : GalsavanEntity
    {
        private string _UserName;
        private string _Password;
        private string _Email;
        private string _BillingEmail;
        private string _Bsnr;
        private string _Salutation;
        private string _Title;
        private string _FirstName;
        private string _LastName;
        private string _Street;
        private string _ZipCode;
        private string _City;
        private string _Phone;
        private bool _IsActive = true;
        private bool _IsVidal;
        private string _VidalGuid;
        private int? _VidalUserId;
        private string _VidalPassword;
        private DateTime? _VidalLoginTimeStamp;
        private string _Lanr1;
        private string _Lanr2;
        private string _Lanr3;
        private string _Lanr4;
        private string _Lanr5;
        private string _SelectedLanr;
        private string _SelectedAssignedLanr;
        private GalsavanUser _SelectedAssignedUser;
        private GalsavanBusinessUnit _SelectedBusinessUnit;
        private string _TelematikId;
        private int? _DisciplineId;
        private int? _ProfessionId;
        private string _MedicSessionId;
        private string _CareFacilityId;
        private UiConfig _UiConfig = new UiConfig();
        private GalsavanUserCollection _AssignedUsers = new GalsavanUserCollection();
        private GalsavanBusinessUnitCollection _BusinessUnits = new GalsavanBusinessUnitCollection();
        private GalsavanRoleCollection _Roles = new GalsavanRoleCollection();

        public GalsavanUser()
        {
        }

        /// <summary>Creates the facility account of the care edition (isCareUser) or a plain user.</summary>
        public GalsavanUser(bool isCareUser)
        {
            IsCareUserRecord = isCareUser;
        }

        public string UserName { get => _UserName; set => Set(ref _UserName, value); }

        /// <summary>The local password, encrypted with PasswordEncryption; null while none was set.</summary>
        public string Password { get => _Password; set => Set(ref _Password, value); }

        public string Email { get => _Email; set => Set(ref _Email, value); }

        /// <summary>The address for invoices, given at registration.</summary>
        public string BillingEmail { get => _BillingEmail; set => Set(ref _BillingEmail, value); }

        /// <summary>The practice's BSNR, given at registration.</summary>
        public string Bsnr { get => _Bsnr; set => Set(ref _Bsnr, value); }
        public string Salutation { get => _Salutation; set => Set(ref _Salutation, value); }
        public string Title { get => _Title; set => Set(ref _Title, value); }
        public string FirstName { get => _FirstName; set => Set(ref _FirstName, value); }
        public string LastName { get => _LastName; set => Set(ref _LastName, value); }
        public string Street { get => _Street; set => Set(ref _Street, value); }
        public string ZipCode { get => _ZipCode; set => Set(ref _ZipCode, value); }
        public string City { get => _City; set => Set(ref _City, value); }
        public string Phone { get => _Phone; set => Set(ref _Phone, value); }
        public bool IsActive { get => _IsActive; set => Set(ref _IsActive, value); }

        /// <summary>True for a doctor whose account lives on the account server.</summary>
        public bool IsVidal { get => _IsVidal; set => Set(ref _IsVidal, value); }
        public string VidalGuid { get => _VidalGuid; set => Set(ref _VidalGuid, value); }
        public int? VidalUserId { get => _VidalUserId; set => Set(ref _VidalUserId, value); }

        /// <summary>The account server password, encrypted; used for the offline login.</summary>
        public string VidalPassword { get => _VidalPassword; set => Set(ref _VidalPassword, value); }

        /// <summary>Time of the last login confirmed by the account server.</summary>
        public DateTime? VidalLoginTimeStamp { get => _VidalLoginTimeStamp; set => Set(ref _VidalLoginTimeStamp, value); }

        /// <summary>True for the facility account of the care edition.</summary>
        [JsonIgnore]
        public bool IsCareUserRecord { get; internal set; }

        [JsonIgnore]
        public bool IsDalverex { get => IsVidal; set => IsVidal = value; }
        [JsonIgnore]
        public string DalverexGuid { get => VidalGuid; set => VidalGuid = value; }
        [JsonIgnore]
        public int? DalverexUserId { get => VidalUserId; set => VidalUserId = value; }
        [JsonIgnore]
        public string DalverexPassword { get => VidalPassword; set => VidalPassword = value; }
        [JsonIgnore]
        public DateTime? DalverexLoginTimeStamp { get => VidalLoginTimeStamp; set => VidalLoginTimeStamp = value; }

        public string Lanr1 { get => _Lanr1; set => Set(ref _Lanr1, value); }
        public string Lanr2 { get => _Lanr2; set => Set(ref _Lanr2, value); }
        public string Lanr3 { get => _Lanr3; set => Set(ref _Lanr3, value); }
        public string Lanr4 { get => _Lanr4; set => Set(ref _Lanr4, value); }
        public string Lanr5 { get => _Lanr5; set => Set(ref _Lanr5, value); }

        /// <summary>Number of LANR slots in use (an added empty slot counts).</summary>
        [JsonIgnore]
        public int LanrCount => AllLanrs.TakeWhile(lanr => lanr != null).Count();

        [JsonIgnore]
        public string[] Lanrs => AllLanrs.Take(LanrCount).ToArray();

        public string SelectedLanr { get => _SelectedLanr; set => Set(ref _SelectedLanr, value); }
        public string SelectedAssignedLanr { get => _SelectedAssignedLanr; set => Set(ref _SelectedAssignedLanr, value); }
        public GalsavanUser SelectedAssignedUser { get => _SelectedAssignedUser; set => Set(ref _SelectedAssignedUser, value); }
        public GalsavanBusinessUnit SelectedBusinessUnit { get => _SelectedBusinessUnit; set => Set(ref _SelectedBusinessUnit, value); }

        /// <summary>The LANR that prescriptions carry: the doctor's selected one, or for staff the selected doctor's.</summary>
        [JsonIgnore]
        public string EffectiveLanr => IsVidal
            ? SelectedLanr ?? Lanrs.FirstOrDefault()
            : SelectedAssignedLanr ?? SelectedAssignedUser?.Lanrs.FirstOrDefault();

        public string MedicSessionId { get => _MedicSessionId; set => Set(ref _MedicSessionId, value); }

        [JsonIgnore]
        public string EffectiveMedicSessionId => IsVidal ? MedicSessionId : SelectedAssignedUser?.MedicSessionId ?? MedicSessionId;

        /// <summary>The business unit whose house list applies to the selected business unit.</summary>
        [JsonIgnore]
        public int? HouseListBusinessUnitId => SelectedBusinessUnit == null ? null : SelectedBusinessUnit.HouseListBusinessUnitId ?? SelectedBusinessUnit.Id;

        public string TelematikId { get => _TelematikId; set => Set(ref _TelematikId, value); }
        public int? DisciplineId { get => _DisciplineId; set => Set(ref _DisciplineId, value); }
        public int? ProfessionId { get => _ProfessionId; set => Set(ref _ProfessionId, value); }
        public string CareFacilityId { get => _CareFacilityId; set => Set(ref _CareFacilityId, value); }
        public UiConfig UiConfig { get => _UiConfig; set => Set(ref _UiConfig, value); }

        /// <summary>For staff: the doctors they work for.</summary>
        public GalsavanUserCollection AssignedUsers { get => _AssignedUsers; set => Set(ref _AssignedUsers, value); }
        public GalsavanBusinessUnitCollection BusinessUnits { get => _BusinessUnits; set => Set(ref _BusinessUnits, value); }
        public GalsavanRoleCollection Roles { get => _Roles; set => Set(ref _Roles, value); }

        [JsonIgnore]
        public string DisplayName => string.Join(" ", new[] { FirstName, LastName }.Where(part => !string.IsNullOrWhiteSpace(part))) is { Length: > 0 } name ? name : UserName;

        /// <summary>The last name as it is searched for within a full family name that may carry prefix words or suffixes; never null.</summary>
        [JsonIgnore]
        public string ExtendedLastName => LastName?.Trim() ?? string.Empty;

        [JsonIgnore]
        public string DisplayNameWithTitle => string.IsNullOrWhiteSpace(Title) ? DisplayName : Title + " " + DisplayName;

        private string[] AllLanrs => new[] { Lanr1, Lanr2, Lanr3, Lanr4, Lanr5 };

        /// <summary>Sets the LANR of slot 1 to 5.</summary>
        public void SetLanr(int index, string value)
        {
            switch (index)
            {
                case 1: Lanr1 = value; break;
                case 2: Lanr2 = value; break;
                case 3: Lanr3 = value; break;
                case 4: Lanr4 = value; break;
                case 5: Lanr5 = value; break;
                default: throw new ArgumentOutOfRangeException(nameof(index));
            }
            RaisePropertyChanged(nameof(LanrCount), nameof(Lanrs));
        }

        /// <summary>Removes the LANR of slot 1 to 5; the following ones move up.</summary>
        public void RemoveLanr(int index)
        {
            var lanrs = AllLanrs.ToList();
            lanrs.RemoveAt(index - 1);
            lanrs.Add(null);
            for (var i = 0; i < 5; i++)
            {
                SetLanr(i + 1, lanrs[i]);
            }
        }

        public void Wellform()
        {
            UserName = UserName?.Trim();
            Email = Email?.Trim();
            BillingEmail = BillingEmail?.Trim();
            Bsnr = Bsnr?.Trim();
            FirstName = FirstName?.Trim();
            LastName = LastName?.Trim();
            Street = Street?.Trim();
            ZipCode = ZipCode?.Trim();
            City = City?.Trim();
            Phone = Phone?.Trim();
            TelematikId = TelematikId?.Trim();
            for (var i = 1; i <= 5; i++)
            {
                SetLanr(i, AllLanrs[i - 1]?.Trim());
            }
        }

        public override string ToString() => DisplayName;
    }

    public sealed class GalsavanUserCollection : GalsavanEntityCollection<GalsavanUser, GalsavanUserCollection>
    {
        public GalsavanUserCollection()
        {
        }

        public GalsavanUserCollection(IEnumerable<GalsavanUser> items) : base(items)
        {
        }
    }
}
