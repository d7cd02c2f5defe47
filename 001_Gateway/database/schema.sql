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
INSERT INTO "AspNetRoles" ("Id", "Name") VALUES ('1', 'Administrator'), ('2', 'Editor'), ('3', 'PDF Assigner')
ON CONFLICT DO NOTHING;
