using System;
using System.Collections.Generic;
using System.Linq;
using GalsavanData.Configuration;
using GalsavanData.UserManagement.Entities;
using Npgsql;

namespace GalsavanData.UserManagement
{
    public sealed partial class UserManagementClient
    {
        //===== Roles and privileges =====//

        public GalsavanPrivilegeCollection GetPrivileges()
        {
            using var connection = Open();
            return LoadPrivileges(connection);
        }

        public GalsavanRoleCollection GetRoles()
        {
            using var connection = Open();
            return LoadRoles(connection);
        }

        public GalsavanRole GetRole(int roleId)
        {
            // Loads every role with its privileges to find one.
            return GetRoles().FindById(roleId);
        }

        public void CreateRole(GalsavanRole role, int[] userIds)
        {
            // Create and update share WriteRole. Id <= 0 picks the insert, not which method was
            // called.
            WriteRole(role, userIds);
        }

        public void UpdateRole(GalsavanRole role, int[] userIds)
        {
            WriteRole(role, userIds);
        }

        /// <summary>Deletes a role that no user belongs to; false if users still have it.</summary>
        public bool DeleteRole(int roleId)
        {
            using var connection = Open();
            // Returns false both for an unknown id and for a role still held by a user. The
            // user_roles cascade therefore never removes memberships from here.
            return Execute(connection, null, "DELETE FROM roles WHERE id = @id AND NOT EXISTS (SELECT 1 FROM user_roles WHERE role_id = @id)", ("id", roleId)) == 1;
        }

        private void WriteRole(GalsavanRole role, int[] userIds)
        {
            using var connection = Open();
            using var transaction = connection.BeginTransaction();
            // RETURNING id makes an update of a missing id yield no row, which ExecuteId turns
            // into an exception.
            var sql = role.Id <= 0
                ? "INSERT INTO roles (name, is_default) VALUES (@name, @is_default) RETURNING id"
                : "UPDATE roles SET name = @name, is_default = @is_default WHERE id = @id RETURNING id";
            // "id" is passed for both forms. ExecuteId drops it for the insert, whose SQL does not
            // name it. The id must be set before the links, which key on it.
            role.Id = ExecuteId(connection, transaction, sql, ("name", role.Name), ("is_default", role.IsDefault), ("id", role.Id));
            // The links share the role's transaction. Nothing is visible before Commit, and
            // disposing without Commit rolls the row and links back.
            ReplaceLinks(connection, transaction, "role_privileges", "role_id", role.Id, "privilege_id", role.Privileges.GetIds());
            ReplaceLinks(connection, transaction, "user_roles", "role_id", role.Id, "user_id", userIds);
            transaction.Commit();
        }

        private static GalsavanPrivilegeCollection LoadPrivileges(NpgsqlConnection connection)
        {
            var privileges = new GalsavanPrivilegeCollection();
            using var command = new NpgsqlCommand("SELECT id, name, group_name, description FROM privileges ORDER BY id", connection);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // All three text columns are NOT NULL in the schema, so GetString reads them
                // without a null check.
                privileges.Add(new GalsavanPrivilege { Id = reader.GetInt32(0), Name = reader.GetString(1), Group = reader.GetString(2), Description = reader.GetString(3) });
            }
            return privileges;
        }

        private static GalsavanRoleCollection LoadRoles(NpgsqlConnection connection)
        {
            var privileges = LoadPrivileges(connection);
            var roles = new GalsavanRoleCollection();
            // The using blocks close this reader before ReadLinks runs its own command, since an
            // Npgsql connection allows one open reader at a time.
            using (var command = new NpgsqlCommand("SELECT r.id, r.name, r.is_default, (SELECT count(*) FROM user_roles u WHERE u.role_id = r.id) FROM roles r ORDER BY r.name", connection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // count(*) is bigint in PostgreSQL, hence GetInt64 and the cast.
                    roles.Add(new GalsavanRole { Id = reader.GetInt32(0), Name = reader.GetString(1), IsDefault = reader.GetBoolean(2), UserCount = (int)reader.GetInt64(3) });
                }
            }
            // Ordered by privilege_id, so each role lists its privileges in LoadPrivileges' id
            // order.
            foreach (var (roleId, privilegeId) in ReadLinks(connection, "SELECT role_id, privilege_id FROM role_privileges ORDER BY privilege_id"))
            {
                roles.FindById(roleId)?.Privileges.Add(privileges.FindById(privilegeId));
            }
            return roles;
        }

