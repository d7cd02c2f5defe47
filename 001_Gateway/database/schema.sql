-- The Gateway's database (PostgreSQL). Safe to run again: it creates only what is missing.
-- Identity tables; the user's columns are ApplicationUser's properties, under the same names.

CREATE TABLE IF NOT EXISTS "Companies" (
    "Id" serial PRIMARY KEY,
    "Name" text NOT NULL
);

CREATE TABLE IF NOT EXISTS "AspNetUsers" (
    "Id" varchar(128) PRIMARY KEY,
    "UserName" varchar(256) NOT NULL,
    "Email" varchar(256),
    "EmailConfirmed" boolean NOT NULL DEFAULT false,
    "PasswordHash" text,
    "SecurityStamp" text,
    "PhoneNumber" text,
    "PhoneNumberConfirmed" boolean NOT NULL DEFAULT false,
    "TwoFactorEnabled" boolean NOT NULL DEFAULT false,
    "LockoutEndDateUtc" timestamp,
    "LockoutEnabled" boolean NOT NULL DEFAULT false,
    "AccessFailedCount" integer NOT NULL DEFAULT 0,
    "FirstName" text,
    "LastName" text,
    "CompanyId" integer REFERENCES "Companies" ("Id"),
    "DateRegistered" timestamp NOT NULL DEFAULT now(),
    "IsMainDashboardAllowed" boolean NOT NULL DEFAULT false,
    "LastReloginAffectingUpdate" timestamp NOT NULL DEFAULT now(),
    "IsActive" boolean NOT NULL DEFAULT true,
    "AccountStatus" integer NOT NULL DEFAULT 0
);
CREATE UNIQUE INDEX IF NOT EXISTS "UserNameIndex" ON "AspNetUsers" (upper("UserName"));

CREATE TABLE IF NOT EXISTS "AspNetRoles" (
    "Id" varchar(128) PRIMARY KEY,
    "Name" varchar(256) NOT NULL UNIQUE
);

CREATE TABLE IF NOT EXISTS "AspNetUserRoles" (
    "UserId" varchar(128) NOT NULL REFERENCES "AspNetUsers" ("Id") ON DELETE CASCADE,
    "RoleId" varchar(128) NOT NULL REFERENCES "AspNetRoles" ("Id") ON DELETE CASCADE,
    PRIMARY KEY ("UserId", "RoleId")
);

-- The roles the code names; their ids are the UserRole values.
-- The installation's own company: the installer's RegisterUser makes the first administrator with CompanyId 0
-- when its SQL Server company step cannot run.
INSERT INTO "Companies" ("Id", "Name") VALUES (0, 'Default') ON CONFLICT ("Id") DO NOTHING;
INSERT INTO "AspNetRoles" ("Id", "Name") VALUES ('1', 'Administrator'), ('2', 'Editor'), ('3', 'PDF Assigner')
ON CONFLICT DO NOTHING;

