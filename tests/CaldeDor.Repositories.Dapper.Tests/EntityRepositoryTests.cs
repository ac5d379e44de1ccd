/*
 * Exercises entity repositories against the shared database, one Fact per behaviour: create, read,
 * update, soft delete, patch, criteria search, whole-table caching and per-type name overrides.
 * Each test creates its own rows and looks them up by their IDs, so rows left behind by other
 * tests do not change the outcome. A hand-written SQL repository reads the soft-delete flag
 * straight from the table, which the generic repository hides.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Dapper;
using Xunit;

namespace CaldeDor.Repositories.Dapper.Tests
{
    public class Widget : EntityBase
    {
        public string Name { get; set; }
        public string Category { get; set; }
        public int Size { get; set; }
        public bool Active { get; set; }
    }

    public class WidgetRepository : DBEntityRepositoryBase<Widget>
    {
    }

    /// <summary>
    /// Hand-written repository running its own SQL
    /// </summary>
    public class WidgetSqlRepository : DBRepositoryBase
    {
        public WidgetSqlRepository(string mainConnectionString) : base(mainConnectionString)
        {
        }

        public bool IsDeleted(Guid id)
        {
            using (var connection = MainConnection)
            {
                // Dapper's QuerySingle throws unless exactly one row comes back, so an unknown id
                // raises an exception rather than returning false.
                return connection.QuerySingle<bool>("SELECT [isDeleted] FROM [Widget] WHERE [id] = @id", new { id });
            }
        }
    }

    public class Gadget : EntityBase
    {
        public string Name { get; set; }
    }

    public class GadgetRepository : DBEntityRepositoryBase<Gadget>
    {
    }

    [CacheAll]
    public class CachedGadgetRepository : DBEntityRepositoryBase<Gadget>
    {
    }

    public class Gizmo : EntityBase
    {
        public string Name { get; set; }

        /// <summary>
        /// Neither the Gizmos table nor any other fixture table has a Note, Label or Secret column.
        /// Every statement the repository builds must therefore leave these three properties out,
        /// or the Gizmo test fails.
        /// </summary>
        [NotDatabaseField]
        public string Note { get; set; }

        public string Label { get { return Name + "!"; } }

        public string Secret { set { } }
    }

    public class GizmoRepository : DBEntityRepositoryBase<Gizmo>
    {
        /// <summary>
        /// The default names would not match the fixture, which creates this table as [Gizmos] with
        /// an [ID] key.
        /// </summary>
        protected override string EntityTableName { get { return "Gizmos"; } }
        protected override string IdentityName { get { return "ID"; } }
        protected override bool UseNolock { get { return true; } }
    }

    [Collection("Database")]
    public class EntityRepositoryTests
    {
        readonly string _connectionString;
        readonly WidgetRepository _widgets = new WidgetRepository();
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test has its own user id and
        /// its own initialized repository.
        /// </summary>
        readonly Guid _user = Guid.NewGuid();

        public EntityRepositoryTests(DatabaseFixture database)
        {
            _connectionString = database.ConnectionString;
            _widgets.Initialize(_connectionString);
        }

        [Fact]
        public void CreateReadUpdateAndSoftDelete()
        {
            // The window starts one second early and ends one second late, so small clock and
            // datetime rounding differences still pass.
            DateTime start = DateTime.UtcNow.AddSeconds(-1);
            var widget = new Widget { Name = "Bolt", Category = "Parts", Size = 3, Active = true };
            _widgets.Create(widget, _user);

            Widget read = _widgets.GetByID(widget.ID);
            // Create fills in an ID when the widget has none.
            Assert.NotEqual(Guid.Empty, widget.ID);
            Assert.Equal(("Bolt", "Parts", 3, true), (read.Name, read.Category, read.Size, read.Active));
            Assert.Equal((_user, _user), (read.CreatedBy, read.LastSavedBy));
            Assert.InRange(read.CreatedDate, start, DateTime.UtcNow.AddSeconds(1));
            Assert.InRange(read.LastSavedDate, start, DateTime.UtcNow.AddSeconds(1));
            Assert.Contains(_widgets.GetAll(), w => w.ID == widget.ID);

            var given = new Widget { ID = Guid.NewGuid(), Name = "Given" };
            // The ID is copied before Create, so the lookup proves that Create kept a preset ID.
            Guid givenID = given.ID;
            _widgets.Create(given, _user);
            Assert.Equal("Given", _widgets.GetByID(givenID).Name);

            var editor = Guid.NewGuid();
            DateTime created = read.CreatedDate;
            read.Size = 4;
            read.CreatedBy = editor;
            // CreatedBy and CreatedDate are changed only on the object; the asserts below expect
            // the stored values to remain unchanged, while LastSavedBy becomes the editor.
            read.CreatedDate = new DateTime(2000, 1, 1);
            _widgets.Update(read, editor);
            Widget updated = _widgets.GetByID(widget.ID);
            Assert.Equal((4, editor), (updated.Size, updated.LastSavedBy));
            Assert.Equal((_user, created), (updated.CreatedBy, updated.CreatedDate));

            _widgets.DeleteByID(widget.ID, editor);
            // The row is hidden from GetByID and GetAll, yet it still exists with isDeleted set,
            // as IsDeleted shows.
            Assert.Null(_widgets.GetByID(widget.ID));
            Assert.DoesNotContain(_widgets.GetAll(), w => w.ID == widget.ID);
            Assert.True(new WidgetSqlRepository(_connectionString).IsDeleted(widget.ID));
        }

        [Fact]
        public void PatchChangesOnlyTheNamedProperties()
        {
            var widget = new Widget { Name = "Gear", Category = "Parts", Size = 1 };
            _widgets.Create(widget, _user);
            var patcher = Guid.NewGuid();

            // "size" matches Size regardless of case. The "isDeleted" entry has no effect, since
            // GetByID below still finds the row. The unknown name is skipped without an exception.
            _widgets.Patch(widget.ID, new Delta<Widget> { { "size", 7 }, { "isDeleted", true }, { "NoSuchProperty", 1 } }, patcher);

            Widget read = _widgets.GetByID(widget.ID);
            Assert.Equal(("Gear", "Parts", 7), (read.Name, read.Category, read.Size));
            Assert.Equal((_user, patcher), (read.CreatedBy, read.LastSavedBy));
        }

        [Fact]
        public void ArgumentsAreChecked()
        {
            Assert.Throws<ArgumentException>(() => _widgets.Patch(Guid.Empty, new Delta<Widget>(), _user));
            Assert.Throws<ArgumentNullException>(() => _widgets.Patch(Guid.NewGuid(), null, _user));
            Assert.Throws<ArgumentException>(() => _widgets.Patch(Guid.NewGuid(), new Delta<Widget>(), Guid.Empty));
            Assert.Throws<ArgumentNullException>(() => _widgets.Create(null, _user));
            Assert.Throws<ArgumentNullException>(() => _widgets.Update(null, _user));
        }

        [Fact]
        public void GetByCriteriaReturnsTheLiveRowsMatchingEveryCriterion()
        {
            // A fresh Guid as the category keeps rows from other tests on the shared table out of
            // the result.
            string category = Guid.NewGuid().ToString();
            var small = new Widget { Name = "A", Category = category, Size = 1 };
            var large = new Widget { Name = "B", Category = category, Size = 9 };
            var deleted = new Widget { Name = "C", Category = category, Size = 1 };
            foreach (Widget widget in new[] { small, large, deleted })
            {
                _widgets.Create(widget, _user);
            }
            _widgets.DeleteByID(deleted.ID, _user);

            // Criteria combine: only small has both this category and size 1, because deleted was
            // soft-deleted.
            List<Widget> found = _widgets.GetByCriteria(new Criteria<Widget> { { "Category", category }, { "size", 1 } });
            Assert.Equal(small.ID, Assert.Single(found).ID);
            // Calling GetByCriteria with no criteria, or with an empty set, returns every live
            // row.
            foreach (List<Widget> all in new[] { _widgets.GetByCriteria(), _widgets.GetByCriteria(new Criteria<Widget>()) })
            {
                Assert.Contains(all, w => w.ID == large.ID);
                Assert.DoesNotContain(all, w => w.ID == deleted.ID);
            }
        }

        [Fact]
        public void CacheAllRepositoryAnswersFromTheRowsLoadedInInitialize()
        {
            var gadgets = new GadgetRepository();
            gadgets.Initialize(_connectionString);
            var gadget = new Gadget { Name = "Lamp" };
            gadgets.Create(gadget, _user);

            var cached = new CachedGadgetRepository();
            cached.Initialize(_connectionString);
            using (var connection = new SqlConnection(_connectionString))
            {
                // This write goes around the repositories, so the cached instance keeps the name
                // it loaded in Initialize.
                connection.Execute("UPDATE [Gadget] SET [Name] = @name WHERE [id] = @id", new { id = gadget.ID, name = "Changed" });
            }

            Assert.Equal("Lamp", cached.GetByID(gadget.ID).Name);
            Assert.Contains(cached.GetAll(), g => g.ID == gadget.ID);
            // An ID missing from the cache returns null.
            Assert.Null(cached.GetByID(Guid.NewGuid()));

            // Writes through any repository of the type load the cache again.
            var added = new Gadget { Name = "Desk" };
            gadgets.Create(added, _user);
            Assert.Contains(cached.GetAll(), g => g.ID == added.ID);
            added.Name = "Chair";
            cached.Update(added, _user);
            Assert.Equal("Chair", cached.GetByID(added.ID).Name);
            gadgets.Patch(added.ID, new Delta<Gadget> { { "Name", "Stool" } }, _user);
            Assert.Equal("Stool", cached.GetByID(added.ID).Name);
            gadgets.DeleteByID(gadget.ID, _user);
            Assert.Null(cached.GetByID(gadget.ID));
            Assert.DoesNotContain(cached.GetAll(), g => g.ID == gadget.ID);
        }

        [Fact]
        public void OverriddenNamesAndSkippedPropertiesShapeEveryStatement()
        {
            var gizmos = new GizmoRepository();
            gizmos.Initialize(_connectionString);
            var gizmo = new Gizmo { Name = "Knob", Note = "not stored" };
            gizmos.Create(gizmo, _user);
            gizmo.Name = "Dial";
            gizmos.Update(gizmo, _user);
            gizmos.Patch(gizmo.ID, new Delta<Gizmo> { { "Note", "skipped" } }, _user);

            Gizmo read = gizmos.GetByID(gizmo.ID);
            Assert.Equal("Dial", read.Name);
            Assert.Null(read.Note);
            Assert.Contains(gizmos.GetByCriteria(new Criteria<Gizmo> { { "Name", "Dial" } }), g => g.ID == gizmo.ID);
            gizmos.DeleteByID(gizmo.ID, _user);
            Assert.DoesNotContain(gizmos.GetAll(), g => g.ID == gizmo.ID);
        }

        [Fact]
        public void HandWrittenRepositoryRunsItsOwnSqlOnANewConnectionEachTime()
        {
            var widget = new Widget { Name = "Nut" };
            _widgets.Create(widget, _user);
            var repository = new WidgetSqlRepository(_connectionString);

            Assert.False(repository.IsDeleted(widget.ID));
            _widgets.DeleteByID(widget.ID, _user);
            Assert.True(repository.IsDeleted(widget.ID));
        }
    }
}