        //===== Business units =====//

        /// <summary>The business unit tree: the root units with their children.</summary>
        public GalsavanBusinessUnitCollection GetBusinessUnits()
        {
            using var connection = Open();
            // Only root units are returned. Their children are reached through BusinessUnits,
            // filled by LoadBusinessUnitsFlat.
            return new GalsavanBusinessUnitCollection(LoadBusinessUnitsFlat(connection).Where(unit => unit.ParentBusinessUnit == null));
        }

        public GalsavanBusinessUnit GetBusinessUnit(int businessUnitId)
        {
            using var connection = Open();
            return LoadBusinessUnitsFlat(connection).FindById(businessUnitId);
        }

        public void CreateBusinessUnit(GalsavanBusinessUnit businessUnit, int[] userIds)
        {
            WriteBusinessUnit(businessUnit, userIds);
        }

        public void UpdateBusinessUnit(GalsavanBusinessUnit businessUnit, int[] userIds)
        {
            WriteBusinessUnit(businessUnit, userIds);
        }

        /// <summary>Deletes a unit without users in it or below it; the practice itself (the root) stays.</summary>
        public bool DeleteBusinessUnit(int businessUnitId)
        {
            var unit = GetBusinessUnit(businessUnitId);
            // TotalUserCount includes users of units below. Because the delete cascades through
            // parent_id, a subtree holding any user must stay.
            if (unit == null || unit.ParentBusinessUnit == null || unit.TotalUserCount > 0)
            {
                return false;
            }
            using var connection = Open();
            return Execute(connection, null, "DELETE FROM business_units WHERE id = @id", ("id", businessUnitId)) == 1;
        }

        /// <summary>Switches the release management of the practice's own unit.</summary>
        public void UpdateReleaseManagementForDefaultBusinessUnit(GalsavanBusinessUnit businessUnit, bool enable)
        {
            using var connection = Open();
            Execute(connection, null, "UPDATE business_units SET enable_release_management = @enable WHERE id = @id", ("enable", enable), ("id", businessUnit.Id));
            // The entity changes only after the update succeeded. An exception leaves it as it
            // was.
            businessUnit.EnableReleaseManagement = enable;
        }

        private void WriteBusinessUnit(GalsavanBusinessUnit unit, int[] userIds)
        {
            using var connection = Open();
            using var transaction = connection.BeginTransaction();
            // name gets string.Empty because the column is NOT NULL. A root unit or one without
            // house list unit passes null ids.
            var values = new (string Name, object Value)[]
            {
                ("parent_id", unit.ParentBusinessUnit?.Id), ("house_list_business_unit_id", unit.HouseListBusinessUnit?.Id), ("name", unit.Name ?? string.Empty),
                ("name2", unit.Name2), ("street", unit.Street), ("zip_code", unit.ZipCode), ("city", unit.City), ("phone", unit.Phone), ("fax", unit.Fax),
                ("email", unit.Email), ("bsnr", unit.Bsnr), ("enable_release_management", unit.EnableReleaseManagement)
            };
            // Upsert turns each name above into a column name, so each must match a business_units
            // column exactly.
            unit.Id = Upsert(connection, transaction, "business_units", unit.Id, values);
            ReplaceLinks(connection, transaction, "user_business_units", "business_unit_id", unit.Id, "user_id", userIds);
            transaction.Commit();
        }

