/*
 * Walks through the library against one database. A product repository is filled with three
 * products, then read, updated, patched, filtered by category and trimmed by a delete, with the
 * same user ID passed to every save. Three order messages then pass through a plain queue, which
 * is drained until Dequeue gives null. One message goes through a pending queue, where it counts
 * as pending after Dequeue until Delete is called. Product, OrderMessage and the three repository
 * subclasses at the bottom supply the entity, the queue item and the table names that the library
 * works on.
 */
using System;
using CaldeDor;
using CaldeDor.Repositories;
using CaldeDor.Repositories.Dapper;
using CaldeDor.Repositories.Queues.Dapper;

// One random ID is passed as the acting user to every Create, Update, Patch and DeleteByID below.
var user = Guid.NewGuid();
var products = new ProductRepository();
products.Initialize(DraririxConfig.ConnectionStrings.MainDB());

var pen = new Product { Name = "Pen", Category = "Office", Stock = 10 };
products.Create(pen, user);
products.Create(new Product { Name = "Desk", Category = "Furniture", Stock = 2 }, user);
products.Create(new Product { Name = "Paper", Category = "Office", Stock = 500 }, user);
Console.WriteLine("Created: " + pen.ID);
Console.WriteLine("GetByID: " + products.GetByID(pen.ID));
Print("GetAll", products.GetAll());

pen.Stock = 8;
products.Update(pen, user);
Console.WriteLine("Updated: " + products.GetByID(pen.ID));
products.Patch(pen.ID, new Delta<Product> { { "name", "Blue pen" } }, user);
Console.WriteLine("Patched: " + products.GetByID(pen.ID));
Print("Category Office", products.GetByCriteria(new Criteria<Product> { { "Category", "Office" } }));
products.DeleteByID(pen.ID, user);
Print("After deleting the pen", products.GetAll());

var orders = new OrderQueue();
for (int i = 1; i <= 3; i++)
{
    orders.Enqueue(new OrderMessage { Number = i, Product = "Paper" });
}
OrderMessage order;
// The assignment inside the condition keeps each dequeued message for the body, and the loop stops
// at the first null, which Dequeue gives for an empty queue.
while ((order = orders.Dequeue()) != null)
{
    Console.WriteLine("Dequeued order " + order.Number);
}
Console.WriteLine("Queue empty");

var tasks = new TaskQueue();
tasks.Enqueue(new OrderMessage { Number = 4, Product = "Desk" });
OrderMessage task = tasks.Dequeue();
Console.WriteLine("Pending: " + tasks.Pendings.Count + " (order " + task.Number + ")");
// OrderMessage overrides neither Equals nor GetHashCode, so an equality-based removal can match
// only this same instance that Dequeue returned; an equal copy would not match.
tasks.Delete(task);
Console.WriteLine("Pending after delete: " + tasks.Pendings.Count);

static void Print(string title, System.Collections.Generic.List<Product> list)
{
    Console.WriteLine(title + ":");
    list.ForEach(p => Console.WriteLine("  " + p));
}

/// <summary>
/// A product of the example's schema
/// </summary>
public class Product : EntityBase
{
    public string Name { get; set; }
    public string Category { get; set; }
    public int Stock { get; set; }

    public override string ToString()
    {
        // Print and the WriteLine calls show products through this text, so the pen reads "Pen
        // (Office, 10 in stock)" right after it is created, while a null from GetByID concatenates
        // to just the label.
        return Name + " (" + Category + ", " + Stock + " in stock)";
    }
}

/// <summary>
/// Repository of the Product table
/// </summary>
public class ProductRepository : DBEntityRepositoryBase<Product>
{
}

/// <summary>
/// An item of the example's queues
/// </summary>
public class OrderMessage
{
    public int Number { get; set; }
    public string Product { get; set; }
}

/// <summary>
/// Queue over the OrderQueue table
/// </summary>
public class OrderQueue : DBQueueRepositoryBase<OrderMessage>
{
    protected override string QueueTableName { get { return "OrderQueue"; } }
}

/// <summary>
/// Pending queue over the TaskQueue table
/// </summary>
public class TaskQueue : DBPendingQueueRepositoryBase<OrderMessage>
{
    protected override string QueueTableName { get { return "TaskQueue"; } }
}
