/*
 * Prints the program's command-line help to the console and returns nothing, so it has no state
 * and calls can come in any order. DisplayUsage normalises the requested command and always writes
 * the same header first. An empty result leads to the general listing of commands, usage lines and
 * options. Anything else goes to DisplayCommandUsage, which matches the command against a fixed
 * set of names and prints that command's text, or an unknown-command notice.
 */
namespace DW2WIN;

// Centralised help: shows the overview, or contextual detail about a given
// command when one is supplied.
internal class ShowUsage
{
    /// <summary>
    /// The default of an empty string, and also null, leads to the general listing. Any non-blank
    /// value is treated as a command name to describe.
    /// </summary>
    public static void DisplayUsage(string command = "")
    {
        // Null becomes empty and surrounding whitespace is dropped, so " init " is handled the
        // same as "init".
        var cmd = (command ?? "").Trim();
        // Lower-casing with the invariant culture makes the match in DisplayCommandUsage
        // case-insensitive without culture-specific rules, so "INIT" becomes "init".
        if (cmd.Length > 0) cmd = cmd.ToLowerInvariant();
        // DisplayCommandUsage has no "help" case, so "help" is mapped to empty here. It then shows
        // the general listing instead of falling into the unknown-command branch.
        if (cmd == "help") cmd = "";

        // The blank line, program name and blank line are printed before the branch, so both the
        // general and the per-command output start with them.
        Console.WriteLine("");
        Console.WriteLine("DW2WIN");
        Console.WriteLine("");

        // Returning after the per-command text keeps the general listing from being appended below
        // it.
        if (cmd.Length > 0)
        {
            DisplayCommandUsage(cmd);
            return;
        }

        // These names should match the case labels in DisplayCommandUsage and the hard-coded list
        // in its default branch. Otherwise the general listing and the per-command help disagree.
        Console.WriteLine("Commands:");
        Console.WriteLine("  help");
        Console.WriteLine("  install-service");
        Console.WriteLine("  install-task");
        Console.WriteLine("  uninstall");
        Console.WriteLine("  start");
        Console.WriteLine("  stop");
        Console.WriteLine("  status");
        Console.WriteLine("  init");
        Console.WriteLine("");
        Console.WriteLine("Usage:");
        Console.WriteLine("  DW2WIN help");
        Console.WriteLine("  DW2WIN install-service");
        Console.WriteLine("  DW2WIN install-task");
        Console.WriteLine("  DW2WIN uninstall");
        Console.WriteLine("  DW2WIN start");
        Console.WriteLine("  DW2WIN stop");
        Console.WriteLine("  DW2WIN status [-k|--check]");
        Console.WriteLine("  DW2WIN init [-i|--iefdateiname=<name>] [-g|--group=<group>] [-a|--archive=<fileCabinet>] [-f|--force]");
        Console.WriteLine("");
        Console.WriteLine("Help for a single command:");
        Console.WriteLine("  DW2WIN help <command>");
        Console.WriteLine("  Example: DW2WIN help init");
        Console.WriteLine("");
        // These lines only describe option syntax as text. This class does not parse or check any
        // arguments.
        Console.WriteLine("Options use a long form (--name) and a short form (-x).");
        Console.WriteLine("Values may be given as --name=value or --name value (same for -x).");
        Console.WriteLine("");
        Console.WriteLine("Parameter document selection:");
        Console.WriteLine("  -i, --iefdateiname=<name>  Selects the parameter document by DATEINAME.");
        Console.WriteLine("");
        // The -s/-x, -r, -c, -p and -n options appear only in this general listing. No per-command
        // section repeats them.
        Console.WriteLine("Configuration selection (execution only):");
        Console.WriteLine("  -s, --configurations=<g1,g2>           Run only the listed config groups (comma/semicolon/pipe separated).");
        Console.WriteLine("  -x, --configurationPattern=<pattern>   Select configs by wildcard (*, ?) or regex (re:<regex>).");
        Console.WriteLine("");
        Console.WriteLine("Credential/settings source:");
        Console.WriteLine("  -r, --runconfig=<mode>              How login settings are loaded (default: registry).");
        Console.WriteLine("                                       Modes: registry, test, commandline");
        Console.WriteLine("  -r test -c <key>                    Load credentials from appsettings Customer section.");
        Console.WriteLine("");
        Console.WriteLine("Commandline credentials (optional; otherwise registry/service config is used):");
        Console.WriteLine("  -c, --customer=<customer>  Customer id for licensing.");
        Console.WriteLine("  -p, --password=<password>  DocuWare password (when not using stored credentials).");
        Console.WriteLine("");
        Console.WriteLine("Other:");
        Console.WriteLine("  -n, --nopause              Do not wait for keypress on exit.");
        Console.WriteLine("");
        // In the next literal, each doubled backslash prints as one backslash and \" prints a
        // quote. The output is therefore "C:\Path\DW2WIN.exe" --runconfig=registry
        // --configurations=DW2WIN.
        Console.WriteLine("Direct runs and the Windows service ImagePath accept the same arguments.");
        Console.WriteLine("Example service ImagePath:");
        Console.WriteLine("  \"C:\\Path\\DW2WIN.exe\" --runconfig=registry --configurations=DW2WIN");
    }

