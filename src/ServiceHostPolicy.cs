namespace DW2WIN
{
    /// <summary>Rules for a run hosted as a service.</summary>
    internal static class ServiceHostPolicy
    {
        /// <summary>True for what Tools.GetIEFParms returns after a DocuWare error.</summary>
        public static bool IsParameterTableLoadError(string result)
        {
            return result == "ERROR";
        }

        /// <summary>An interval that keeps a hosted service retrying.</summary>
        public static string ExportIntervalForHostWithoutConnection(string exportInterval)
        {
            return string.IsNullOrWhiteSpace(exportInterval) || exportInterval.Trim() == "0" ? "10" : exportInterval;
        }

        /// <summary>Never for a setup command, else when the service flag is set or the scheduler runs.</summary>
        public static bool ShouldSuppressProcessExit(bool suppressProcessExit, bool schedulerRunning, bool hasServiceSetupCommand)
        {
            return !hasServiceSetupCommand && (suppressProcessExit || schedulerRunning);
        }
    }

    /// <summary>Customer and organization for the log, before the credentials are loaded.</summary>
    internal static class LoggingContextPrimer
    {
        public static void Apply(ref string customer, ref string org, string mode, string runconfigCustomer, string registryCustomer, string registryOrg)
        {
            bool fromCommandline = mode.Equals("test", StringComparison.InvariantCultureIgnoreCase) ||
                                   mode.Equals("commandline", StringComparison.InvariantCultureIgnoreCase);
            if (fromCommandline && !string.IsNullOrWhiteSpace(runconfigCustomer))
                customer = runconfigCustomer.Trim();
            else if (!string.IsNullOrWhiteSpace(registryCustomer))
                customer = registryCustomer;

            if (!string.IsNullOrWhiteSpace(registryOrg))
                org = registryOrg;
        }
    }
}
