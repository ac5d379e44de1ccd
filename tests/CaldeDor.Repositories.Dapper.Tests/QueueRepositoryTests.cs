/*
 * Checks the queue repositories against the fixture's queue tables, one table per queue class, so
 * tests do not share items. Ordinary queues return items oldest first and then null. The pending
 * queue also remembers what it handed out until it is deleted. The object repository can reach a
 * queue through its table or through its procedures.
 */
using System;
using CaldeDor.Repositories.Queues;
using CaldeDor.Repositories.Queues.Dapper;
using Xunit;

namespace CaldeDor.Repositories.Dapper.Tests
{
    public class Mail
    {
        public string To { get; set; }
    }

    /// <summary>
    /// Uses the Orders table that the fixture created together with its Orders_Create and
    /// Orders_Get procedures.
    /// </summary>
    public class OrderQueue : DBQueueRepositoryBase<Mail>
    {
        public OrderQueue(string connectionString) : base(connectionString)
        {
        }

        protected override string QueueTableName { get { return "Orders"; } }
    }

    public class TaskQueue : DBPendingQueueRepositoryBase<Mail>
    {
        public TaskQueue(string connectionString) : base(connectionString)
        {
        }

        protected override string QueueTableName { get { return "Tasks"; } }
    }

    /// <summary>
    /// Finds its connection string through the settings
    /// </summary>
    public class MailQueue : DBQueueRepositoryBase<Mail>
    {
        protected override string QueueTableName { get { return "Mails"; } }
    }

    [Collection("Database")]
    public class QueueRepositoryTests
    {
        readonly string _connectionString;

        public QueueRepositoryTests(DatabaseFixture database)
        {
            _connectionString = database.ConnectionString;
        }

        [Fact]
        public void QueueHandsItemsBackOldestFirstThenNull()
        {
            var queue = new OrderQueue(_connectionString);
            queue.Enqueue(new Mail { To = "first" });
            queue.Enqueue(new Mail { To = "second" });

            Assert.Equal("first", queue.Dequeue().To);
            Assert.Equal("second", queue.Dequeue().To);
            // Once the queue is empty, Dequeue returns null instead of throwing.
            Assert.Null(queue.Dequeue());
        }

        [Fact]
        public void PendingQueueKeepsAnItemUntilItIsDeleted()
        {
            var queue = new TaskQueue(_connectionString);
            queue.Enqueue(new Mail { To = "pending" });

            Mail mail = queue.Dequeue();
            Assert.Equal("pending", mail.To);
            // Assert.Same checks reference identity: Pendings holds the very object that Dequeue
            // returned.
            Assert.Same(mail, Assert.Single(queue.Pendings));
            queue.Delete(mail);
            Assert.Empty(queue.Pendings);
            // Dequeue on an empty queue adds nothing to Pendings.
            Assert.Null(queue.Dequeue());
            Assert.Empty(queue.Pendings);
        }

        [Fact]
        public void QueueObjectRepositoryWorksOnATableOrOnItsProcedures()
        {
            var byTable = new DBQueueObjectRepository<BasicQueueObject>(_connectionString, "Jobs");
            // Both instances reach the same Jobs table. One names the table directly, the other
            // names the fixture's two procedures.
            var byProcedures = new DBQueueObjectRepository<BasicQueueObject>(_connectionString, "Jobs_Create", "Jobs_Get");

            byTable.Create(new BasicQueueObject { Content = "job" });
            Assert.Equal("job", byProcedures.Get());
            // Get through the procedure already removed the only row, so the table route finds
            // nothing.
            Assert.Null(byTable.Get());
        }

        [Fact]
        public void QueueObjectRepositoryRefusesNullOrEmptyArguments()
        {
            // Assert.Throws requires the exact type, so a null argument must raise
            // ArgumentException itself, not a subclass such as ArgumentNullException.
            Assert.Throws<ArgumentException>(() => new DBQueueObjectRepository<BasicQueueObject>(null, "Jobs"));
            Assert.Throws<ArgumentException>(() => new DBQueueObjectRepository<BasicQueueObject>(_connectionString, ""));
            Assert.Throws<ArgumentException>(() => new DBQueueObjectRepository<BasicQueueObject>("", "Jobs_Create", "Jobs_Get"));
            Assert.Throws<ArgumentException>(() => new DBQueueObjectRepository<BasicQueueObject>(_connectionString, null, "Jobs_Get"));
            Assert.Throws<ArgumentException>(() => new DBQueueObjectRepository<BasicQueueObject>(_connectionString, "Jobs_Create", ""));
        }

        [Fact]
        public void ParameterlessConstructorsReadMainDBFromTheConfigFile()
        {
            var queue = new MailQueue();
            queue.Enqueue(new Mail { To = "settings" });

            Assert.Equal("settings", queue.Dequeue().To);
            // The item enqueued above has already been dequeued, so Mails is empty and Get returns
            // null.
            Assert.Null(new DBQueueObjectRepository<PendingQueueObject>("Mails").Get());
        }
    }
}