    /// <summary>
    /// Expects the trimmed, lower-cased, non-empty name produced by DisplayUsage. It is private, so
    /// DisplayUsage is its only entry point, and it prints nothing before the header that caller
    /// has already written.
    /// </summary>
    private static void DisplayCommandUsage(string cmd)
    {
        switch (cmd)
        {
            // "install" has no body of its own and falls through to the install-service text, so
            // it acts as an alias. It is not shown in the general listing or in the default
            // branch's list.
            case "install":
            case "install-service":
                Console.WriteLine("Command: install-service");
                Console.WriteLine("");
                Console.WriteLine("Installs DW2WIN as a Windows service (manual start) and the");
                // The doubled backslashes in this literal print as single ones, so the folder
                // appears as \taldavan\ in the output.
                Console.WriteLine("Monday-Friday Start/Stop tasks under \\taldavan\\ (created disabled).");
                Console.WriteLine("");
                Console.WriteLine("Usage:");
                Console.WriteLine("  DW2WIN install-service");
                break;

            case "install-task":
                Console.WriteLine("Command: install-task");
                Console.WriteLine("");
                // Same escaping as above: the task path prints as \taldavan\DW2WIN.
                Console.WriteLine("Creates \\taldavan\\DW2WIN (disabled), which runs DW2WIN.exe --nopause");
                Console.WriteLine("hourly Monday-Friday from 07:00 to 19:00 once the task is enabled.");
                Console.WriteLine("");
                Console.WriteLine("Usage:");
                Console.WriteLine("  DW2WIN install-task");
                break;

            case "uninstall":
                Console.WriteLine("Command: uninstall");
                Console.WriteLine("");
                Console.WriteLine("Uninstalls the DW2WIN Windows service.");
                Console.WriteLine("");
                Console.WriteLine("Usage:");
                Console.WriteLine("  DW2WIN uninstall");
                break;

            case "start":
                Console.WriteLine("Command: start");
                Console.WriteLine("");
                Console.WriteLine("Starts the DW2WIN Windows service.");
                Console.WriteLine("");
                Console.WriteLine("Usage:");
                Console.WriteLine("  DW2WIN start");
                break;

            case "stop":
                Console.WriteLine("Command: stop");
                Console.WriteLine("");
                Console.WriteLine("Stops the DW2WIN Windows service.");
                Console.WriteLine("");
                Console.WriteLine("Usage:");
                Console.WriteLine("  DW2WIN stop");
                break;

            // Only status and init describe their own options here. Status lists the long and
            // short check flag as separate usage lines.
            case "status":
                Console.WriteLine("Command: status");
                Console.WriteLine("");
                Console.WriteLine("Shows local install state: registry (no password), service,");
                Console.WriteLine("scheduled tasks, and STARTUPCHOICE mismatches.");
                Console.WriteLine("Does not start the service or run a transfer.");
                Console.WriteLine("");
                Console.WriteLine("Usage:");
                Console.WriteLine("  DW2WIN status");
                Console.WriteLine("  DW2WIN status --check");
                Console.WriteLine("  DW2WIN status -k");
                Console.WriteLine("");
                Console.WriteLine("  -k, --check   Also try a DocuWare login using registry credentials.");
                break;

            case "init":
                Console.WriteLine("Command: init");
                Console.WriteLine("");
                Console.WriteLine("Ensures the parameter document/table exists and appends any missing parameters.");
                Console.WriteLine("");
                Console.WriteLine("Usage:");
                Console.WriteLine("  DW2WIN init [-i|--iefdateiname=<name>] [-a|--archive=<fileCabinet>]");
                // The second usage line marks -g as required, because --force is only described
                // together with a group.
                Console.WriteLine("  DW2WIN init [-i|--iefdateiname=<name>] -g|--group=<group> [-a|--archive=<fileCabinet>] [-f|--force]");
                Console.WriteLine("");
                Console.WriteLine("Behavior:");
                // These three lines spell out how the group and force options combine. Without
                // --group, all groups are covered; with --group, only that group; and --force is
                // only described with a group.
                Console.WriteLine("  init (no --group)                    Append missing parameters for ALL existing config groups in the parameter table.");
                Console.WriteLine("  init --group=<group>                 Append missing parameters for that group (does not overwrite existing values).");
                Console.WriteLine("  init --group=<group> --force         Destructive overwrite (deletes all rows for the group). Prompts (y/N).");
                Console.WriteLine("");
                Console.WriteLine("Parameters:");
                Console.WriteLine("  -g, --group=<group>         Configuration group to initialize/update.");
                Console.WriteLine("                               For new configs use DW2WIN.<id> (example: DW2WIN.customerA).");
                Console.WriteLine("  -a, --archive=<fileCabinet> File cabinet to use for the group.");
                Console.WriteLine("                               Optional: if omitted, config will stay invalid until archive is provided.");
                Console.WriteLine("                               For IEF2WIN, missing archive defaults to Vars.iefArchive.");
                Console.WriteLine("  -f, --force                   Delete all parameter rows for that group and re-create defaults (requires confirmation).");
                Console.WriteLine("  -i, --iefdateiname=<name>   Select parameter document by DATEINAME.");
                break;

            // Reached for every name not matched above. The echoed name is the already lower-cased
            // value, so "Foo" is shown as "foo".
            default:
                Console.WriteLine("Unknown command: " + cmd);
                Console.WriteLine("");
                Console.WriteLine("Available commands:");
                // This list is hard-coded separately from the general listing and omits the
                // "install" alias. It needs updating whenever a case is added or removed.
                Console.WriteLine("  help, install-service, install-task, uninstall, start, stop, status, init");
                Console.WriteLine("");
                Console.WriteLine("Usage:");
                Console.WriteLine("  DW2WIN help");
                Console.WriteLine("  DW2WIN help <command>");
                break;
        }
    }
}
