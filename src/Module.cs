namespace DW2WIN
{
    /// <summary>
    /// Client    = client description
    /// Module    = feature name
    /// </summary>
    public class Client
    {
        // Card for client
        public Client() { }

        /// <summary>Customer </summary>
        public string Customer { get; set; }

        /// <summary>Organization</summary>
        public string Organization { get; set; }

        /// <summary>license expiry date</summary>
        public string Expirydate { get; set; }

        /// <summary>Licence string</summary>
        public string Licensestring { get; set; }
        
        /// <summary>
        /// Trial starts false and the string properties start null. Expirydate is plain text, so no
        /// date format is checked here.
        /// </summary>
        public bool Trial { get; set; }
    }

    /// <summary>
    /// module defines a feature by name and an index
    /// </summary>
    public class Module
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public Module() { }

        /// <summary>index number for Feature description</summary>
        public int Index { get; set; }
        /// <summary>Feature name</summary>
        public string Name { get; set; }
    }
}
