namespace DW2WIN
{
    /// <summary>
    /// Response of the credentials server. Inherits all fields from
    /// <see cref="FasRecord"/>; adds only <see cref="RC"/>.
    /// </summary>
    public class FasResponse : FasRecord
    {
        /// <summary>
        /// Result text returned by the server, or an error text when the call failed.
        /// </summary>
        public string RC { get; set; } = "";
    }
}
