-- Run by UpdateDataBase and RegisterUser with Windows authentication: the SQL Server login that the server's
-- connection strings then use (DatabaseConstants.UserId and Password), allowed to create the MAWWEB database and
-- to own it when it is already there.
IF NOT EXISTS (SELECT 1 FROM sys.server_principals WHERE name = N'RenmemexUser')
    CREATE LOGIN [RenmemexUser] WITH PASSWORD = N'<db-password>', CHECK_POLICY = OFF;
GO
ALTER SERVER ROLE [dbcreator] ADD MEMBER [RenmemexUser];
GO
IF DB_ID(N'MAWWEB') IS NOT NULL
    EXEC (N'USE [MAWWEB];
IF USER_ID(N''RenmemexUser'') IS NULL CREATE USER [RenmemexUser] FOR LOGIN [RenmemexUser];
ALTER ROLE [db_owner] ADD MEMBER [RenmemexUser];');
GO