-- Desktop machines (keyed by physical address, 12 hex digits) and their monitors, as the agent registers them.
-- A machine's owner is the user its agent logged in as.
CREATE TABLE IF NOT EXISTS "Machines" (
    "PhysicalAddress" varchar(12) PRIMARY KEY,
    "UserId" varchar(128) REFERENCES "AspNetUsers" ("Id") ON DELETE SET NULL,
    "Title" text,
    "Version" text,
    "LocationName" text,
    "IsActive" boolean NOT NULL DEFAULT true,
    "ShowPrimary" boolean NOT NULL DEFAULT true,
    "LastConnected" timestamp NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS "Monitors" (
    "MachinePhysicalAddress" varchar(12) NOT NULL REFERENCES "Machines" ("PhysicalAddress") ON DELETE CASCADE,
    "MonitorHandler" varchar(64) NOT NULL,
    "MonitorTitle" text,
    "DesktopVersion" text,
    "IsPrimary" boolean NOT NULL DEFAULT false,
    "StartOptions" integer NOT NULL DEFAULT 0,
    "IdAssignedPlaylist" integer,
    "ScreenUniqueId" text,
    "DuplicatedDeviceId" text,
    "IsActive" boolean NOT NULL DEFAULT true,
    PRIMARY KEY ("MachinePhysicalAddress", "MonitorHandler")
);

-- The monitors that a user's agent last found connected, and their place on its desktop (api/Monitor/add-actual-monitors).
CREATE TABLE IF NOT EXISTS "ActualMonitors" (
    "UserId" varchar(128) NOT NULL REFERENCES "AspNetUsers" ("Id") ON DELETE CASCADE,
    "MonitorUniqueKey" text NOT NULL,
    "BoundX" text,
    "BoundY" text,
    "Updated" timestamp NOT NULL DEFAULT now(),
    PRIMARY KEY ("UserId", "MonitorUniqueKey")
);

-- The schedule (on/off times) a machine was last given, as JSON.
CREATE TABLE IF NOT EXISTS "MachineSchedules" (
    "PhysicalAddress" varchar(12) PRIMARY KEY REFERENCES "Machines" ("PhysicalAddress") ON DELETE CASCADE,
    "Schedule" text NOT NULL,
    "Updated" timestamp NOT NULL DEFAULT now()
);

-- The location (a machine's location name) each user works at.
CREATE TABLE IF NOT EXISTS "UserLocations" (
    "UserId" varchar(128) PRIMARY KEY REFERENCES "AspNetUsers" ("Id") ON DELETE CASCADE,
    "LocationName" text NOT NULL
);

-- Errors that the agents report.
CREATE TABLE IF NOT EXISTS "Errors" (
    "Id" serial PRIMARY KEY,
    "PhysicalAddress" varchar(12) NOT NULL,
    "MonitorHandler" varchar(64),
    "ErrorType" integer NOT NULL,
    "Message" text,
    "Details" text,
    "Date" timestamp NOT NULL DEFAULT now()
);

-- Media files, playlists and their sharing, schedules, monitor tags, the PDF assigner. A screen is named by
-- its machine's physical address and its monitor handler, as MonitorKey names it.
CREATE TABLE IF NOT EXISTS "Files" (
    "Id" varchar(36) PRIMARY KEY,
    "IsActive" boolean NOT NULL DEFAULT false,
    "UserId" varchar(128) NOT NULL REFERENCES "AspNetUsers" ("Id"),
    "Duration" interval,
    "Title" text NOT NULL,
    "FileName" text NOT NULL,
    "Size" double precision NOT NULL,
    "DateCreated" timestamp NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS "Playlists" (
    "Id" serial PRIMARY KEY,
    "Title" text NOT NULL,
    "IsRepeated" boolean NOT NULL DEFAULT false,
    "UserId" varchar(128) NOT NULL REFERENCES "AspNetUsers" ("Id")
);

CREATE TABLE IF NOT EXISTS "PlaylistItems" (
    "Id" serial PRIMARY KEY,
    "PlaylistId" integer NOT NULL REFERENCES "Playlists" ("Id") ON DELETE CASCADE,
    "PlaylistItemType" integer NOT NULL,
    "FileId" varchar(36) REFERENCES "Files" ("Id"),
    "Title" text,
    "FullPath" text,
    "Parameters" text,
    "TimeDuration" interval NOT NULL DEFAULT '0',
    "PositionInPlaylist" integer NOT NULL DEFAULT 0,
    "WindowStateMaximized" boolean NOT NULL DEFAULT false,
    "IsAppWatchdogEnabled" boolean NOT NULL DEFAULT false,
    "HideIconInTaskbar" boolean NOT NULL DEFAULT false,
    "SkipIfNoInternet" boolean NOT NULL DEFAULT false
);

CREATE TABLE IF NOT EXISTS "UserPlaylistRelations" (
    "UserId" varchar(128) NOT NULL REFERENCES "AspNetUsers" ("Id") ON DELETE CASCADE,
    "PlaylistId" integer NOT NULL REFERENCES "Playlists" ("Id") ON DELETE CASCADE,
    PRIMARY KEY ("UserId", "PlaylistId")
);

CREATE TABLE IF NOT EXISTS "Schedules" (
    "Id" serial PRIMARY KEY,
    "Title" text,
    "MachinePhysicalAddress" varchar(12) NOT NULL,
    "MonitorHandler" text NOT NULL,
    "PlaylistId" integer NOT NULL REFERENCES "Playlists" ("Id") ON DELETE CASCADE,
    "UserId" varchar(128) NOT NULL REFERENCES "AspNetUsers" ("Id"),
    "IsActive" boolean NOT NULL DEFAULT true,
    "Start" timestamp NOT NULL,
    "End" timestamp NOT NULL,
    "Recurrence" integer NOT NULL DEFAULT 0,
    "RecurrenceEnd" timestamp
);

CREATE TABLE IF NOT EXISTS "MonitorTags" (
    "Id" serial PRIMARY KEY,
    "Title" text NOT NULL,
    "UserId" varchar(128) NOT NULL REFERENCES "AspNetUsers" ("Id") ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS "MonitorTagAssignments" (
    "MonitorTagId" integer NOT NULL REFERENCES "MonitorTags" ("Id") ON DELETE CASCADE,
    "MachinePhysicalAddress" varchar(12) NOT NULL,
    "MonitorHandler" text NOT NULL,
    PRIMARY KEY ("MonitorTagId", "MachinePhysicalAddress", "MonitorHandler")
);

-- PDF playlists are playlists that show one PDF; the SAP credentials are the company's.
CREATE TABLE IF NOT EXISTS "PdfPlaylists" (
    "PlaylistId" integer PRIMARY KEY REFERENCES "Playlists" ("Id") ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS "PdfAssignerSettings" (
    "CompanyId" integer PRIMARY KEY REFERENCES "Companies" ("Id") ON DELETE CASCADE,
    "Username" text,
    "Password" text
);

-- Launchers of a company: generic (no machine) or local to one machine; their settings per playlist item.
CREATE TABLE IF NOT EXISTS "Launchers" (
    "Id" serial PRIMARY KEY,
    "CompanyId" integer NOT NULL REFERENCES "Companies" ("Id") ON DELETE CASCADE,
    "LauncherTitle" text NOT NULL,
    "LauncherPath" text,
    "ImageFileName" text,
    "MachinePhysicalAddress" varchar(12)
);

CREATE TABLE IF NOT EXISTS "LauncherFeatures" (
    "LauncherId" integer NOT NULL REFERENCES "Launchers" ("Id") ON DELETE CASCADE,
    "PlaylistItemId" integer NOT NULL,
    "Name" text NOT NULL,
    "Value" text,
    PRIMARY KEY ("LauncherId", "PlaylistItemId", "Name")
);

-- Walls presets kept per machine; the preset itself as JSON.
CREATE TABLE IF NOT EXISTS "Presets" (
    "Id" serial PRIMARY KEY,
    "MachinePhysicalAddress" varchar(12) NOT NULL,
    "Title" varchar(50) NOT NULL,
    "Preset" text NOT NULL
);

-- Android devices' keys (spacedesk) by address.
CREATE TABLE IF NOT EXISTS "AdbDevices" (
    "DeviceKey" varchar(36) PRIMARY KEY,
    "IpAddress" varchar(64) NOT NULL
);
