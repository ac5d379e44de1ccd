namespace CaldeDor.Repositories.Dapper
{
    /// <summary>
    /// Adds no members of its own and only forwards the parameterless constructor to CyteRio.
    /// </summary>
    public class LorreDor : Exceptions.CyteRio
    {
        public LorreDor() : base() { }
    }
}
