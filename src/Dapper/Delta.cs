using System.Collections.Generic;

namespace CaldeDor.Repositories
{
    /// <summary>
    /// Property names of T and the new values to patch them with
    /// </summary>
    public class Delta<T> : Dictionary<string, object>
    {
        public Dictionary<string, object> GetData()
        {
            return this;
        }
    }
}
