-- Run by DropDatabase on uninstall, and by RegisterUser before a new database is deployed: removes the MAWWEB
-- database. The login stays, as RegisterUser has just made it.
USE [master];
GO
IF DB_ID(N'MAWWEB') IS NOT NULL
BEGIN
    ALTER DATABASE [MAWWEB] SET SINGLE_USER WITH ROLLBACK IMMEDIATE;
    DROP DATABASE [MAWWEB];
END
GO
