
namespace GalsavanData.UserManagement.Entities
{
    /// <summary>A right that a role grants, e.g. "Admin.Users".</summary>
    public sealed class GalsavanPrivilege : GalsavanEntity
    {
        private string _Name;
        private string _Group;
        private string _Description;

        /// <summary>
        /// Name must be unique, as the privileges table enforces, and the seed insert skips
        /// existing privileges by name.
        /// </summary>
        public string Name { get => _Name; set => Set(ref _Name, value); }
        public string Group { get => _Group; set => Set(ref _Group, value); }
        public string Description { get => _Description; set => Set(ref _Description, value); }
    }

    public sealed class GalsavanPrivilegeCollection : GalsavanEntityCollection<GalsavanPrivilege, GalsavanPrivilegeCollection>
    {
    }
}
