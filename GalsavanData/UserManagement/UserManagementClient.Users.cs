using System;
using System.Collections.Generic;
using System.Linq;
using GalsavanData.Configuration;
using GalsavanData.UserManagement.DataFlags;
using GalsavanData.UserManagement.Entities;
using Npgsql;

namespace GalsavanData.UserManagement
{
    public sealed partial class UserManagementClient
    {
        /// <summary>
        /// The column list SELECT uses for users. Every column LoadUsers reads by name must be
        /// listed here; a missing one throws when it is read.
        /// </summary>
        private const string UserColumns = "user_name, password, email, salutation, title, first_name, last_name, street, zip_code, city, phone, is_active, is_vidal, is_care_user, " +
            "vidal_guid, vidal_user_id, vidal_password, vidal_login_timestamp, lanr1, lanr2, lanr3, lanr4, lanr5, selected_lanr, selected_assigned_lanr, " +
            "selected_assigned_user_id, selected_business_unit_id, telematik_id, discipline_id, profession_id, medic_session_id, care_facility_id, ui_config, billing_email, bsnr";

        /// <summary>All users with their roles, business units and assigned users.</summary>
        public GalsavanUserCollection GetUsers()
        {
            using var connection = Open();
            // LoadUsers runs several queries one after another on this one connection.
            return LoadUsers(connection);
        }

        public GalsavanUser GetUser(int userId)
        {
            // Loads the whole user table with all roles, units and links just to return one user.
            return GetUsers().FindById(userId);
        }

        public void CreateUser(GalsavanUser user)
        {
            // All flags, so a new user gets credentials, UI settings and all link tables written.
            WriteUser(user, GalsavanUserDataFlags.All, false);
        }

        /// <summary>Writes the user's own fields and, as the flags say, the credentials, UI settings and assignments.</summary>
        public void UpdateUser(GalsavanUser user, bool updateCredentials = true, bool updateUiConfig = false, bool updateAssignedUsers = false, bool updateBusinessUnits = false, bool updateRoles = false)
        {
            // updateCredentials defaults to true, so a plain UpdateUser(user) also rewrites the
            // password and the account-server fields.
            var flags = GalsavanUserDataFlags.None;
            if (updateCredentials) flags |= GalsavanUserDataFlags.Credentials;
            if (updateUiConfig) flags |= GalsavanUserDataFlags.UiConfig;
            if (updateAssignedUsers) flags |= GalsavanUserDataFlags.AssignedUsers;
            if (updateBusinessUnits) flags |= GalsavanUserDataFlags.BusinessUnits;
            if (updateRoles) flags |= GalsavanUserDataFlags.Roles;
            UpdateUser(user, flags);
        }

        public void UpdateUser(GalsavanUser user, GalsavanUserDataFlags flags)
        {
            // Only a stored user, with a positive Id, may be updated; new users go through
            // CreateUser.
            if (user.Id <= 0)
            {
                throw new ArgumentException("Der Benutzer ist nicht gespeichert.", nameof(user));
            }
            WriteUser(user, flags, false);
        }

        public void DeleteUser(int userId)
        {
            using var connection = Open();
            Execute(connection, null, "DELETE FROM users WHERE id = @id", ("id", userId));
        }

        /// <summary>The user of the care edition's facility account; null before registration.</summary>
        public GalsavanUser GetCareUser()
        {
            // Users come ordered by id, so if several rows carry the flag, the lowest id wins.
            return GetUsers().FirstOrDefault(user => user.IsCareUserRecord);
        }

        public void CreateCareUser(GalsavanUser user)
        {
            WriteUser(user, GalsavanUserDataFlags.All, true);
        }

        public void UpdateCareUser(GalsavanUser user, bool updateUiConfig)
        {
            // The care user always gets its credentials written, but never its assignments,
            // business units or roles.
            WriteUser(user, GalsavanUserDataFlags.Credentials | (updateUiConfig ? GalsavanUserDataFlags.UiConfig : GalsavanUserDataFlags.None), true);
        }

