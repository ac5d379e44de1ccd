-- The example's schema, as the SQL Server stand-in runs it (batches separated by GO)
CREATE TABLE [Product] (
    [id] uniqueidentifier PRIMARY KEY,
    [Name] nvarchar(100),
    [Category] nvarchar(100),
    [Stock] int,
    [CreatedBy] uniqueidentifier,
    [CreatedDate] datetime,
    [LastSavedBy] uniqueidentifier,
    [LastSavedDate] datetime,
    [isDeleted] bit NOT NULL
);
CREATE TABLE [OrderQueue] ([id] INTEGER PRIMARY KEY, [Content] nvarchar(max) NOT NULL);
CREATE TABLE [TaskQueue] ([id] INTEGER PRIMARY KEY, [Content] nvarchar(max) NOT NULL);
GO
CREATE PROCEDURE [OrderQueue_Create] AS INSERT INTO [OrderQueue] ([Content]) VALUES (@Content)
GO
CREATE PROCEDURE [OrderQueue_Get] AS DELETE FROM [OrderQueue] WHERE [id] = (SELECT MIN([id]) FROM [OrderQueue]) RETURNING [Content]
GO
CREATE PROCEDURE [TaskQueue_Create] AS INSERT INTO [TaskQueue] ([Content]) VALUES (@Content)
GO
CREATE PROCEDURE [TaskQueue_Get] AS DELETE FROM [TaskQueue] WHERE [id] = (SELECT MIN([id]) FROM [TaskQueue]) RETURNING [Content]
GO
