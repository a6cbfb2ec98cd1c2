using System.Linq;
using System.Reflection;

namespace DW2WIN
{
    /// <summary>
    /// The displayed version of this binary: the assembly's informational
    /// version without build metadata, or else the assembly version.
    /// </summary>
    internal static class AppVersion
    {
        private static string ReadInformationalVersion()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();

            string? informational = assembly
                .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
                .Cast<AssemblyInformationalVersionAttribute>()
                .FirstOrDefault()?.InformationalVersion;

            if (!string.IsNullOrWhiteSpace(informational))
            {
                // A value such as "2.1.0+abc" is shown as "2.1.0"; a value with no '+' is returned
                // whole.
                int plusAt = informational.IndexOf('+');  // Strip Git commit hash
                return plusAt < 0 ? informational : informational.Substring(0, plusAt);
            }

            // Used only when the informational version is missing or blank; "0.0.0" if the
            // assembly version is absent too.
            return assembly.GetName().Version?.ToString() ?? "0.0.0";
        }

        public static string Current { get; } = ReadInformationalVersion();
    }
}
