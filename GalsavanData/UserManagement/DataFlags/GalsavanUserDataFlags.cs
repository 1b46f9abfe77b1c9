using System;

namespace GalsavanData.UserManagement.DataFlags
{
    /// <summary>
    /// The parts of a user record that UpdateUser writes besides the user's own fields.
    /// </summary>
    [Flags]
    public enum GalsavanUserDataFlags
    {
        None = 0,
        /// <summary>Local password and the account server data (id, guid, password, last login).</summary>
        Credentials = 1,
        UiConfig = 2,
        AssignedUsers = 4,
        BusinessUnits = 8,
        Roles = 16,
        All = Credentials | UiConfig | AssignedUsers | BusinessUnits | Roles
    }
}
