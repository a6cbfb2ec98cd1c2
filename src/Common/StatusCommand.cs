/*
 * Prints DW2WIN's local install state and returns a process exit code. It reads the HKLM settings
 * key and prints each listed value, showing the password only as set or missing. It then prints
 * the service's registry entry and the hourly, start and stop scheduled tasks, compares
 * STARTUPCHOICE with what it found and prints each mismatch. With Check set it also logs in to
 * DocuWare through PlatformClient with the registry values. The result is 0 only when the
 * arguments parse, no mismatch is found and any requested login works; otherwise it is 1.
 */
using DW2WIN.DocuWare;
using Microsoft.Win32;

namespace DW2WIN;

/// <summary>
/// The status command: local install state (registry without the password, service, scheduled
/// tasks, STARTUPCHOICE mismatches) and, with -k, a DocuWare login with the registry's credentials.
/// </summary>
internal static class StatusCommand
{
    private static readonly string[] RegistryValues = { "CUSTOMER", "USER", "URL", "ORG", "TRUSTEDUSER", "PARAMETER", "DATEINAME", "STARTUPCHOICE" };

    public static int Run(string[] args)
    {
        // A parse error returns 1 before the registry is read at all.
        ParsedCliArgs parsed = CliArgs.Parse(args);
        if (!string.IsNullOrWhiteSpace(parsed.Error))
        {
            Console.WriteLine("E=>" + parsed.Error);
            return 1;
        }

        using RegistryKey settings = Registry.LocalMachine.OpenSubKey(@"Software\taldavan\DW2WIN");
        // A missing key or missing value gives "", so absent and blank settings count alike below.
        // Values are trimmed, so " task " matches "task".
        string Value(string name) => settings?.GetValue(name)?.ToString().Trim() ?? "";

        Console.WriteLine(@"Registry HKLM\Software\taldavan\DW2WIN:");
        foreach (string name in RegistryValues)
        {
            Console.WriteLine($"  {name,-14}{(Value(name).Length == 0 ? "missing" : Value(name))}");
        }
        Console.WriteLine($"  {"PASSWORD",-14}{(Value("PASSWORD").Length == 0 ? "missing" : "set")}");

        using RegistryKey service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\DW2WIN");
        // The service counts as installed when its key under Services exists; nothing else about
        // it is checked.
        Console.WriteLine(service == null
            ? "Service DW2WIN: not installed"
            : $"Service DW2WIN: installed, ImagePath {service.GetValue("ImagePath")}, start type {StartType(service.GetValue("Start"))}");

        Console.WriteLine("Scheduled tasks:");
        // The three statuses are kept for the STARTUPCHOICE checks below.
        ScheduledTaskStatus hourly = ShowTask(ServiceTasks.HourlyTask);
        ScheduledTaskStatus start = ShowTask(ServiceTasks.StartTask);
        ScheduledTaskStatus stop = ShowTask(ServiceTasks.StopTask);

        var mismatches = new List<string>();
        string choice = Value("STARTUPCHOICE");
        // Without STARTUPCHOICE no rule applies, so the mismatch list stays empty.
        if (choice.Length == 0)
        {
            Console.WriteLine("STARTUPCHOICE not set: no check");
        }
        else if (choice.Equals("service", StringComparison.OrdinalIgnoreCase))
        {
            if (service == null)
                mismatches.Add("STARTUPCHOICE=service, but the service DW2WIN is not installed");
            // In service mode a missing or disabled hourly task passes; only an existing, enabled
            // one conflicts.
            if (hourly.Exists && hourly.Enabled)
                mismatches.Add(@"STARTUPCHOICE=service, but the hourly task \taldavan\DW2WIN is enabled too");
        }
        else if (choice.Equals("task", StringComparison.OrdinalIgnoreCase))
        {
            if (!hourly.Exists || !hourly.Enabled)
                mismatches.Add(@"STARTUPCHOICE=task, but the hourly task \taldavan\DW2WIN is missing or disabled");
            // Either service task alone, when it exists and is enabled, is enough for this
            // mismatch.
            if ((start.Exists && start.Enabled) || (stop.Exists && stop.Enabled))
                mismatches.Add("STARTUPCHOICE=task, but the service Start/Stop tasks are enabled");
        }
        else
        {
            // Any other value, for example "both", is itself reported as a mismatch.
            mismatches.Add($"STARTUPCHOICE={choice} is neither service nor task");
        }

        foreach (string mismatch in mismatches)
        {
            Console.WriteLine("MISMATCH: " + mismatch);
        }

        // The login runs only when Check is set; otherwise loginOk is true and only the mismatches
        // decide the result.
        bool loginOk = !parsed.Check || CheckLogin(Value("URL"), Value("ORG"), Value("USER"), Value("PASSWORD"), Value("TRUSTEDUSER"));
        // && binds before ?:, so a single mismatch or a failed login gives 1.
        return mismatches.Count == 0 && loginOk ? 0 : 1;
    }

    private static string StartType(object start)
    {
        // Start holds a registry number that is compared as text. 2 prints "automatic", an
        // unlisted 0 prints "0" and a missing value prints "unknown".
        switch (start?.ToString())
        {
            case "2": return "automatic";
            case "3": return "manual";
            case "4": return "disabled";
            default: return start?.ToString() ?? "unknown";
        }
    }

    private static ScheduledTaskStatus ShowTask(string task)
    {
        ScheduledTaskStatus status = ServiceTasks.Query(task);
        // When Exists is false, only the task name and the error text from Query are printed.
        Console.WriteLine(status.Exists
            ? $"  {status.Path}: {(status.Enabled ? "enabled" : "disabled")}, state {status.State}, next run {status.NextRun?.ToString() ?? "N/A"}, last run {status.LastRun?.ToString() ?? "N/A"}, last result {status.LastResult?.ToString() ?? "N/A"}"
            : $"  {task}: missing ({status.Error})");
        return status;
    }

    private static bool CheckLogin(string url, string org, string user, string password, string trustedUser)
    {
        try
        {
            // An empty TRUSTEDUSER gives a plain login. Otherwise USER logs in with the password,
            // and the TRUSTEDUSER value is passed as the user to act as.
            PlatformClient client = string.IsNullOrEmpty(trustedUser)
                ? new PlatformClient(url, org, user, password)
                : new PlatformClient(url, org, user, password, trustedUser);
            Console.WriteLine("DocuWare login OK: organization " + client.org.Name);
            client.CloseConnection();
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("DocuWare login failed: " + ex.Message);
            return false;
        }
    }
}
