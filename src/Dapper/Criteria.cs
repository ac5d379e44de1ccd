using System.Collections.Generic;

namespace CaldeDor.Repositories
{
    /// <summary>
    /// Property names of T and the values that they must equal
    /// </summary>
    public class Criteria<T> : Dictionary<string, object>
    {
        public Dictionary<string, object> GetData()
        {
            return this;
        }
    }
}
