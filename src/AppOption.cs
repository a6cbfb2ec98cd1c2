namespace DW2WIN
{
    /// <summary>The ids of the options declared in CliArgs.Specs.</summary>
    internal enum AppOption
    {
        Nopause,
        Force,
        Check,
        Group,
        Archive,
        Configurations,
        ConfigurationPattern,
        Runconfig,
        IefDateiname,
        Customer,
        /// <summary>
        /// Its value is secret; traced arguments containing "password" are shown masked.
        /// </summary>
        Password,
        DwDocId
    }
}
