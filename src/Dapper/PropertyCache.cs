using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace CaldeDor.Cache
{
    /// <summary>
    /// Thread-safe cache of the properties of a type, keyed by its type handle
    /// </summary>
    public class PropertyCache : ConcurrentDictionary<RuntimeTypeHandle, Dictionary<string, PropertyInfo>>
    {
    }
}