        /// <summary>Every unit, each with its parent, house list unit, children and user count set.</summary>
        private static GalsavanBusinessUnitCollection LoadBusinessUnitsFlat(NpgsqlConnection connection)
        {
            var units = new GalsavanBusinessUnitCollection();
            // Parent ids are kept aside because a referenced unit may come later in id order. They
            // are resolved once every row is read.
            var parents = new Dictionary<GalsavanBusinessUnit, (int? Parent, int? HouseList)>();
            // User ids per unit id.
            var userIds = new Dictionary<int, HashSet<int>>();
            using (var command = new NpgsqlCommand("SELECT id, parent_id, house_list_business_unit_id, name, name2, street, zip_code, city, phone, fax, email, bsnr, enable_release_management FROM business_units ORDER BY id", connection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var unit = new GalsavanBusinessUnit
                    {
                        Id = Read<int>(reader, "id"),
                        Name = Read<string>(reader, "name"),
                        Name2 = Read<string>(reader, "name2"),
                        Street = Read<string>(reader, "street"),
                        ZipCode = Read<string>(reader, "zip_code"),
                        City = Read<string>(reader, "city"),
                        Phone = Read<string>(reader, "phone"),
                        Fax = Read<string>(reader, "fax"),
                        Email = Read<string>(reader, "email"),
                        Bsnr = Read<string>(reader, "bsnr"),
                        EnableReleaseManagement = Read<bool>(reader, "enable_release_management")
                    };
                    parents[unit] = (Read<int?>(reader, "parent_id"), Read<int?>(reader, "house_list_business_unit_id"));
                    units.Add(unit);
                }
            }
            foreach (var (userId, unitId) in ReadLinks(connection, "SELECT user_id, business_unit_id FROM user_business_units"))
            {
                if (!userIds.TryGetValue(unitId, out var set))
                {
                    userIds[unitId] = set = new HashSet<int>();
                }
                set.Add(userId);
            }
            foreach (var unit in units)
            {
                var (parentId, houseListId) = parents[unit];
                unit.ParentBusinessUnit = parentId == null ? null : units.FindById(parentId.Value);
                unit.HouseListBusinessUnit = houseListId == null ? null : units.FindById(houseListId.Value);
                // Units are walked in id order, so each parent's children end up in id order.
                unit.ParentBusinessUnit?.BusinessUnits.Add(unit);
            }
            foreach (var unit in units)
            {
                // Distinct counts a user linked to several of the flattened units once. Unit links
                // {3, 7} and {7} give 2, not 3.
                unit.TotalUserCount = new GalsavanBusinessUnitCollection(new[] { unit }).FlattenHierarchy()
                    .SelectMany(u => userIds.TryGetValue(u.Id, out var set) ? set : Enumerable.Empty<int>()).Distinct().Count();
            }
            return units;
        }

        //===== Maintenance windows =====//

