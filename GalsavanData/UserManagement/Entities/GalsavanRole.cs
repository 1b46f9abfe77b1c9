using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace GalsavanData.UserManagement.Entities
{
    /// <summary>A group of users with the privileges it grants. New users get the default roles.</summary>
    public sealed class GalsavanRole : GalsavanEntity
    {
        private string _Name;
        private bool _IsDefault;
        private int _UserCount;
        private GalsavanPrivilegeCollection _Privileges = new GalsavanPrivilegeCollection();

        public string Name { get => _Name; set => Set(ref _Name, value); }
        public bool IsDefault { get => _IsDefault; set => Set(ref _IsDefault, value); }
        public GalsavanPrivilegeCollection Privileges { get => _Privileges; set => Set(ref _Privileges, value); }

        /// <summary>Number of users in this role, as read from the database.</summary>
        public int UserCount { get => _UserCount; set => Set(ref _UserCount, value); }

        [JsonIgnore]
        public IEnumerable<string> PrivilegeNames => Privileges.Select(privilege => privilege.Name);

        public void Wellform()
        {
            Name = Name?.Trim();
        }
    }

    public sealed class GalsavanRoleCollection : GalsavanEntityCollection<GalsavanRole, GalsavanRoleCollection>
    {
        public GalsavanRoleCollection()
        {
        }

        public GalsavanRoleCollection(IEnumerable<GalsavanRole> items) : base(items)
        {
        }
    }
}
