-- Run by RegisterUser after the schema is deployed: the data the first user needs, the role it is added to.
USE [MAWWEB];
GO
IF NOT EXISTS (SELECT 1 FROM [dbo].[AspNetRoles] WHERE [Name] = N'Administrator')
    INSERT INTO [dbo].[AspNetRoles] ([Id], [Name]) VALUES (CONVERT(nvarchar(128), NEWID()), N'Administrator');
GO