        private void WriteUser(GalsavanUser user, GalsavanUserDataFlags flags, bool isCareUser)
        {
            // These columns are always passed. user_name falls back to Email, then to an empty
            // string: UserName null and Email "a@b" give "a@b". Columns added only under a flag
            // below are not passed at all without it.
            var values = new List<(string Name, object Value)>
            {
                ("user_name", user.UserName ?? user.Email ?? string.Empty), ("email", user.Email), ("salutation", user.Salutation), ("title", user.Title),
                ("first_name", user.FirstName), ("last_name", user.LastName), ("street", user.Street), ("zip_code", user.ZipCode), ("city", user.City),
                ("phone", user.Phone), ("is_active", user.IsActive), ("is_vidal", user.IsVidal), ("lanr1", user.Lanr1), ("lanr2", user.Lanr2), ("lanr3", user.Lanr3),
                ("lanr4", user.Lanr4), ("lanr5", user.Lanr5), ("selected_lanr", user.SelectedLanr), ("selected_assigned_lanr", user.SelectedAssignedLanr),
                ("selected_assigned_user_id", user.SelectedAssignedUser?.Id), ("selected_business_unit_id", user.SelectedBusinessUnit?.Id),
                ("telematik_id", user.TelematikId), ("discipline_id", user.DisciplineId), ("profession_id", user.ProfessionId),
                ("medic_session_id", user.MedicSessionId), ("care_facility_id", user.CareFacilityId),
                ("billing_email", user.BillingEmail), ("bsnr", user.Bsnr)
            };
            if (isCareUser)
            {
                // The flag is only ever set here, never cleared, so a plain user update does not
                // pass is_care_user.
                values.Add(("is_care_user", true));
            }
            if (flags.HasFlag(GalsavanUserDataFlags.Credentials))
            {
                values.Add(("password", user.Password));
                // Without IsVidal, the account-server fields are written as null even if the
                // object still holds values.
                values.Add(("vidal_guid", user.IsVidal ? user.VidalGuid : null));
                values.Add(("vidal_user_id", user.IsVidal ? user.VidalUserId : null));
                values.Add(("vidal_password", user.IsVidal ? user.VidalPassword : null));
                values.Add(("vidal_login_timestamp", user.IsVidal ? user.VidalLoginTimeStamp : null));
            }
            if (flags.HasFlag(GalsavanUserDataFlags.UiConfig))
            {
                // A null UiConfig writes a null ui_config.
                values.Add(("ui_config", user.UiConfig?.AsString()));
            }

            using var connection = Open();
            // The user row and its link tables commit together. If any step throws, disposing the
            // transaction without Commit rolls all of it back.
            using var transaction = connection.BeginTransaction();
            // The id is stored back before the links are written, so a new user's links use the id
            // it just got.
            user.Id = Upsert(connection, transaction, "users", user.Id, values);
            if (flags.HasFlag(GalsavanUserDataFlags.AssignedUsers))
            {
                // One relation between doctors and staff: the links stored from the other side are replaced too.
                Execute(connection, transaction, "DELETE FROM user_assigned_users WHERE assigned_user_id = @id", ("id", user.Id));
                // Rows are written with this user in user_id; LoadUsers reads the relation in both
                // directions.
                ReplaceLinks(connection, transaction, "user_assigned_users", "user_id", user.Id, "assigned_user_id", user.AssignedUsers.GetIds());
            }
            if (flags.HasFlag(GalsavanUserDataFlags.BusinessUnits))
            {
                // An empty collection removes all of the user's business units.
                ReplaceLinks(connection, transaction, "user_business_units", "user_id", user.Id, "business_unit_id", user.BusinessUnits.GetIds());
            }
            if (flags.HasFlag(GalsavanUserDataFlags.Roles))
            {
                ReplaceLinks(connection, transaction, "user_roles", "user_id", user.Id, "role_id", user.Roles.GetIds());
            }
            transaction.Commit();
        }

