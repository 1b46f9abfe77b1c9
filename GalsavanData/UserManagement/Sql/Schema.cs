namespace GalsavanData.UserManagement.Sql
{
    /// <summary>
    /// The database schema of the program; created on the first start against an empty database.
    /// </summary>
    internal static class Schema
    {
        /// <summary>
        /// Every statement is guarded (IF NOT EXISTS, ON CONFLICT DO NOTHING, NOT EXISTS), so
        /// rerunning Create on a filled database keeps its rows and adds only what is missing.
        /// </summary>
        public const string Create = @"
CREATE TABLE IF NOT EXISTS dictionary (
    key text PRIMARY KEY,
    value text
);

CREATE TABLE IF NOT EXISTS business_units (
    id serial PRIMARY KEY,
    parent_id integer REFERENCES business_units(id) ON DELETE CASCADE,
    house_list_business_unit_id integer REFERENCES business_units(id) ON DELETE SET NULL,
    name text NOT NULL,
    name2 text,
    street text,
    zip_code text,
    city text,
    phone text,
    fax text,
    email text,
    bsnr text,
    enable_release_management boolean NOT NULL DEFAULT false
);

CREATE TABLE IF NOT EXISTS users (
    id serial PRIMARY KEY,
    user_name text NOT NULL,
    password text,
    email text,
    salutation text,
    title text,
    first_name text,
    last_name text,
    street text,
    zip_code text,
    city text,
    phone text,
    is_active boolean NOT NULL DEFAULT true,
    is_vidal boolean NOT NULL DEFAULT false,
    is_care_user boolean NOT NULL DEFAULT false,
    vidal_guid text,
    vidal_user_id integer,
    vidal_password text,
    vidal_login_timestamp timestamp,
    lanr1 text,
    lanr2 text,
    lanr3 text,
    lanr4 text,
    lanr5 text,
    selected_lanr text,
    selected_assigned_lanr text,
    selected_assigned_user_id integer REFERENCES users(id) ON DELETE SET NULL,
    selected_business_unit_id integer REFERENCES business_units(id) ON DELETE SET NULL,
    telematik_id text,
    discipline_id integer,
    profession_id integer,
    medic_session_id text,
    care_facility_id text,
    ui_config text,
    billing_email text,
    bsnr text
);

CREATE TABLE IF NOT EXISTS roles (
    id serial PRIMARY KEY,
    name text NOT NULL,
    is_default boolean NOT NULL DEFAULT false
);

CREATE TABLE IF NOT EXISTS privileges (
    id serial PRIMARY KEY,
    name text NOT NULL UNIQUE,
    group_name text NOT NULL,
    description text NOT NULL
);

CREATE TABLE IF NOT EXISTS role_privileges (
    role_id integer NOT NULL REFERENCES roles(id) ON DELETE CASCADE,
    privilege_id integer NOT NULL REFERENCES privileges(id) ON DELETE CASCADE,
    PRIMARY KEY (role_id, privilege_id)
);

CREATE TABLE IF NOT EXISTS user_roles (
    user_id integer NOT NULL REFERENCES users(id) ON DELETE CASCADE,
    role_id integer NOT NULL REFERENCES roles(id) ON DELETE CASCADE,
    PRIMARY KEY (user_id, role_id)
);

CREATE TABLE IF NOT EXISTS user_business_units (
    user_id integer NOT NULL REFERENCES users(id) ON DELETE CASCADE,
    business_unit_id integer NOT NULL REFERENCES business_units(id) ON DELETE CASCADE,
    PRIMARY KEY (user_id, business_unit_id)
);

CREATE TABLE IF NOT EXISTS user_assigned_users (
    user_id integer NOT NULL REFERENCES users(id) ON DELETE CASCADE,
    assigned_user_id integer NOT NULL REFERENCES users(id) ON DELETE CASCADE,
    PRIMARY KEY (user_id, assigned_user_id)
);

CREATE TABLE IF NOT EXISTS maintenance_windows (
    id serial PRIMARY KEY,
    start_time timestamp NOT NULL,
    end_time timestamp NOT NULL,
    exit boolean NOT NULL DEFAULT true,
    can_admin_login boolean NOT NULL DEFAULT true,
    timer integer NOT NULL DEFAULT 5,
    message text
);

CREATE TABLE IF NOT EXISTS workstations (
    id serial PRIMARY KEY,
    machine_name text NOT NULL,
    hardware_id text,
    is_server boolean NOT NULL DEFAULT false,
    extension_number text,
    notes text,
    care_refresh_token text,
    ui_config text
);

CREATE TABLE IF NOT EXISTS workstation_sessions (
    id serial PRIMARY KEY,
    workstation_id integer NOT NULL UNIQUE REFERENCES workstations(id) ON DELETE CASCADE,
    last_login_date timestamp NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS service_commands (
    id bigserial PRIMARY KEY,
    type text NOT NULL,
    sender text NOT NULL,
    execution_time timestamp NOT NULL,
    time interval,
    content text
);

INSERT INTO privileges (name, group_name, description) VALUES
    ('Admin.Users', 'Administration', 'Benutzer verwalten'),
    ('Admin.Roles', 'Administration', 'Gruppen und Rechte verwalten'),
    ('Admin.BusinessUnits', 'Administration', 'Organisationen verwalten')
ON CONFLICT (name) DO NOTHING;

INSERT INTO roles (name, is_default)
SELECT 'Administratoren', true WHERE NOT EXISTS (SELECT 1 FROM roles);

INSERT INTO role_privileges (role_id, privilege_id)
SELECT r.id, p.id FROM roles r CROSS JOIN privileges p WHERE r.name = 'Administratoren'
ON CONFLICT DO NOTHING;

INSERT INTO business_units (name)
SELECT 'Praxis' WHERE NOT EXISTS (SELECT 1 FROM business_units);
";

        /// <summary>Adds the columns that later versions brought to a database created before them.</summary>
        public const string Upgrade = "ALTER TABLE users ADD COLUMN IF NOT EXISTS billing_email text, ADD COLUMN IF NOT EXISTS bsnr text;";
    }
}
