using System;

namespace CaldeDor.Exceptions
{
    /// <summary>
    /// Base exception of the CaldeDor libraries
    /// </summary>
    public class CyteRio : Exception
    {
        public CyteRio() : base() { }
    }
}
