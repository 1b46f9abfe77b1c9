using System.Linq;
using GalsavanData.UserManagement.Entities;
using ValbeRia.Entities;

namespace GalsavanData.Vidal.Entities
{
    /// <summary>
    /// An account at the account server. The server fills Salutation and Title from the given ids.
    /// </summary>
    public class VidalUser : Entity
    {
        private string _Guid;
        private string _Email;
        private int? _SalutationId;
        private string _Salutation;
        private int? _TitleId;
        private string _Title;
        private string _FirstName;
        private string _LastName;
        private string _Phone;
        private string _Street;
        private string _ZipCode;
        private string _City;
        private string[] _Lanrs;
        private int? _ProfessionId;
        private int? _DisciplineId;
        private bool _IsActive;
        private bool _IsRegistrationComplete;

        public string Guid { get => _Guid; set => Set(ref _Guid, value); }
        public string Email { get => _Email; set => Set(ref _Email, value); }
        public int? SalutationId { get => _SalutationId; set => Set(ref _SalutationId, value); }
        public string Salutation { get => _Salutation; set => Set(ref _Salutation, value); }
        public int? TitleId { get => _TitleId; set => Set(ref _TitleId, value); }
        public string Title { get => _Title; set => Set(ref _Title, value); }
        public string FirstName { get => _FirstName; set => Set(ref _FirstName, value); }
        public string LastName { get => _LastName; set => Set(ref _LastName, value); }
        public string Phone { get => _Phone; set => Set(ref _Phone, value); }
        public string Street { get => _Street; set => Set(ref _Street, value); }
        public string ZipCode { get => _ZipCode; set => Set(ref _ZipCode, value); }
        public string City { get => _City; set => Set(ref _City, value); }
        public string[] Lanrs { get => _Lanrs; set => Set(ref _Lanrs, value); }
        public int? ProfessionId { get => _ProfessionId; set => Set(ref _ProfessionId, value); }
        public int? DisciplineId { get => _DisciplineId; set => Set(ref _DisciplineId, value); }

        /// <summary>False when the account was deactivated at the server.</summary>
        public bool IsActive { get => _IsActive; set => Set(ref _IsActive, value); }

        /// <summary>False until the user confirmed the registration through the link in the e-mail.</summary>
        public bool IsRegistrationComplete { get => _IsRegistrationComplete; set => Set(ref _IsRegistrationComplete, value); }

        /// <summary>The first LANR.</summary>
        public string Lanr => Lanrs?.FirstOrDefault();

        /// <summary>The account data of a local user; id is the account's Id at the server (0 for a new account).</summary>
        public static VidalUser FromUser(GalsavanUser user, int? id)
        {
            // SalutationId, TitleId, IsActive and IsRegistrationComplete are left at their
            // defaults. A null id gives Id 0.
            return new VidalUser
            {
                Id = id.GetValueOrDefault(),
                Guid = user.VidalGuid,
                Email = user.Email,
                Salutation = user.Salutation,
                Title = user.Title,
                FirstName = user.FirstName,
                LastName = user.LastName,
                Phone = user.Phone,
                Street = user.Street,
                ZipCode = user.ZipCode,
                City = user.City,
                Lanrs = new[] { user.Lanr1, user.Lanr2, user.Lanr3, user.Lanr4, user.Lanr5 }.Where(lanr => !string.IsNullOrWhiteSpace(lanr)).ToArray(),
                ProfessionId = user.ProfessionId,
                DisciplineId = user.DisciplineId,
            };
        }

        /// <summary>Copies the account data into the local user.</summary>
        public void CopyTo(GalsavanUser user)
        {
            // Slots beyond the array are null, so CopyTo clears local LANRs the account lacks:
            // ["A"] leaves Lanr2 to Lanr5 null.
            string LanrAt(int index) => Lanrs != null && Lanrs.Length > index ? Lanrs[index] : null;

            // The account's server Id becomes the local VidalUserId.
            user.VidalUserId = Id;
            user.VidalGuid = Guid;
            user.Email = Email;
            user.Salutation = Salutation;
            user.Title = Title;
            user.FirstName = FirstName;
            user.LastName = LastName;
            user.Phone = Phone;
            user.Street = Street;
            user.ZipCode = ZipCode;
            user.City = City;
            user.Lanr1 = LanrAt(0);
            user.Lanr2 = LanrAt(1);
            user.Lanr3 = LanrAt(2);
            user.Lanr4 = LanrAt(3);
            user.Lanr5 = LanrAt(4);
            user.ProfessionId = ProfessionId;
            user.DisciplineId = DisciplineId;
        }
    }
}
