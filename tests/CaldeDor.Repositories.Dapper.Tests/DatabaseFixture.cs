/*
 * Starts one server for the test classes and builds their schema. The constructor reads the MainDB
 * connection string, takes a port from it and starts the server there. It then creates three
 * entity tables and, from one template, a table with a create and a get procedure for each of four
 * queues. Dispose stops the server once the collection is done.
 */
using System;
using CaldeDor;
using CaldeDor.Repositories.Dapper;
using SqlServerStandIn;
using Xunit;

namespace CaldeDor.Repositories.Dapper.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on the port of the MainDB connection string and creates the
    /// tables and procedures that the tests use
    /// </summary>
    public sealed class DatabaseFixture : IDisposable
    {
        /// <summary>
        /// Shared columns for every entity table. isDeleted is NOT NULL with no default, so every
        /// insert has to supply it.
        /// </summary>
        const string EntityColumns = "[Name] nvarchar(100), [CreatedBy] uniqueidentifier, [CreatedDate] datetime, [LastSavedBy] uniqueidentifier, [LastSavedDate] datetime, [isDeleted] bit NOT NULL";

        /// <summary>
        /// {0} is the queue table name. The get procedure deletes the row with the smallest id and
        /// returns its Content, so the lowest id comes out first.
        /// </summary>
        const string Queue = @"CREATE TABLE [{0}] ([id] INTEGER PRIMARY KEY, [Content] nvarchar(max) NOT NULL)
GO
CREATE PROCEDURE [{0}_Create] AS INSERT INTO [{0}] ([Content]) VALUES (@Content)
GO
CREATE PROCEDURE [{0}_Get] AS DELETE FROM [{0}] WHERE [id] = (SELECT MIN([id]) FROM [{0}]) RETURNING [Content]";

        readonly StandInServer _server;

        public DatabaseFixture()
        {
            ConnectionString = DraririxConfig.ConnectionStrings.MainDB();
            // The text after the first comma must parse wholly as an integer; for example, a
            // string ending in ",14330" gives port 14330.
            _server = new StandInServer(int.Parse(ConnectionString.Split(',')[1]));
            _server.RunScript("CREATE TABLE [Widget] ([id] uniqueidentifier PRIMARY KEY, [Category] nvarchar(100), [Size] int, [Active] bit, " + EntityColumns + ");"
                + "CREATE TABLE [Gadget] ([id] uniqueidentifier PRIMARY KEY, " + EntityColumns + ");"
                + "CREATE TABLE [Gizmos] ([ID] uniqueidentifier PRIMARY KEY, " + EntityColumns + ");");
            foreach (string table in new[] { "Orders", "Tasks", "Jobs", "Mails" })
            {
                _server.RunScript(string.Format(Queue, table));
            }
        }

        public string ConnectionString { get; }

        public void Dispose()
        {
            _server.Dispose();
        }
    }

    /// <summary>
    /// xUnit creates one DatabaseFixture for every class marked [Collection("Database")] and runs
    /// those classes one after another, so they all share the same rows.
    /// </summary>
    [CollectionDefinition("Database")]
    public class DatabaseCollection : ICollectionFixture<DatabaseFixture>
    {
    }
}
