/*
 * Marker attribute; Initialize caches every row for repository classes carrying it.
 */
using System;

namespace CaldeDor.Repositories.Dapper
{
    public class CacheAllAttribute : Attribute
    {
        public CacheAllAttribute() : base()
        { }
    }
}