        public GalsavanMaintenanceWindowCollection GetMaintenanceWindows()
        {
            using var connection = Open();
            var windows = new GalsavanMaintenanceWindowCollection();
            // Windows already ended stay in the table but are never returned. The earliest start
            // comes first.
            using var command = new NpgsqlCommand("SELECT id, start_time, end_time, exit, can_admin_login, timer, message FROM maintenance_windows WHERE end_time > now() ORDER BY start_time", connection);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                windows.Add(new GalsavanMaintenance
                {
                    Id = Read<int>(reader, "id"),
                    StartTime = Read<DateTime>(reader, "start_time"),
                    EndTime = Read<DateTime>(reader, "end_time"),
                    Exit = Read<bool>(reader, "exit"),
                    CanAdminLogin = Read<bool>(reader, "can_admin_login"),
                    Timer = Read<int>(reader, "timer"),
                    Message = Read<string>(reader, "message")
                });
            }
            return windows;
        }

        public void CreateMaintenanceWindow(GalsavanMaintenance window)
        {
            WriteMaintenanceWindow(window);
        }

        public void UpdateMaintenanceWindow(GalsavanMaintenance window)
        {
            WriteMaintenanceWindow(window);
        }

        private void WriteMaintenanceWindow(GalsavanMaintenance window)
        {
            using var connection = Open();
            // The same Id <= 0 rule as roles. A single statement needs no transaction.
            var sql = window.Id <= 0
                ? "INSERT INTO maintenance_windows (start_time, end_time, exit, can_admin_login, timer, message) VALUES (@start, @end, @exit, @admin, @timer, @message) RETURNING id"
                : "UPDATE maintenance_windows SET start_time = @start, end_time = @end, exit = @exit, can_admin_login = @admin, timer = @timer, message = @message WHERE id = @id RETURNING id";
            window.Id = ExecuteId(connection, null, sql, ("start", window.StartTime), ("end", window.EndTime), ("exit", window.Exit),
                ("admin", window.CanAdminLogin), ("timer", window.Timer), ("message", window.Message), ("id", window.Id));
        }

        //===== Workstations and sessions (care edition) =====//

        public GalsavanWorkstationCollection GetWorkstations()
        {
            using var connection = Open();
            return LoadWorkstations(connection);
        }

        public GalsavanWorkstation GetServerWorkstation()
        {
            // The schema allows several server rows. The lowest id wins, and the result is null if
            // none is flagged.
            return GetWorkstations().FirstOrDefault(workstation => workstation.IsServer);
        }

        public void CreateWorkstation(GalsavanWorkstation workstation)
        {
            // A new workstation always stores its UiConfig. The flag only matters for updates.
            WriteWorkstation(workstation, true);
        }

        public void UpdateWorkstation(GalsavanWorkstation workstation, bool updateUiConfig)
        {
            WriteWorkstation(workstation, updateUiConfig);
        }

        public void DeleteWorkstation(int workstationId)
        {
            using var connection = Open();
            // The workstation's session row goes with it through the cascade.
            Execute(connection, null, "DELETE FROM workstations WHERE id = @id", ("id", workstationId));
        }

        public GalsavanWorkstationSessionCollection GetSessions()
        {
            using var connection = Open();
            var workstations = LoadWorkstations(connection);
            var sessions = new GalsavanWorkstationSessionCollection();
            using var command = new NpgsqlCommand("SELECT id, workstation_id, last_login_date FROM workstation_sessions", connection);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                sessions.Add(new GalsavanWorkstationSession { Id = reader.GetInt32(0), Workstation = workstations.FindById(reader.GetInt32(1)), LastLoginDate = reader.GetDateTime(2) });
            }
            return sessions;
        }

        public void DeleteSession(int sessionId)
        {
            using var connection = Open();
            Execute(connection, null, "DELETE FROM workstation_sessions WHERE id = @id", ("id", sessionId));
        }

        public int GetActiveSessionCount()
        {
            using var connection = Open();
            // ::int makes ExecuteScalar return an Int32. Without it count(*) is bigint, and the
            // (int) unbox throws InvalidCastException.
            using var command = new NpgsqlCommand("SELECT count(*)::int FROM workstation_sessions", connection);
            return (int)command.ExecuteScalar();
        }

        /// <summary>The users the facility's licence includes; none without an unlocked licence.</summary>
        public int GetMaxAllowedSessions(UiConfig uiConfig)
        {
            var license = uiConfig?.CareLicense;
            // Example: 3 included plus 2 active additional users allow 5 sessions. A missing or
            // locked licence allows 0, so no session can start.
            return license == null || !license.IsUnlocked ? 0 : license.IncludedUsers + license.TotalActiveAdditionalUsers;
        }

        public bool CanCreateNewSession(UiConfig uiConfig)
        {
            return GetActiveSessionCount() < GetMaxAllowedSessions(uiConfig);
        }

        /// <summary>Starts or renews the workstation's session if the licence leaves room for it.</summary>
        public bool CreateOrUpdateSessionForWorkstation(GalsavanWorkstation workstation, UiConfig uiConfig)
        {
            using var connection = Open();
            // Both counts are taken before the renewal, and GetActiveSessionCount uses its own
            // connection.
            int activeSessions = GetActiveSessionCount(), maxSessions = GetMaxAllowedSessions(uiConfig);
            // With max 5 and 5 active, an existing session is renewed (5 <= 5) but a new one is
            // refused (5 >= 5). With 6 active after the licence shrank, even existing sessions are
            // not renewed.
            if (activeSessions <= maxSessions && Execute(connection, null, "UPDATE workstation_sessions SET last_login_date = now() WHERE workstation_id = @id", ("id", workstation.Id)) == 1)
            {
                return true;
            }
            if (activeSessions >= maxSessions)
            {
                return false;
            }
            // Reached only when the workstation has no row and there is room. The UNIQUE
            // workstation_id makes a second concurrent insert throw.
            Execute(connection, null, "INSERT INTO workstation_sessions (workstation_id) VALUES (@id)", ("id", workstation.Id));
            return true;
        }

        private void WriteWorkstation(GalsavanWorkstation workstation, bool updateUiConfig)
        {
            using var connection = Open();
            var sql = workstation.Id <= 0
                ? "INSERT INTO workstations (machine_name, hardware_id, is_server, extension_number, notes, care_refresh_token, ui_config) VALUES (@machine, @hardware, @server, @extension, @notes, @token, @ui) RETURNING id"
                : "UPDATE workstations SET machine_name = @machine, hardware_id = @hardware, is_server = @server, extension_number = @extension, notes = @notes, care_refresh_token = @token" +
                  (updateUiConfig ? ", ui_config = @ui" : string.Empty) + " WHERE id = @id RETURNING id";
            // machine_name is NOT NULL, so a missing MachineName becomes this computer's name, on
            // updates as well.
            workstation.Id = ExecuteId(connection, null, sql, ("machine", workstation.MachineName ?? Environment.MachineName), ("hardware", workstation.HardwareId),
                ("server", workstation.IsServer), ("extension", workstation.ExtensionNumber), ("notes", workstation.Notes), ("token", workstation.CareRefreshToken),
                ("ui", workstation.UiConfig?.AsString()), ("id", workstation.Id));
        }

        private static GalsavanWorkstationCollection LoadWorkstations(NpgsqlConnection connection)
        {
            var workstations = new GalsavanWorkstationCollection();
            using var command = new NpgsqlCommand("SELECT id, machine_name, hardware_id, is_server, extension_number, notes, care_refresh_token, ui_config FROM workstations ORDER BY id", connection);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // A NULL column gives a null UiConfig. Only a stored string is passed to the
                // UiConfig constructor.
                var uiConfig = Read<string>(reader, "ui_config");
                workstations.Add(new GalsavanWorkstation
                {
                    Id = Read<int>(reader, "id"),
                    MachineName = Read<string>(reader, "machine_name"),
                    HardwareId = Read<string>(reader, "hardware_id"),
                    IsServer = Read<bool>(reader, "is_server"),
                    ExtensionNumber = Read<string>(reader, "extension_number"),
                    Notes = Read<string>(reader, "notes"),
                    CareRefreshToken = Read<string>(reader, "care_refresh_token"),
                    UiConfig = uiConfig == null ? null : new UiConfig(uiConfig)
                });
            }
            return workstations;
        }

        private static int ExecuteId(NpgsqlConnection connection, NpgsqlTransaction transaction, string sql, params (string Name, object Value)[] parameters)
        {
            using var command = new NpgsqlCommand(sql, connection, transaction);
            foreach (var (name, value) in parameters)
            {
                // Parameters the SQL does not name are skipped. This lets one list serve both the
                // insert and the update form.
                if (sql.Contains("@" + name))
                {
                    command.Parameters.AddWithValue(name, Db(value));
                }
            }
            // ExecuteScalar returns null when RETURNING yields no row, as for an update of a
            // missing id. That throws instead of returning 0.
            return (int)(command.ExecuteScalar() ?? throw new InvalidOperationException("Der Datensatz wurde nicht gefunden."));
        }

        /// <summary>Inserts the row with these columns (id 0) or updates row id, and returns its id.</summary>
        private static int Upsert(NpgsqlConnection connection, NpgsqlTransaction transaction, string table, int id, IEnumerable<(string Name, object Value)> values)
        {
            // Table and column names are put into the SQL text, so they must come from code. Only
            // the values are parameters. Example: columns name and city give "INSERT INTO
            // business_units (name, city) VALUES (@name, @city) RETURNING id".
            var sql = id <= 0
                ? $"INSERT INTO {table} ({string.Join(", ", values.Select(v => v.Name))}) VALUES ({string.Join(", ", values.Select(v => "@" + v.Name))}) RETURNING id"
                : $"UPDATE {table} SET {string.Join(", ", values.Select(v => v.Name + " = @" + v.Name))} WHERE id = @id RETURNING id";
            // "id" is needed by the update's WHERE. ExecuteId drops it for the insert.
            return ExecuteId(connection, transaction, sql, values.Append(("id", id)).ToArray());
        }
    }
}