        private GalsavanUserCollection LoadUsers(NpgsqlConnection connection)
        {
            // Roles and units are loaded first so the link rows below can be resolved to objects.
            var roles = LoadRoles(connection);
            var units = LoadBusinessUnitsFlat(connection);
            var users = new GalsavanUserCollection();
            // Selected ids are held aside because AssignedUsers and BusinessUnits are only filled
            // once all users have been read.
            var selectedAssignedUserIds = new Dictionary<GalsavanUser, int>();
            var selectedUnitIds = new Dictionary<GalsavanUser, int>();

            using (var command = new NpgsqlCommand($"SELECT id, {UserColumns} FROM users ORDER BY id", connection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var user = new GalsavanUser
                    {
                        Id = Read<int>(reader, "id"),
                        UserName = Read<string>(reader, "user_name"),
                        Password = Read<string>(reader, "password"),
                        Email = Read<string>(reader, "email"),
                        Salutation = Read<string>(reader, "salutation"),
                        Title = Read<string>(reader, "title"),
                        FirstName = Read<string>(reader, "first_name"),
                        LastName = Read<string>(reader, "last_name"),
                        Street = Read<string>(reader, "street"),
                        ZipCode = Read<string>(reader, "zip_code"),
                        City = Read<string>(reader, "city"),
                        Phone = Read<string>(reader, "phone"),
                        IsActive = Read<bool>(reader, "is_active"),
                        IsCareUserRecord = Read<bool>(reader, "is_care_user"),
                        VidalGuid = Read<string>(reader, "vidal_guid"),
                        VidalUserId = Read<int?>(reader, "vidal_user_id"),
                        VidalPassword = Read<string>(reader, "vidal_password"),
                        VidalLoginTimeStamp = Read<DateTime?>(reader, "vidal_login_timestamp"),
                        Lanr1 = Read<string>(reader, "lanr1"),
                        Lanr2 = Read<string>(reader, "lanr2"),
                        Lanr3 = Read<string>(reader, "lanr3"),
                        Lanr4 = Read<string>(reader, "lanr4"),
                        Lanr5 = Read<string>(reader, "lanr5"),
                        SelectedLanr = Read<string>(reader, "selected_lanr"),
                        SelectedAssignedLanr = Read<string>(reader, "selected_assigned_lanr"),
                        TelematikId = Read<string>(reader, "telematik_id"),
                        DisciplineId = Read<int?>(reader, "discipline_id"),
                        ProfessionId = Read<int?>(reader, "profession_id"),
                        MedicSessionId = Read<string>(reader, "medic_session_id"),
                        CareFacilityId = Read<string>(reader, "care_facility_id"),
                        BillingEmail = Read<string>(reader, "billing_email"),
                        Bsnr = Read<string>(reader, "bsnr"),
                        UiConfig = new UiConfig(Read<string>(reader, "ui_config")),
                        IsVidal = Read<bool>(reader, "is_vidal")
                    };
                    if (Read<int?>(reader, "selected_assigned_user_id") is int assignedId)
                    {
                        selectedAssignedUserIds[user] = assignedId;
                    }
                    if (Read<int?>(reader, "selected_business_unit_id") is int unitId)
                    {
                        selectedUnitIds[user] = unitId;
                    }
                    users.Add(user);
                }
            }

            // Link rows whose user id matches no loaded user are skipped.
            foreach (var (userId, otherId) in ReadLinks(connection, "SELECT user_id, role_id FROM user_roles ORDER BY role_id"))
            {
                users.FindById(userId)?.Roles.Add(roles.FindById(otherId));
            }
            foreach (var (userId, otherId) in ReadLinks(connection, "SELECT user_id, business_unit_id FROM user_business_units ORDER BY business_unit_id"))
            {
                users.FindById(userId)?.BusinessUnits.Add(units.FindById(otherId));
            }
            // UNION returns each stored pair in both directions, so both users list each other.
            // Row (3, 7) yields (3, 7) and (7, 3). UNION also drops duplicates, so a pair stored
            // both ways still appears once per side. ORDER BY 2 sorts by the other user's id.
            foreach (var (userId, otherId) in ReadLinks(connection, "SELECT user_id, assigned_user_id FROM user_assigned_users UNION SELECT assigned_user_id, user_id FROM user_assigned_users ORDER BY 2"))
            {
                users.FindById(userId)?.AssignedUsers.Add(users.FindById(otherId));
            }
            foreach (var user in users)
            {
                // With one choice the login menu offers none, so that one is the selection.
                user.SelectedAssignedUser = user.AssignedUsers.Count == 1 ? user.AssignedUsers[0]
                    : selectedAssignedUserIds.TryGetValue(user, out var assignedId) ? user.AssignedUsers.FindById(assignedId) : null;
                // As with assigned users, a single business unit is the selection whatever id is
                // stored.
                user.SelectedBusinessUnit = user.BusinessUnits.Count == 1 ? user.BusinessUnits[0]
                    : selectedUnitIds.TryGetValue(user, out var unitId) ? user.BusinessUnits.FindById(unitId) : null;
            }
            return users;
        }

        /// <summary>
        /// All rows are read into a list, so the reader is closed before the caller runs the next
        /// query on the same connection.
        /// </summary>
        private static List<(int, int)> ReadLinks(NpgsqlConnection connection, string sql)
        {
            var links = new List<(int, int)>();
            using var command = new NpgsqlCommand(sql, connection);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // The query must return two int columns: the owner's id first, then the linked id.
                links.Add((reader.GetInt32(0), reader.GetInt32(1)));
            }
            return links;
        }
    }
}
