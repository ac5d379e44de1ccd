using System;

namespace CaldeDor.Repositories
{
    /// <summary>
    /// Marks an entity property that has no column, so no statement names it
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NotDatabaseFieldAttribute : Attribute
    {
    }
}
