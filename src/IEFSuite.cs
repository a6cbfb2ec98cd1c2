using System;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using DocuWare.Platform.ServerClient;
using Microsoft.Win32;
using Microsoft.Extensions.Configuration;
using DocuWare.WebIntegration;
using RestSharp;
using Topshelf;
using System.Windows.Forms;
using Quartz;
using System.Text.RegularExpressions;
using Serilog;

namespace DW2WIN
{
    class IEFSuite
    {
        /// <summary>
        /// Fallback license service address; Main uses it whenever configuration supplies no
        /// LicenseUrl.
        /// </summary>
        private const string taldavanURL = "https://services2.taldavan.example";
        private const string taldavanSeq = "https://seq.taldavan.example";
        public static List<KeyValuePair<string, string>> semaphores = new List<KeyValuePair<string, string>>();
        public static List<string> semaphorelist = new List<string>();
        public static Encoding encoding = Encoding.GetEncoding(1252);

        /// <summary>
        /// Copy of Vars.trace taken when this type is initialized; Main's trace checks read this
        /// copy, while the other methods here read Vars.trace directly, so a later change to
        /// Vars.trace is seen only by the latter.
        /// </summary>
        private static bool trace = Vars.trace;

        /// <summary>
        /// licenseURL comes from the LicenseUrl configuration key; userName and userPassword are
        /// filled by GetLoginDataFromRegistry, GetLoginDataFromAppsettings or
        /// GetLoginDataFromServer through ConfigCheck and are then used by ConnectToDocuWare.
        /// </summary>
        private static string licenseURL = "";
        private static string userName = "";
        private static string userPassword = "";
        /// <summary>
        /// Name of the file cabinet holding the parameter document; Main and
        /// EnsureDocuWareConnectionForScheduledJob resolve it through GetFileCabinet.
        /// </summary>
        private static string fileCabinetName = "IEF";
        /// <summary>
        /// Main sets this to de-DE when it is still empty.
        /// </summary>
        private static string language = "";
        public static BelegtransferSettings belegtransfersettings = new BelegtransferSettings();

        /// <summary>
        /// Effective arguments saved by Main after ResolveEffectiveArgs. QuitProgram reads
        /// argparms.Length, so this must be set before any path reaches QuitProgram.
        /// ShouldSuppressProcessExit reuses it to detect setup commands.
        /// </summary>
        public static string[] argparms = null;
        /// <summary>
        /// Serializes trigger replacement in TryRescheduleTriggerIfNeeded when several scheduler
        /// threads call it at the same time.
        /// </summary>
        private static readonly object triggerRescheduleLock = new object();
        /// <summary>
        /// Set only by TrySetRunConfigMode after a valid --runconfig value. Main uses it so that
        /// command-line credentials switch the mode to commandline only when no mode was chosen
        /// explicitly.
        /// </summary>
        private static bool runConfigSpecified = false;
        private const string REG_KEY_IMAGE_PATH = "ImagePath";

        /// <summary>
        /// Builds the lookup key for globalParameterKeys. For example, ("GLOBAL", "exportInterval")
        /// gives "GLOBAL|exportInterval". A null group or parm becomes an empty part, so (null,
        /// "x") gives "|x".
        /// </summary>
        private static string GlobalKey(string group, string parm)
        {
            return (group ?? "") + "|" + (parm ?? "");
        }

        /// <summary>
        /// Rows that LoadGlobalSettings strips from Vars.iefParms after reading the interval. The
        /// comparer ignores case, so a row written as global/EXPORTINTERVAL is removed too.
        /// </summary>
        private static readonly HashSet<string> globalParameterKeys = new(StringComparer.InvariantCultureIgnoreCase)
        {
            GlobalKey("GLOBAL", "exportInterval"),
            GlobalKey("IEF2WIN", "exportInterval")
        };

        /// <summary>
        /// Reads ImagePath from the DW2WIN service registry key (same string the service control manager uses).
        /// </summary>
        private static string GetServiceImagePath()
        {
            // Each OpenSubKey step is null-propagated, so a missing key at any level gives an
            // empty string. The catch turns registry exceptions, such as missing read rights, into
            // the same empty result, which ParseArgsFromImagePath treats as no arguments.
            try
            {
                using RegistryKey system = Registry.LocalMachine.OpenSubKey("System");
                using RegistryKey cc = system?.OpenSubKey("CurrentControlSet");
                using RegistryKey services = cc?.OpenSubKey("Services");
                using RegistryKey dw = services?.OpenSubKey("DW2WIN");
                return dw?.GetValue(REG_KEY_IMAGE_PATH)?.ToString() ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Splits ImagePath into tokens: exe path (optionally quoted) followed by command-line arguments.
        /// Used to recover arguments that the service control manager may omit when running an exe directly.
        /// </summary>
        private static IEnumerable<string> ParseArgsFromImagePath(string imagePath)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(imagePath))
                return result;

            imagePath = imagePath.Trim();

            int argsStart = 0;
            // A quoted executable path ends at the next quote, and everything after it is
            // arguments. Without a closing quote the path cannot be delimited, so no arguments are
            // returned. Example: "C:\Program Files\DW2WIN\DW2WIN.exe" run --nopause leaves rest =
            // run --nopause.
            if (imagePath.StartsWith("\"", StringComparison.Ordinal))
            {
                int endQuote = imagePath.IndexOf('"', 1);
                if (endQuote < 0)
                    return result;
                argsStart = endQuote + 1;
            }
            else
            {
                // An unquoted path ends after the first ".exe" followed by a word boundary,
                // matched without case. When no ".exe" is found, argsStart stays 0 and the whole
                // string, path included, is tokenized as arguments. Example: C:\dw\DW2WIN.EXE
                // install-service gives rest = install-service.
                var exeMatch = Regex.Match(imagePath, @"\.exe\b", RegexOptions.IgnoreCase);
                if (exeMatch.Success)
                    argsStart = exeMatch.Index + exeMatch.Length;
            }

            string rest = argsStart < imagePath.Length ? imagePath.Substring(argsStart).Trim() : "";
            if (string.IsNullOrWhiteSpace(rest))
                return result;

            // Each match is either a double-quoted run (group 1, quotes dropped) or a run of
            // non-space characters (group 2), each preceded by the start or by whitespace.
            // Example: run "--customer=A B" yields run and --customer=A B. Quotes inside a token
            // are not treated specially, so --customer="A B" splits into --customer="A and B".
            foreach (Match m in Regex.Matches(rest, @"(?:^|\s)(?:""([^""]*)""|(\S+))"))
            {
                // An empty quoted pair ("") leaves both groups empty and is dropped by the blank
                // check below.
                string val = !string.IsNullOrEmpty(m.Groups[1].Value) ? m.Groups[1].Value : m.Groups[2].Value;
                if (!string.IsNullOrWhiteSpace(val))
                    result.Add(val.Trim());
            }

            return result;
        }

        private static string[] ResolveEffectiveArgs(string[] mainArgs)
        {
            // Passes the caller's arguments, together with those recovered from the service
            // ImagePath, to CliArgs.MergeWithDefaults, which decides how the two sets combine.
            // Main runs this first so that STATUS, HELP and setup detection all see the merged
            // list.
            return CliArgs.MergeWithDefaults(mainArgs, ParseArgsFromImagePath(GetServiceImagePath()));
        }

        /// <summary>
        /// Decides whether a single token belongs to the application rather than to Topshelf. That
        /// covers blank tokens, INIT, INSTALL-TASK and STATUS in any case, and anything
        /// CliArgs.TryConsume accepts when given only that one token. BuildTopshelfCommandLine
        /// drops every token for which this returns true.
        /// </summary>
        private static bool IsApplicationOnlyArg(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return true;
            raw = raw.Trim();
            if (raw.Equals("INIT", StringComparison.InvariantCultureIgnoreCase) ||
                raw.Equals("INSTALL-TASK", StringComparison.InvariantCultureIgnoreCase) ||
                raw.Equals("STATUS", StringComparison.InvariantCultureIgnoreCase))
                return true;

            string[] one = { raw };
            int idx = 0;
            if (CliArgs.TryConsume(one, ref idx, out _, out _, out _))
                return true;

            return false;
        }

        /// <summary>
        /// Returns the first non-blank argument, trimmed; leading blank entries are skipped, and a
        /// null or all-blank array gives "". Command detection uses only this token, so a command
        /// placed after an option is not seen here; CliArgs.FindMisplacedSetupCommand reports that
        /// case in Main.
        /// </summary>
        private static string FirstArg(string[] args)
        {
            if (args == null)
                return "";
            foreach (string raw in args)
            {
                if (!string.IsNullOrWhiteSpace(raw))
                    return raw.Trim();
            }
            return "";
        }

        /// <summary>
        /// STATUS is recognized only as the first non-blank argument, in any case.
        /// </summary>
        private static bool IsStatusCommand(string[] args)
        {
            return FirstArg(args).Equals("STATUS", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsServiceSetupCommand(string arg)
        {
            return CliArgs.IsSetupCommand(arg);
        }

        /// <summary>
        /// Returns the first argument upper-cased when CliArgs.IsSetupCommand accepts it, otherwise
        /// "". The upper-casing lets Main's switch match install-service, Install-Service and
        /// similar spellings against "INSTALL-SERVICE".
        /// </summary>
        private static string FindServiceSetupCommand(string[] args)
        {
            string arg = FirstArg(args);
            return IsServiceSetupCommand(arg) ? arg.ToUpperInvariant() : "";
        }

        /// <summary>
        /// Main skips the mandatory credential check when this is true, and
        /// ShouldSuppressProcessExit passes it on to ServiceHostPolicy.
        /// </summary>
        private static bool HasServiceSetupCommand(string[] args)
        {
            return FindServiceSetupCommand(args).Length > 0;
        }

        /// <summary>
        /// Reads CUSTOMER and ORG from the DW2WIN registry key, but only in registry mode and
        /// before the full credential load. It hands them, with the command-line customer, to
        /// LoggingContextPrimer.Apply, which receives Vars.customer and Vars.organizationName by
        /// reference. Registry errors are swallowed and leave both registry values empty.
        /// </summary>
        private static void TryPrimeCustomerForLogging()
        {
            string fromReg = "";
            string org = "";
            if (Vars.runconfig.mode.Equals("registry", StringComparison.InvariantCultureIgnoreCase))
            {
                try
                {
                    using RegistryKey software = Registry.LocalMachine.OpenSubKey("Software", false);
                    using RegistryKey taldavan = software?.OpenSubKey("taldavan");
                    using RegistryKey dw2win = taldavan?.OpenSubKey("DW2WIN");
                    object c = dw2win?.GetValue("CUSTOMER");
                    if (c != null)
                        fromReg = c.ToString().Trim();
                    object o = dw2win?.GetValue("ORG");
                    if (o != null)
                        org = o.ToString().Trim();
                }
                catch
                {
                }
            }

            // Seq/logs must include CUSTOMER/ORG before appsettings or credential-server lookups.
            LoggingContextPrimer.Apply(ref Vars.customer, ref Vars.organizationName, Vars.runconfig.mode, Vars.runconfig.customer, fromReg, org);
        }

        /// <summary>
        /// Quotes a token for the Topshelf command line only when it contains a space or tab,
        /// escaping inner double quotes with a backslash. Example: C:\My Dir becomes "C:\My Dir",
        /// and a"b c becomes "a\"b c"; a"b without whitespace stays as it is.
        /// </summary>
        private static string QuoteCommandLineArg(string arg)
        {
            if (arg.IndexOfAny(new[] { ' ', '\t' }) < 0)
                return arg;

            return "\"" + arg.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Replaces the value of any argument whose text contains "password" (any case) before
        /// trace logging, so --password=secret becomes --password=***. An argument without '=' is
        /// returned unchanged.
        /// </summary>
        private static string MaskSecretArg(string arg)
        {
            if (arg == null || arg.IndexOf("password", StringComparison.OrdinalIgnoreCase) < 0)
                return arg;

            int eq = arg.IndexOf('=');
            return eq < 0 ? arg : arg.Substring(0, eq + 1) + "***";
        }

        /// <summary>
        /// Topshelf only needs the service command (run/install/etc.); application options are removed.
        /// </summary>
        private static string BuildTopshelfCommandLine()
        {
            // Reads the raw process command line rather than Main's merged args, so arguments
            // recovered from ImagePath are not forwarded to Topshelf. Index 0 is the executable
            // path and is skipped.
            string[] parser = Environment.GetCommandLineArgs();
            var cmd = new List<string>();
            if (parser != null)
            {
                for (int j = 1; j < parser.Length; j++)
                {
                    string raw = parser[j];
                    // install-service is translated to Topshelf's own install verb.
                    if (raw.Equals("install-service", StringComparison.OrdinalIgnoreCase))
                    {
                        cmd.Add("install");
                        continue;
                    }

                    int next = j;
                    // When CliArgs.TryConsume recognizes an application option starting at j, j
                    // jumps to the index it reports. Every token it consumed, for example an
                    // option and a separate value, is therefore left out of the Topshelf command
                    // line.
                    if (CliArgs.TryConsume(parser, ref next, out _, out _, out _))
                    {
                        j = next;
                        continue;
                    }

                    if (IsApplicationOnlyArg(raw))
                        continue;

                    cmd.Add(raw);
                }
            }

            // With nothing left for Topshelf, its run verb is used. Example: DW2WIN.exe
            // install-service --nopause gives "install", and DW2WIN.exe --runconfig=test
            // --customer=A gives "run" if CliArgs.TryConsume accepts both options.
            if (cmd.Count == 0)
                return "run";

            return string.Join(" ", cmd.Select(QuoteCommandLineArg));
        }

        /// <summary>
        /// Applies only to init runs. --archive or --force without --group ends the run with code
        /// 1. A given group is replaced by its normalized form from TryNormalizeInitGroupName, so
        /// the later init steps see the DW2WIN.&lt;id&gt; spelling; for example, customerA becomes
        /// DW2WIN.customerA.
        /// </summary>
        private static void ValidateInitArgs()
        {
            if (!Vars.init)
                return;

            bool optionsWithoutGroup = string.IsNullOrWhiteSpace(Vars.initArgs.Group) &&
                (!string.IsNullOrWhiteSpace(Vars.initArgs.Archive) || Vars.initArgs.Force);
            if (optionsWithoutGroup)
            {
                Tools.WriteLog("E=>init: --archive/--force require --group=<group>", "E");
                QuitProgram(1);
            }

            if (!string.IsNullOrWhiteSpace(Vars.initArgs.Group))
            {
                if (!TryNormalizeInitGroupName(Vars.initArgs.Group, out string normalized, out string error))
                {
                    Tools.WriteLog("E=>init: " + error, "E");
                    QuitProgram(1);
                }
                Vars.initArgs.Group = normalized;
            }
        }

        /// <summary>
        /// Resets every argument-derived field first, so values from an earlier call do not leak
        /// into this one, then copies the fields parsed by CliArgs.Parse into Vars. A parse error
        /// or an invalid --runconfig value ends the run with code 1. The return value tells Main
        /// whether credentials appeared on the command line.
        /// </summary>
        private static bool ParseApplicationArgs(string[] args)
        {
            Vars.initArgs = Vars.initArgs ?? new InitArgs();
            Vars.initArgs.Group = "";
            Vars.initArgs.Archive = "";
            Vars.initArgs.Force = false;
            Vars.configurations = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            Vars.configurationPattern = "";
            Vars.runconfig.mode = "registry";
            Vars.runconfig.customer = "";
            Vars.runconfig.password = "";
            runConfigSpecified = false;
            Vars.runconfig.nopause = false;
            Vars.init = false;

            ParsedCliArgs parsed = CliArgs.Parse(args);
            if (!string.IsNullOrWhiteSpace(parsed.Error))
            {
                Tools.WriteLog("E=>" + parsed.Error, "E");
                QuitProgram(1);
            }

            Vars.init = parsed.Init;
            Vars.runconfig.nopause = parsed.Nopause;
            Vars.initArgs.Force = parsed.Force;
            Vars.initArgs.Group = parsed.Group;
            Vars.initArgs.Archive = parsed.Archive;
            Vars.configurationPattern = parsed.ConfigurationPattern;
            Vars.runconfig.customer = parsed.Customer;
            Vars.runconfig.password = parsed.Password;
            Vars.DwDocId = parsed.DwDocId;
            AddConfigurationNames(parsed.Configurations);

            // The parameter document name is stored upper-cased. GetLoginDataFromRegistry fills
            // IEFDATEINAME from the registry only when it is still blank here, so the command line
            // takes precedence.
            if (!string.IsNullOrWhiteSpace(parsed.IefDateiname))
            {
                Vars.IEFDATEINAME = parsed.IefDateiname.ToUpperInvariant();
            }

            if (parsed.RunconfigSpecified)
            {
                if (!TrySetRunConfigMode(parsed.Runconfig, out string error))
                {
                    Tools.WriteLog("E=>" + error, "E");
                    QuitProgram(1);
                }
            }

            ValidateInitArgs();
            return parsed.HasCommandlineCredentials;
        }

        /// <summary>
        /// Splits a --configurations value on comma, semicolon or pipe and adds the trimmed names
        /// to the case-insensitive Vars.configurations set. Example: "DW2WIN.A; DW2WIN.B|dw2win.a"
        /// yields two entries, DW2WIN.A and DW2WIN.B, because the third repeats the first apart
        /// from case.
        /// </summary>
        private static void AddConfigurationNames(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return;

            foreach (string part in value.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = (part ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(name))
                {
                    Vars.configurations.Add(name);
                }
            }
        }

        /// <summary>
        /// Refreshes Vars.exportinterval from the parameter table for scheduling, first creating a
        /// token-based platform client if none exists. On a load error, or when no rows are present
        /// outside init, the current interval is kept. In init with an empty table, the parameter
        /// document is created and the interval is read again. Exceptions are logged and also leave
        /// the interval unchanged.
        /// </summary>
        internal static void LoadGlobalSettingsForScheduling()
        {
            try
            {
                if (Vars.platformClient == null)
                {
                    Vars.platformClient = new DocuWare.PlatformClient(Vars.DocuWareServerUrl, Vars.Token);
                }

                // The text returned by Tools.GetIEFParms is checked for a load error before
                // Vars.iefParms is consulted.
                string ief = Tools.GetIEFParms();
                if (ServiceHostPolicy.IsParameterTableLoadError(ief))
                    return;

                if (Vars.iefParms == null || Vars.iefParms.Count == 0)
                {
                    if (Vars.init)
                    {
                        CreateParametersDocument();
                        Vars.exportinterval = GetExportIntervalFromParameterTable();
                    }
                    return;
                }

                Vars.exportinterval = GetExportIntervalFromParameterTable();
            }
            catch (Exception ex)
            {
                Tools.WriteLog("E=>Error reading exportinterval for scheduling: " + ex.Message, "E");
            }
        }

        private static async Task Main(string[] args)
        {
            // On .NET Core, the code page 1252 encoding this program uses is available only after
            // CodePagesEncodingProvider is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Windows services start with the system directory as their working directory.
            // Switching to the executable's folder makes relative paths such as ief_lasterror.html
            // resolve beside the program.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            Vars.Imagepath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Argument resolution comes first, so every later check, including STATUS and
            // service-setup detection, sees arguments stored in the service ImagePath.
            args = ResolveEffectiveArgs(args);

            // STATUS is handled before configuration and logging are set up, and the process exits
            // with the code StatusCommand.Run returns.
            if (IsStatusCommand(args))
            {
                Environment.Exit(StatusCommand.Run(args));
            }
            else if (!Environment.UserInteractive && Environment.OSVersion.Platform == PlatformID.Win32NT && !HasServiceSetupCommand(args))
            {
                // Windows services launch without an interactive console. Apply the policy before
                // any registry/config/DocuWare checks so missing operational settings cannot crash
                // a service start. Interactive debug and install/uninstall runs still use Environment.Exit.
                Vars.suppressProcessExit = true;
            }

            // Reads configuration through Builder. CredentialsUrl replaces Vars.CredentialsUrl
            // only when it is non-blank, so the existing value is kept otherwise. Serilog is
            // configured from the same configuration.
            var builder = new Builder();
            IConfiguration config = builder.Config();
            licenseURL = config["LicenseUrl"] ?? "";
            if (!string.IsNullOrWhiteSpace(config["CredentialsUrl"])) Vars.CredentialsUrl = config["CredentialsUrl"];
            Vars.CredentialsUser = config["CredentialsUser"] ?? "";
            Vars.CredentialsPassword = config["CredentialsPassword"] ?? "";
            Log.Logger = new LoggerConfiguration()
                .ReadFrom.Configuration(config)
                .CreateLogger();

            // From here on argparms is set, which QuitProgram and ShouldSuppressProcessExit depend
            // on.
            argparms = args;
            Vars.emailSubject = $"DW2WIN {AppVersion.Current}";

            bool nolicense = false;

            // A setup command must be the first argument. When CliArgs finds one elsewhere, the
            // run ends with code 1.
            string misplacedSetupCommand = CliArgs.FindMisplacedSetupCommand(args);
            if (misplacedSetupCommand != null)
            {
                Tools.WriteLog("E=>Command '" + misplacedSetupCommand + "' must be the first argument (before options).", "E");
                QuitProgram(1);
            }

            bool hasCommandlineCredentials = ParseApplicationArgs(args);
            // Mode resolution. --runconfig=test needs --customer. --customer=A --password=x
            // without --runconfig switches the default registry mode to commandline. Both that
            // implicit switch and an explicit commandline mode need a customer and a password;
            // without them the run ends with code 1 and no specific error message.
            if (Vars.runconfig.mode.Equals("test", StringComparison.InvariantCultureIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(Vars.runconfig.customer))
                {
                    Tools.WriteLog("E=>--runconfig=test requires --customer=<appsettings-customer-key>", "E");
                    QuitProgram(1);
                }
            }
            else if (!runConfigSpecified && hasCommandlineCredentials)
            {
                if (Vars.runconfig.customer == "" || Vars.runconfig.password == "")
                {
                    QuitProgram(1);
                }
                Vars.runconfig.mode = "commandline";
            }
            else if (Vars.runconfig.mode.Equals("commandline", StringComparison.InvariantCultureIgnoreCase))
            {
                if (Vars.runconfig.customer == "" || Vars.runconfig.password == "")
                {
                    QuitProgram(1);
                }
            }

            int rc = 0;

            Vars.DWUserCredentials = new global::DocuWare.WebIntegration.UserCredentials(userName, userPassword);

            try
            {
                // Logs go to the user temp folder, and Vars.logFileRoot below is built from this
                // path.
                string tmpdir = Path.GetTempPath();
                Vars.logdir = tmpdir;
                if (string.IsNullOrEmpty(language))
                {
                    language = "de-DE";
                }

                bool setupParms = false;

                // HELP as the first argument shows usage and exits with 0. The token after HELP
                // selects the topic unless it starts with "-". For example, HELP init shows the
                // init topic, while HELP --nopause falls back to general usage.
                if (FirstArg(args).Equals("HELP", StringComparison.OrdinalIgnoreCase))
                {
                    string helpCommand = "";
                    for (int i = 0; i < args.Length; i++)
                    {
                        if (args[i] != null && args[i].Equals("HELP", StringComparison.OrdinalIgnoreCase))
                        {
                            helpCommand = (i + 1 < args.Length ? args[i + 1] : "") ?? "";
                            if (!helpCommand.StartsWith("-", StringComparison.Ordinal))
                            {
                                break;
                            }
                            helpCommand = "";
                            break;
                        }
                    }
                    ShowUsage.DisplayUsage(helpCommand);
                    QuitProgram(0);
                }

                // Customer and organization are primed before ConfigCheck, so log entries written
                // during credential loading already carry them.
                TryPrimeCustomerForLogging();
                ShowRunModus(args);
                // Credentials are mandatory for normal runs; setup commands skip this check.
                if (!HasServiceSetupCommand(args))
                {
                    rc = ConfigCheck(config);

                    if (rc != 0)
                    {
                        QuitProgram(1);
                    }
                }
                // When no customer is known yet, credentials are loaded whatever the command. A
                // failure ends the run only when no setup command is given, so install and
                // uninstall can proceed with incomplete credentials.
                if (string.IsNullOrEmpty(Vars.customer))
                {
                    rc = ConfigCheck(config);

                    if (rc != 0 && !HasServiceSetupCommand(args))
                    {
                        QuitProgram(1);
                    }

                }

                Tools.WriteLog($"Logdir: {Vars.logdir}", "I");

                // Each setup command ends with QuitProgram(0). START, STOP and HELP hand the raw
                // command line to Topshelf through TopshelfConfigure.Configure, and
                // install-service also calls ServiceTasks.Install.
                switch (FindServiceSetupCommand(args))
                {
                    case "INSTALL-TASK":
                        setupParms = true;
                        try
                        {
                            ServiceTasks.InstallHourly();
                            Tools.WriteLog("Executed: install-task", "I");
                            QuitProgram(0);
                        }
                        catch (Exception ex)
                        {
                            Tools.WriteLog("E=>install-task failed: " + ex.Message, "E");
                            QuitProgram(1);
                        }
                        break;
                    case "INSTALL-SERVICE":
                        setupParms = true;
                        try
                        {
                            TopshelfConfigure.Configure();
                            ServiceTasks.Install();
                            Tools.WriteLog("Executed: install-service", "I");
                            QuitProgram(0);
                        }
                        catch (Exception ex)
                        {
                            Tools.WriteLog("E=>install-service failed: " + ex.Message, "E");
                            QuitProgram(1);
                        }
                        break;
                    case "START":
                        setupParms = true;
                        TopshelfConfigure.Configure();
                        QuitProgram(0);
                        break;
                    case "HELP":
                    case "STOP":
                        setupParms = true;
                        TopshelfConfigure.Configure();
                        Tools.WriteLog("Executed: " + FindServiceSetupCommand(args), "I");
                        QuitProgram(0);
                        break;
                    case "UNINSTALL":
                        setupParms = true;
                        ServiceTasks.Uninstall();
                        TopshelfConfigure.Configure();
                        Tools.WriteLog("Executed: uninstall", "I");
                        QuitProgram(0);
                        break;
                }

                // QuitProgram returns instead of exiting while process exits are suppressed. This
                // flag and the return keep a setup command from falling through into the license
                // check and the transfers.
                if (setupParms)
                {
                    QuitProgram(0);
                    return;
                }

                if (!nolicense)
                {
                    // check license
                    if (String.IsNullOrEmpty(licenseURL))
                    {
                        licenseURL = taldavanURL;
                    }

                    // Up to three attempts. Only LicenseServerUnreachableException is retried,
                    // with a wait of 2^(attempt-1) × 2000 ms: 2000 ms after attempt 1 and 4000 ms
                    // after attempt 2. Any other exception, or a third unreachable result, sets
                    // the license flag to false and stops retrying. Startup continues either way,
                    // and the dw2win license entry is checked before transfers run.
                    bool licenseChecked = false;
                    int maxRetries = 3;
                    for (int attempt = 1; attempt <= maxRetries && !licenseChecked; attempt++)
                    {
                        try
                        {
                            Dictionary<string, bool> licenses = await LicenseCheck.Check(licenseURL, Vars.customer, Vars.organizationName, "DW2WIN", AppVersion.Current);

                            // Only modules the server reports as true are recorded, each with the
                            // value "OK"; the main section below looks up the dw2win entry.
                            Vars.Licenses.Clear();
                            foreach (var license in licenses)
                            {
                                if (license.Value)
                                {
                                    Vars.Licenses.Add(new KeyValuePair<string, string>(license.Key, "OK"));
                                }
                            }

                            Vars.taldavanOK = true;
                            string[] requiredModules = { "DW2WIN", "Stamps" };
                            string message = LicenseCheck.GetLicenseMessage(licenses, requiredModules);
                            Tools.WriteLog($"License check at taldavan.example: {message} for customer {Vars.customer}", "I");
                            licenseChecked = true;
                        }
                        catch (LicenseServerUnreachableException ex)
                        {
                            if (attempt < maxRetries)
                            {
                                // Thread.Sleep blocks the thread running the async Main during the
                                // wait.
                                int backoffMilliseconds = (int)Math.Pow(2, attempt - 1) * 2000; // initial delay 2s, exponential factor 2x
                                int backoffSeconds = backoffMilliseconds / 1000;
                                Tools.WriteLog($"License check failed (attempt {attempt}/{maxRetries}), retrying after {backoffSeconds}s: {ex.Message}", "W");
                                System.Threading.Thread.Sleep(backoffMilliseconds);
                            }
                            else
                            {
                                Vars.taldavanOK = false;
                                Tools.WriteLog($"License check failed (attempt {attempt}/{maxRetries}): {ex.Message}", "E");
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Vars.taldavanOK = false;
                            Tools.WriteLog("License check failed: " + ex.Message, "E");
                            break;
                        }
                    }
                }
                else
                {
                    Vars.taldavanOK = true;
                    Tools.WriteLog("Running without license check - no maintenance", "W");
                }

                // Outside service hosting, ConnectToDocuWare ends the run itself on failure. A
                // null client here therefore normally means exits are suppressed, so the service
                // host is started with the interval from ServiceHostPolicy instead of exiting.
                ConnectToDocuWare();
                if (Vars.platformClient == null)
                {
                    if (ShouldSuppressProcessExit())
                    {
                        Tools.WriteLog("E=>No DocuWare connection at startup; hosting service and retrying on schedule.", "E");
                        Vars.exportinterval = ServiceHostPolicy.ExportIntervalForHostWithoutConnection(Vars.exportinterval);
                        TopshelfConfigure.Configure();
                        return;
                    }

                    QuitProgram(5);
                    return;
                }

                // Same pattern for the IEF cabinet: outside service hosting, GetFileCabinet has
                // already ended the run with code 3.
                FileCabinet fileCabinet = GetFileCabinet(fileCabinetName);
                if (fileCabinet == null)
                {
                    if (ShouldSuppressProcessExit())
                    {
                        Tools.WriteLog("E=>IEF file cabinet not available at startup; hosting service and retrying on schedule.", "E");
                        Vars.exportinterval = ServiceHostPolicy.ExportIntervalForHostWithoutConnection(Vars.exportinterval);
                        TopshelfConfigure.Configure();
                        return;
                    }

                    return;
                }

                // The resolved cabinet and its id are shared through Vars with the parameter-table
                // code and with scheduled jobs.
                Vars.fileCabinet = fileCabinet;
                Vars.cabinetGuid = fileCabinet.Id;

                string parsedDate = DateTime.Now.ToString("yyyy.MM.dd.HHmmss");

                // The log file root combines the temp folder with a sortable local timestamp in
                // year.month.day.hhmmss form.
                Vars.logFileRoot = Vars.logdir + "IEF_" + parsedDate;

                if (args.Count() > 0)
                {
                    if (trace)
                    {
                        foreach (string arg in args)
                        {
                            Tools.WriteLog($"Cmd parm: {MaskSecretArg(arg)}", "T");
                        }
                    }

                }

                // init writes missing parameter rows and stops below. A normal run loads the
                // global interval and builds Vars.Configs from the table.
                if (Vars.init)
                {
                    RunInit();
                }
                else
                {
                    LoadRuntimeFromParameterTable();
                }

                // Any interval other than "0" means the process will host the scheduler, so exit
                // requests from here on are logged and ignored.
                if (Vars.exportinterval != "0")
                {
                    Vars.suppressProcessExit = true;
                }

                // Only configs matching --configurations/--configurationPattern are kept. In a
                // normal run, EnsureRunnableSelectedConfigs ends the run with code 4 when none of
                // them is valid.
                var selectedConfigs = ApplyConfigurationSelectionFilter(Vars.Configs);
                if (!Vars.init)
                {
                    EnsureRunnableSelectedConfigs(selectedConfigs);
                }

                // Init ends after closing the DocuWare connection; an error while closing is only
                // logged.
                if (Vars.init)
                {
                    Tools.WriteLog("I=>Init finished (parameters checked/created).", "I");
                    try { Vars.platformClient?.CloseConnection(); } catch (Exception ex) { Tools.WriteLog($"W=>Error closing connection: {ex.Message}", "W"); }
                    QuitProgram(0);
                }

                /****************** main loop *************************************/
                try
                {

                    if (trace)
                    {
                        Tools.WriteLog("Entering dw2win", "I");
                    }
                    if (trace)
                    {
                        Tools.WriteLog("Check for license", "I");
                    }

                    // Finds the license entry without regard to case. When none exists, Find
                    // returns a default pair whose Value is null, so the IsNullOrEmpty check below
                    // treats a missing entry like an unlicensed module.
                    KeyValuePair<string, string> checkLic = Vars.Licenses.Find(x => x.Key.Equals("dw2win", StringComparison.CurrentCultureIgnoreCase));

                    if (trace)
                    {
                        Tools.WriteLog("Back from check for license", "I");
                    }

                    if (String.IsNullOrEmpty(checkLic.Value) && !nolicense)
                    {
                        Tools.WriteLog("*** No license for dw2win ***", "E");
                    }
                    else
                    {
                        if (args.Count() > 0)
                        {
                            if (trace)
                            {
                                foreach (string arg in args)
                                {
                                    Tools.WriteLog($"Cmd parm: {MaskSecretArg(arg)}", "T");
                                }
                            }

                        }

                        switch (FindServiceSetupCommand(args))
                        {
                            case "INSTALL-SERVICE":
                                setupParms = true;
                                TopshelfConfigure.Configure();
                                ServiceTasks.Install();
                                Tools.WriteLog("Executed: install-service", "I");
                                QuitProgram(0);
                                break;
                            case "INSTALL-TASK":
                                setupParms = true;
                                ServiceTasks.InstallHourly();
                                Tools.WriteLog("Executed: install-task", "I");
                                QuitProgram(0);
                                break;
                        }
                        if (trace)
                        {
                            Tools.WriteLog("Checkpoint 1", "T");
                        }

                        if (!setupParms)
                        {
                            // Interval "0" means one direct pass. Each selected config that is
                            // valid and has a resolved cabinet runs in turn, and DoIt catches
                            // exceptions so a failing config does not stop the ones after it.
                            if (Vars.exportinterval == "0")
                            {
                                if (trace)
                                {
                                    Tools.WriteLog("Direct call", "T");
                                }
                                var directConfigs = ApplyConfigurationSelectionFilter(Vars.Configs);
                                foreach (var c in directConfigs)
                                {
                                    if (!c.IsValid) continue;
                                    if (c.FileCabinet == null) continue;
                                    DoIt(CreateFiletransferForConfig(c, rc));
                                }
                            }

                            if (trace)
                            {
                                Tools.WriteLog("Checkpoint '" + Vars.exportinterval + "'", "T");
                            }

                            // Any other interval starts the Topshelf host, whose Run call blocks
                            // until the service or console host stops.
                            if (Vars.exportinterval != "0")
                            {
                                // run as a service
                                TopshelfConfigure.Configure();
                            }

                            if (trace)
                            {
                                Tools.WriteLog("Checkpoint 2", "T");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The message is also written to ief_lasterror.html in the working directory
                    // set at startup; a failure to write it is ignored.
                    Tools.WriteLog("Error in main routine. Please contact your service partner: \n" + ex.Message, "E");
                    try
                    {
                       System.IO.File.WriteAllText("ief_lasterror.html", ex.Message);
                    }
                    catch
                    {
                        // in case of misuse of file writing access, ignore
                    }
                    QuitProgram(1);
                }

                Tools.WriteLog("*** Program end ***", "I");
                // Reached after a direct pass, or after the Topshelf host has returned.
                Vars.platformClient.CloseConnection();

            }
            catch (Exception ex)
            {
                // The outer catch only logs, and control continues to the final exit check.
                Tools.WriteLog("General error: " + ex.Message, "E");
                Tools.WriteLog("Stacktrace: " + ex.StackTrace, "E");
            }

            // Only a single-pass run exits here with code 0; with a scheduler interval, Main
            // simply returns.
            if (Vars.exportinterval == "0")
            {
                QuitProgram(0);
            }
        }

        /// <summary>Load runtime config + per-group configs from the DocuWare parameter table.
        /// </summary>
        public static void LoadRuntimeFromParameterTable()
        {
            // Needs Vars.fileCabinet from Main or from EnsureDocuWareConnectionForScheduledJob.
            // The order matters: LoadParameterTable loads and purges Vars.iefParms,
            // LoadGlobalSettings reads exportInterval and then removes the global rows, and only
            // then are the config groups built.
            if (Vars.fileCabinet == null)
            {
                Tools.WriteLog("E=>Cannot load parameters: IEF file cabinet is not available.", "E");
                return;
            }

            Tools.WriteLog($"Accessing : {Vars.fileCabinet.Name}", "I");
            var loadResult = LoadParameterTable();
            if (loadResult == ParameterTableLoadResult.NotLoaded)
                return;

            LoadGlobalSettings();
            Vars.Configs = LoadConfigsFromParameterTable();
            if (Vars.trace)
            {
                Tools.WriteLog($"Discovered configs: {Vars.Configs.Count}", "T");
            }
        }

        /// <summary>
        /// When the parameter table came back empty or was just created and no --group was given,
        /// only the global settings are loaded; in init that writes a GLOBAL exportInterval row of
        /// "0" if none exists. Otherwise ApplyInitMutations appends missing rows first and the
        /// global settings are read afterwards, and a failure there skips the global read.
        /// </summary>
        public static void RunInit()
        {
            Tools.WriteLog($"Accessing : {Vars.fileCabinet.Name}", "I");

            var loadResult = LoadParameterTable();
            if (loadResult == ParameterTableLoadResult.NotLoaded)
                return;

            if (loadResult == ParameterTableLoadResult.CreatedEmpty && string.IsNullOrWhiteSpace(Vars.initArgs?.Group))
            {
                LoadGlobalSettings();
                return;
            }

            bool ok = ApplyInitMutations();
            if (!ok)
                return;

            LoadGlobalSettings();
            return;
        }

        /// <summary>
        /// Outcome of LoadParameterTable. Loaded: rows exist, or in init the table exists and
        /// --group was given. CreatedEmpty: init found an existing empty table without --group, or
        /// had to create the parameter document. NotLoaded: a DocuWare error, a normal run with no
        /// rows, or a failed creation.
        /// </summary>
        private enum ParameterTableLoadResult
        {
            Loaded,
            CreatedEmpty,
            NotLoaded
        }

        private static ParameterTableLoadResult LoadParameterTable()
        {
            string ief = Tools.GetIEFParms();
            // ServiceHostPolicy decides from the returned text whether loading failed. In that
            // case nothing else changes here and callers skip all further parameter work.
            if (ServiceHostPolicy.IsParameterTableLoadError(ief))
            {
                Tools.WriteLog("E=>Could not load IEF parameters (DocuWare error). Will retry on next run.", "E");
                return ParameterTableLoadResult.NotLoaded;
            }

            // With rows present, rows from unrecognized groups are dropped before anything reads
            // them.
            if (Vars.iefParms.Count > 0)
            {
                PurgeUnknownGroupsFromInMemoryParameters();
                return ParameterTableLoadResult.Loaded;
            }

            // With no rows, the config list is reset to empty. Outside init that is reported as an
            // error, because nothing could run.
            Vars.Configs = new List<DW2WINConfig>();
            if (!Vars.init)
            {
                Tools.WriteLog("IEF - keine PARAMETER gefunden!", "E");
                return ParameterTableLoadResult.NotLoaded;
            }

            // In init, an existing but empty table with no --group is left alone; with --group the
            // caller writes rows into it.
            if (TryGetParameterTable(out Document checkDoc, out _))
            {
                if (string.IsNullOrWhiteSpace(Vars.initArgs?.Group))
                {
                    // Do not create/write a DW2WIN config group. init is explicit: require --group.
                    return ParameterTableLoadResult.CreatedEmpty;
                }

                return ParameterTableLoadResult.Loaded;
            }

            // With no parameter document at all, init creates one with an empty table.
            if (CreateParametersDocument() == null)
                return ParameterTableLoadResult.NotLoaded;

            Tools.WriteLog("IEF PARAMETER angelegt, bitte prüfen", "W");
            return ParameterTableLoadResult.CreatedEmpty;
        }

        /// <summary>
        /// Removes rows whose group IsKnownParameterGroupName rejects (blank, or anything other
        /// than GLOBAL, IEF2WIN, DW2WIN, DW2WIN2 or DW2WIN.*). It logs the row count and the
        /// distinct names in sorted order. Example: rows in TEST, TEST and a blank group log
        /// "Ignoring 3 parameter rows from unknown groups: TEST"; blank groups are counted but not
        /// named.
        /// </summary>
        private static void PurgeUnknownGroupsFromInMemoryParameters()
        {
            if (Vars.iefParms == null || Vars.iefParms.Count == 0)
                return;

            int before = Vars.iefParms.Count;
            var removedGroups = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            Vars.iefParms.RemoveAll(p =>
            {
                string g = p?.Group ?? "";
                bool keep = IsKnownParameterGroupName(g);
                if (!keep && !string.IsNullOrWhiteSpace(g))
                    removedGroups.Add(g);
                return !keep;
            });

            int removedRows = before - Vars.iefParms.Count;
            if (removedRows > 0)
            {
                Tools.WriteLog($"W=>Ignoring {removedRows} parameter rows from unknown groups: {string.Join(", ", removedGroups.OrderBy(x => x))}", "W");
            }
        }

        /// <summary>
        /// Writes init rows directly into the DocuWare table and saves the document at most once
        /// per call. Without --group it only completes existing config groups. With --group it
        /// creates or completes that one group, after deleting it first when --force is given.
        /// Returns false when the table cannot be found or a group cannot be ensured.
        /// </summary>
        private static bool ApplyInitMutations()
        {
            if (!Vars.init)
                return true;

            // CLI mutations (DocuWare is authoritative; we write IEFParm rows directly).
            string initGroup = Vars.initArgs?.Group ?? "";
            bool force = Vars.initArgs?.Force ?? false;
            string initArchive = Vars.initArgs?.Archive ?? "";

            if (!TryGetParameterTable(out Document checkDoc, out DocumentIndexFieldTable tableToUpdate))
            {
                Tools.WriteLog("E=>Parameter document/table not found - cannot apply init mutations", "E");
                return false;
            }

            if (string.IsNullOrWhiteSpace(initGroup))
            {
                var groups = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                // Collects config groups from the DocuWare rows themselves rather than from
                // Vars.iefParms, using the same name rules as LoadConfigsFromParameterTable.
                foreach (var row in tableToUpdate?.Row ?? new List<DocumentIndexFieldTableRow>())
                {
                    string g = row?.ColumnValue?.FirstOrDefault(c => c.FieldName.Equals("PARAM_GROUP", StringComparison.InvariantCultureIgnoreCase))?.Item as string;
                    if (string.IsNullOrWhiteSpace(g))
                        continue;
                    if (g.Equals("IEF2WIN", StringComparison.InvariantCultureIgnoreCase) ||
                        g.Equals("DW2WIN", StringComparison.InvariantCultureIgnoreCase) ||
                        g.Equals("DW2WIN2", StringComparison.InvariantCultureIgnoreCase) ||
                        g.StartsWith("DW2WIN.", StringComparison.InvariantCultureIgnoreCase))
                    {
                        groups.Add(g);
                    }
                }

                bool changed = false;
                foreach (var group in groups.OrderBy(g => g, StringComparer.InvariantCultureIgnoreCase))
                {
                    // The archive for each group is the --archive value if given, otherwise the
                    // group's existing archive row, otherwise Vars.iefArchive for legacy IEF2WIN.
                    // Because appendOnly keeps an existing archive row, this value only takes
                    // effect when the group has none.
                    string archive = initArchive;
                    if (string.IsNullOrWhiteSpace(archive))
                    {
                        // If group exists already, keep its archive (useful for re-syncing schema).
                        archive = tableToUpdate?.Row?
                            .Select(r => new
                            {
                                G = r.ColumnValue?.FirstOrDefault(c => c.FieldName.Equals("PARAM_GROUP", StringComparison.InvariantCultureIgnoreCase))?.Item as string,
                                P = r.ColumnValue?.FirstOrDefault(c => c.FieldName.Equals("PARAM_PARM", StringComparison.InvariantCultureIgnoreCase))?.Item as string,
                                V = r.ColumnValue?.FirstOrDefault(c => c.FieldName.Equals("PARAM_VALUE", StringComparison.InvariantCultureIgnoreCase))?.Item as string
                            })
                            .Where(x => x.G != null && x.G.Equals(group, StringComparison.InvariantCultureIgnoreCase) && x.P != null && x.P.Equals("archive", StringComparison.InvariantCultureIgnoreCase))
                            .Select(x => x.V ?? "")
                            .FirstOrDefault() ?? "";

                        if (string.IsNullOrWhiteSpace(archive) && group.Equals("IEF2WIN", StringComparison.InvariantCultureIgnoreCase))
                        {
                            archive = Vars.iefArchive;
                        }
                    }

                    var ensured = EnsureGroupParameters(tableToUpdate, group, archive, appendOnly: true);
                    if (!ensured.ok)
                        return false;
                    changed |= ensured.changed;
                }

                // All groups are written back in a single update of the document's fields, and
                // only when at least one row was added.
                if (changed)
                {
                    var newFields = new DocumentIndexFields { Field = checkDoc.Fields };
                    checkDoc.PutToFieldsRelationForDocumentIndexFields(newFields);
                }

                Tools.WriteLog(groups.Count == 0
                    ? "I=>init: no existing config groups found - nothing to append"
                    : $"I=>init: appended missing parameters for {groups.Count} existing group(s)", "I");
                return true;
            }

            // For an explicit --group with --force and existing rows, the user must confirm on the
            // console with "y" or "yes" in any case. Any other answer, including empty input,
            // cancels with exit code 0. Once confirmed, all rows of the group are removed in
            // memory and re-seeded with defaults below.
            bool exists = TableHasAnyGroup(tableToUpdate, initGroup);
            if (exists && force)
            {
                Console.Write($"init --force will delete ALL parameters for group '{initGroup}'. Continue? (y/N): ");
                string confirm = (Console.ReadLine() ?? "").Trim();
                bool ok = confirm.Equals("y", StringComparison.InvariantCultureIgnoreCase) || confirm.Equals("yes", StringComparison.InvariantCultureIgnoreCase);
                if (!ok)
                {
                    Tools.WriteLog($"I=>init --force cancelled for group: {initGroup}", "I");
                    QuitProgram(0);
                }

                int removed = RemoveParametersForGroup(tableToUpdate, initGroup);
                Tools.WriteLog($"I=>init --force: removed {removed} parameter rows for {initGroup}", "I");
            }

            var res = EnsureGroupParameters(tableToUpdate, initGroup, initArchive, appendOnly: true);
            if (!res.ok)
                return false;

            // The document is saved only here, so a removal done by --force is not stored when
            // EnsureGroupParameters fails and the method returns early.
            if (res.changed || (exists && force))
            {
                var newFields = new DocumentIndexFields { Field = checkDoc.Fields };
                checkDoc.PutToFieldsRelationForDocumentIndexFields(newFields);
            }

            Tools.WriteLog($"I=>init: ensured parameters for {initGroup}" + (string.IsNullOrWhiteSpace(initArchive) ? "" : $" (archive={initArchive})") + (force ? " [force]" : ""), "I");
            return true;
        }

        /// <summary>
        /// Examples: customerA becomes DW2WIN.customerA, and dw2win.customerA becomes
        /// DW2WIN.customerA (prefix upper-cased, suffix trimmed). Rejected are DW2WIN, DW2WIN2,
        /// IEF2WIN and DW2WIN.IEF2WIN, a DW2WIN prefix without a dot such as DW2WINX, DW2WIN. with
        /// no id, and names containing spaces, tabs or line breaks; the error text explains the
        /// reason.
        /// </summary>
        private static bool TryNormalizeInitGroupName(string rawName, out string normalizedGroupName, out string error)
        {
            normalizedGroupName = "";
            error = "";

            string name = (rawName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                error = "missing --group=<group>";
                return false;
            }

            // Legacy config groups are never accepted starting with 3.x.
            if (name.Equals("DW2WIN", StringComparison.InvariantCultureIgnoreCase) ||
                name.Equals("DW2WIN2", StringComparison.InvariantCultureIgnoreCase) ||
                name.Equals("IEF2WIN", StringComparison.InvariantCultureIgnoreCase))
            {
                error = "--group must not be DW2WIN / DW2WIN2 / IEF2WIN: " + name;
                return false;
            }

            // New style: DW2WIN.<anything>
            if (name.StartsWith("DW2WIN.", StringComparison.InvariantCultureIgnoreCase))
            {
                string suffix = name.Substring("DW2WIN.".Length).Trim();
                if (string.IsNullOrWhiteSpace(suffix))
                {
                    error = "invalid --group. Expected DW2WIN.<id> (id missing).";
                    return false;
                }

                if (suffix.Equals("DW2WIN", StringComparison.InvariantCultureIgnoreCase) ||
                    suffix.Equals("DW2WIN2", StringComparison.InvariantCultureIgnoreCase) ||
                    suffix.Equals("IEF2WIN", StringComparison.InvariantCultureIgnoreCase))
                {
                    error = "--group must not be DW2WIN / DW2WIN2 / IEF2WIN: " + name;
                    return false;
                }

                if (suffix.IndexOfAny(new[] { ' ', '\t', '\r', '\n' }) >= 0)
                {
                    error = "--group id must not contain whitespace: " + suffix;
                    return false;
                }

                normalizedGroupName = "DW2WIN." + suffix;
                return true;
            }

            // Legacy style is no longer accepted via --group.
            if (name.StartsWith("DW2WIN", StringComparison.InvariantCultureIgnoreCase))
            {
                error = "invalid --group '" + name + "'. For new configs use DW2WIN.<id> (example: DW2WIN.customerA).";
                return false;
            }

            if (name.IndexOfAny(new[] { ' ', '\t', '\r', '\n' }) >= 0)
            {
                error = "--group must not contain whitespace: " + name;
                return false;
            }

            normalizedGroupName = "DW2WIN." + name;
            return true;
        }

        // DW2WIN groups are stored explicitly. IEF2WIN is legacy and still recognized.
        private static bool IsKnownConfigGroupName(string group)
        {
            if (string.IsNullOrWhiteSpace(group)) return false;
            return group.Equals("IEF2WIN", StringComparison.InvariantCultureIgnoreCase) ||
                   group.Equals("DW2WIN", StringComparison.InvariantCultureIgnoreCase) ||
                   group.Equals("DW2WIN2", StringComparison.InvariantCultureIgnoreCase) ||
                   group.StartsWith("DW2WIN.", StringComparison.InvariantCultureIgnoreCase);
        }

        // Config groups plus the GLOBAL group.
        internal static bool IsKnownParameterGroupName(string group)
        {
            if (string.IsNullOrWhiteSpace(group)) return false;
            if (group.Equals("GLOBAL", StringComparison.InvariantCultureIgnoreCase) ||
                group.Equals("IEF2WIN", StringComparison.InvariantCultureIgnoreCase) ||
                group.Equals("DW2WIN", StringComparison.InvariantCultureIgnoreCase) ||
                group.Equals("DW2WIN2", StringComparison.InvariantCultureIgnoreCase))
                return true;
            return group.StartsWith("DW2WIN.", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Reads exportInterval before removing the GLOBAL and IEF2WIN exportInterval rows from
        /// Vars.iefParms, so per-group code never sees them; all other IEF2WIN rows stay.
        /// </summary>
        private static void LoadGlobalSettings()
        {
            Vars.exportinterval = GetExportIntervalFromParameterTable();

            if (Vars.iefParms != null && Vars.iefParms.Count > 0)
            {
                Vars.iefParms.RemoveAll(p =>
                    p != null && globalParameterKeys.Contains(GlobalKey(p.Group, p.Parm)));
            }
        }

        /// <summary>
        /// Passes the configured value through unchanged. GetExportIntervalFromParameterTable and
        /// TryRescheduleTriggerIfNeeded both route the interval through this single point.
        /// </summary>
        private static string EffectiveExportInterval(string configuredValue)
        {
            return configuredValue;
        }

        /// <summary>
        /// GLOBAL rows take precedence over legacy IEF2WIN rows, with a warning when both exist.
        /// Several rows in the chosen group log an error, and the first is used. A blank value
        /// means "10". With no row at all, a normal run uses "10", while init writes GLOBAL
        /// exportInterval = "0" and returns "0". Groups are matched with exact case. Example:
        /// GLOBAL 15 and IEF2WIN 5 give "15" plus the warning.
        /// </summary>
        private static string GetExportIntervalFromParameterTable()
        {
            var pGlobal = GetIEFScheduleParm("GLOBAL", "exportInterval");
            var pLegacy = GetIEFScheduleParm("IEF2WIN", "exportInterval");
            var chosen = pGlobal.Count > 0 ? pGlobal : pLegacy;
            if (pGlobal.Count > 0 && pLegacy.Count > 0)
            {
                Tools.WriteLog("W=>Global exportInterval is present in both GLOBAL and legacy IEF2WIN groups. GLOBAL takes precedence.", "W");
            }

            string configured;
            if (chosen.Count > 0)
            {
                if (chosen.Count > 1)
                {
                    Tools.WriteLog("E=>Bitte im Archiv IEF Parameter GLOBAL/IEF2WIN exportInterval kontrollieren - nur ein Eintrag erlaubt!", "E");
                }

                configured = string.IsNullOrWhiteSpace(chosen[0].Value) ? "10" : chosen[0].Value;
            }
            else if (Vars.init)
            {
                Tools.WriteLog("I=>Lege Beispielparameter für GLOBAL exportInterval an", "I");
                WriteParameter("GLOBAL", "exportInterval", "0");
                configured = "0";
            }
            else
            {
                Tools.WriteLog("E=>Bitte im Archiv IEF Parameter GLOBAL/IEF2WIN exportInterval kontrollieren! Lege Beispiel an wenn aufruf mit init", "E");
                configured = "10";
            }

            return EffectiveExportInterval(configured);
        }

        /// <summary>
        /// Called from the Quartz trigger thread before each job fire (also covers the initial load).
        /// Idempotent: a no-op when the effective interval is unchanged since the last successful
        /// schedule, so the steady-state cost is one string compare. On a real change it rebinds the
        /// existing IEFtrigger via Quartz.NET's RescheduleJob - never leaves a period with zero triggers.
        /// </summary>
        internal static void TryRescheduleTriggerIfNeeded()
        {
            if (Vars.scheduler == null)
                return;

            // A blank interval is treated as "10" and written back to Vars.exportinterval, so the
            // rest of the program sees the same value as the trigger.
            string desired = EffectiveExportInterval(Vars.exportinterval ?? "");
            if (string.IsNullOrWhiteSpace(desired))
                desired = "10";
            Vars.exportinterval = desired;

            // Double-checked compare: the cheap check outside the lock handles the steady state,
            // and the re-read inside the lock keeps two threads from both rebuilding the trigger
            // for the same change.
            string scheduledInterval = Vars.scheduledExportInterval;
            if (!string.IsNullOrWhiteSpace(scheduledInterval) &&
                scheduledInterval.Equals(desired, StringComparison.InvariantCultureIgnoreCase))
                return;

            lock (triggerRescheduleLock)
            {
                scheduledInterval = Vars.scheduledExportInterval;
                if (!string.IsNullOrWhiteSpace(scheduledInterval) &&
                    scheduledInterval.Equals(desired, StringComparison.InvariantCultureIgnoreCase))
                    return;

                try
                {
                    var triggerKey = new TriggerKey("IEFtrigger", "IEF");
                    var jobKey = ScheduleService.ExportJobKey;

                    int minutes = 0;
                    // "0" gives a trigger that fires once, immediately. Any other value must parse
                    // as a whole number of minutes; for example, "15" repeats every 15 minutes
                    // starting now. A non-numeric value makes Convert.ToInt32 throw; the catch
                    // logs it and leaves scheduledExportInterval unchanged, so the next call tries
                    // again.
                    bool runOnce = desired == "0";
                    if (!runOnce)
                        minutes = Convert.ToInt32(desired);

                    ITrigger newTrigger;
                    if (runOnce)
                    {
                        newTrigger = TriggerBuilder.Create()
                            .WithIdentity(triggerKey)
                            .ForJob(jobKey)
                            .StartNow()
                            .Build();
                    }
                    else
                    {
                        newTrigger = TriggerBuilder.Create()
                            .WithIdentity(triggerKey)
                            .ForJob(jobKey)
                            .StartNow()
                            .WithSimpleSchedule(x => x
                                .WithIntervalInMinutes(minutes)
                                .RepeatForever())
                            .Build();
                    }

                    // RescheduleJob swaps the trigger; if the key is missing fall back to ScheduleJob.
                    var existing = Vars.scheduler.GetTrigger(triggerKey)
                        .ConfigureAwait(false).GetAwaiter().GetResult();
                    // Both calls block synchronously on the Quartz tasks until the scheduler has
                    // replaced or added the trigger.
                    if (existing != null)
                    {
                        Vars.scheduler.RescheduleJob(triggerKey, newTrigger)
                            .ConfigureAwait(false).GetAwaiter().GetResult();
                    }
                    else
                    {
                        Vars.scheduler.ScheduleJob(newTrigger).ConfigureAwait(false).GetAwaiter().GetResult();
                    }

                    // Recorded only after the scheduler accepted the trigger, so a failed attempt
                    // is repeated on the next call.
                    Vars.scheduledExportInterval = desired;
                    Tools.WriteLog($"I=>Rescheduled trigger: exportinterval={desired}", "I");
                }
                catch (Exception e)
                {
                    Tools.WriteLog($"E=>Error rescheduling trigger: {e.Message}", "E");
                }
            }
        }

        /// <summary>
        /// Trims the --runconfig value, checks it against ValidRunConfigModes without regard to
        /// case, and stores it as typed; later mode checks also compare without case. Sets
        /// runConfigSpecified, which stops Main from switching to commandline mode on its own.
        /// </summary>
        private static bool TrySetRunConfigMode(string mode, out string error)
        {
            error = "";
            mode = (mode ?? "").Trim();
            if (string.IsNullOrWhiteSpace(mode))
            {
                error = "--runconfig value is empty";
                return false;
            }

            if (!ValidRunConfigModes.Contains(mode))
            {
                error = $"invalid --runconfig value '{mode}' (expected registry, test, or commandline)";
                return false;
            }

            Vars.runconfig.mode = mode;
            runConfigSpecified = true;
            return true;
        }

        /// <summary>
        /// The three credential sources ConfigCheck dispatches on.
        /// </summary>
        private static readonly HashSet<string> ValidRunConfigModes = new(StringComparer.InvariantCultureIgnoreCase)
        {
            "registry",
            "test",
            "commandline"
        };

        /// <summary>
        /// A config is selected only when it passes every filter that is set. With --configurations
        /// its group must be in the list, and with --configurationPattern it must also match the
        /// pattern. With no filters, every config that has a group name is selected.
        /// </summary>
        private static bool ConfigMatchesSelection(DW2WINConfig cfg)
        {
            if (cfg == null || string.IsNullOrWhiteSpace(cfg.Group))
                return false;

            bool hasList = Vars.configurations != null && Vars.configurations.Count > 0;
            bool hasPattern = !string.IsNullOrWhiteSpace(Vars.configurationPattern);

            if (!hasList && !hasPattern)
                return true;

            // --configurations: explicit OR list like "DW2WIN.10000,DW2WIN.10001"
            if (hasList)
            {
                if (!Vars.configurations.Contains(cfg.Group))
                    return false;
            }

            // --configurationPattern: wildcard or re: regex — can be combined with --configurations
            if (!hasPattern)
                return true;

            string pat = Vars.configurationPattern.Trim();
            // A re: prefix takes the rest as a .NET regex, unanchored and case-insensitive, so
            // re:DW2WIN\.1 also matches DW2WIN.10000. An invalid regex logs an error and deselects
            // the config, once for each config checked.
            if (pat.StartsWith("re:", StringComparison.InvariantCultureIgnoreCase))
            {
                string rx = pat.Substring("re:".Length);
                try
                {
                    return Regex.IsMatch(cfg.Group, rx, RegexOptions.IgnoreCase);
                }
                catch
                {
                    Tools.WriteLog("E=>Invalid --configurationPattern regex: " + rx, "E");
                    return false;
                }
            }

            // Regex.Escape turns * and ? into \* and \?, which are then widened to .* and ., and
            // the whole pattern is anchored. Example: DW2WIN.1* becomes ^DW2WIN\.1.*$, matching
            // DW2WIN.10000 but not DW2WIN.2; DW2WIN.1? matches DW2WIN.10 but not DW2WIN.100.
            string regPattern = "^" + Regex.Escape(pat).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return Regex.IsMatch(cfg.Group, regPattern, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// With no selection, the same list instance is returned rather than a copy; otherwise a
        /// new list of matching configs is built. Configs that are null or lack a group are dropped
        /// silently, others are logged as skipped, and an empty result logs a warning that names
        /// the active filters.
        /// </summary>
        internal static List<DW2WINConfig> ApplyConfigurationSelectionFilter(List<DW2WINConfig> configs)
        {
            if (configs == null)
                return new List<DW2WINConfig>();

            bool hasList = Vars.configurations != null && Vars.configurations.Count > 0;
            bool hasPattern = !string.IsNullOrWhiteSpace(Vars.configurationPattern);
            if (!hasList && !hasPattern)
                return configs;

            var filtered = new List<DW2WINConfig>();
            foreach (var cfg in configs)
            {
                if (ConfigMatchesSelection(cfg))
                {
                    filtered.Add(cfg);
                }
                else if (cfg != null && !string.IsNullOrWhiteSpace(cfg.Group))
                {
                    Tools.WriteLog($"I=>Skipping config (selection): {cfg.Group}", "I");
                }
            }

            if (filtered.Count == 0)
            {
                Tools.WriteLog(
                    $"W=>No configs matched selection." +
                    (hasList ? $" --configurations={string.Join(",", Vars.configurations)}" : "") +
                    (hasPattern ? $" --configurationPattern={Vars.configurationPattern}" : ""),
                    "W");
            }

            return filtered;
        }

        /// <summary>
        /// Ends a normal run with code 4 when no config is selected or none of the selected ones is
        /// valid. Invalid configs are listed with each validation error but do not block the run
        /// while at least one valid config remains.
        /// </summary>
        private static void EnsureRunnableSelectedConfigs(List<DW2WINConfig> selectedConfigs)
        {
            if (selectedConfigs == null || selectedConfigs.Count == 0)
            {
                Tools.WriteLog("W=>No configs matched the configuration selection.", "W");
                QuitProgram(4);
                return;
            }

            var invalidSelected = selectedConfigs.Where(c => c != null && !c.IsValid).ToList();
            if (invalidSelected.Count > 0)
            {
                Tools.WriteLog("Invalid configs (missing or invalid parameters):", "W");
                foreach (var config in invalidSelected)
                {
                    if (config.ValidationErrors == null || config.ValidationErrors.Count == 0)
                    {
                        Tools.WriteLog($"  {config.Group}: invalid", "W");
                        continue;
                    }
                    foreach (var error in config.ValidationErrors)
                    {
                        Tools.WriteLog($"  {config.Group}: {error}", "W");
                    }
                }
            }

            if (!selectedConfigs.Any(c => c != null && c.IsValid))
            {
                QuitProgram(4);
                return;
            }
        }

        /// <summary>
        /// Byte-array equality. The same reference, including two nulls, counts as equal, and a
        /// single null does not. Otherwise the lengths and then each byte are compared in order,
        /// returning false at the first difference.
        /// </summary>
        public static bool Equals(byte[] a1, byte[] a2)
        {
            if (ReferenceEquals(a1, a2))
                return true;

            if (a1 == null || a2 == null)
                return false;

            if (a1.Length != a2.Length)
                return false;

            for (int i = 0; i < a1.Length; i++)
            {
                if (a1[i] != a2[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Called from many places where we want to "stop": errors, --nopause, or interactive help.
        /// Under true Windows Service hosting this MUST NOT call Environment.Exit - that terminates the
        /// whole ServiceController process and looks like the service crashed. When
        /// Vars.suppressProcessExit is set, we log and return so the caller (scheduler / caller loop)
        /// can continue. Interactive/debug runs keep the exit because suppressProcessExit stays false.
        /// </summary>
        public static void QuitProgram(int rc)
        {
            if (ShouldSuppressProcessExit())
            {
                Tools.WriteLog($"W=>Ignoring process exit request (rc={rc}) while DW2WIN scheduler/service is running.", "W");
                return;
            }

            // Waits for a key when the program was started without arguments or without --nopause,
            // keeping the console open; --nopause skips the wait for unattended runs.
            if (argparms.Length == 0 || !Vars.runconfig.nopause)
            {
                Tools.AnyKey();
            }
            Tools.WriteLog("***Ende***", "");
            // Serilog sinks are flushed before Environment.Exit ends the process.
            Log.CloseAndFlush();
            Environment.Exit(rc);
        }

        /// <summary>
        /// A started Quartz scheduler counts as running, and any exception while asking is treated
        /// as not running. ServiceHostPolicy combines this with the suppressProcessExit flag and
        /// with whether a setup command was given.
        /// </summary>
        private static bool ShouldSuppressProcessExit()
        {
            bool schedulerRunning;

            try
            {
                schedulerRunning = Vars.scheduler != null && Vars.scheduler.IsStarted;
            }
            catch
            {
                schedulerRunning = false;
            }

            return ServiceHostPolicy.ShouldSuppressProcessExit(
                Vars.suppressProcessExit,
                schedulerRunning,
                HasServiceSetupCommand(argparms));
        }

        /// <summary>
        /// Builds one parameter row with the PARAM_GROUP, PARAM_PARM and PARAM_VALUE columns that
        /// the readers in this class match by name without regard to case.
        /// </summary>
        private static DocumentIndexFieldTableRow CreateTableRow(string group, string parm, string value)
        {
            return new DocumentIndexFieldTableRow
            {
                ColumnValue = new List<DocumentIndexField>
                {
                    DocumentIndexField.Create("PARAM_GROUP", group),
                    DocumentIndexField.Create("PARAM_PARM", parm),
                    DocumentIndexField.Create("PARAM_VALUE", value)
                }
            };
        }

        /// <summary>
        /// Logs in with user name and password, plus the impersonated user when one is set, then
        /// stores the organization GUID and a token valid for 14 days for later token-based
        /// connections. Only the "no registered license available" error is retried, after a
        /// 60-second wait. Invalid credentials end with code 6 and other errors with code 5. After
        /// three failed attempts, the fourth pass stops with code 5.
        /// </summary>
        private static void ConnectToDocuWare()
        {
            int retryCount = 0;

            while (true)
            {
                retryCount++;

                if (retryCount > 3)
                {
                    Tools.WriteLog("Conn retry limit reached", "E");
                    QuitProgram(5);
                    return;

                }

                try
                {
                    if (Vars.trace)
                    {
                        Tools.WriteLog("Accessing DW", "T");
                    }

                    if (string.IsNullOrEmpty(Vars.impersonatedUserName))
                    {
                        Vars.platformClient = new DocuWare.PlatformClient(Vars.DocuWareServerUrl, Vars.organizationName, userName, userPassword);
                    }
                    else
                    {
                        Vars.platformClient = new DocuWare.PlatformClient(Vars.DocuWareServerUrl, Vars.organizationName, userName, userPassword, Vars.impersonatedUserName);
                    }

                    Vars.organizationID = Vars.platformClient.org.Guid;

                    Vars.Token = Vars.platformClient.GetMultiusageToken(TimeSpan.FromDays(14));

                    if (Vars.trace)
                    {
                        Tools.WriteLog("...done", "T");
                    }
                }
                catch (Exception ex)
                {
                    Tools.WriteLog($"Could not connect to server {Vars.DocuWareServerUrl}: {ex.Message}", "E");
                    // Error kinds are told apart only by their message text.
                    if (ex.Message.Contains("Invalid user credentials"))
                    {
                        QuitProgram(6);
                        return;
                    }
                    else
                    {
                        if (ex.Message.Contains("None of the registered licenses are available for client"))
                        {
                            // wait for license to become available
                            System.Threading.Thread.Sleep(60000);
                        }
                        else
                        {
                            QuitProgram(5);
                            return;
                        }
                    }
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Re-establishes Token+platformClient for a scheduled job run. Returns true when a connection
        /// exists and the IEF file cabinet is resolved. Does NOT clear Vars.fileCabinet if already set.
        /// </summary>
        internal static bool EnsureDocuWareConnectionForScheduledJob()
        {
            try
            {
                // An existing token is tried first. If it fails, the token and client are cleared
                // so the credential login below runs.
                if (!string.IsNullOrEmpty(Vars.Token))
                {
                    try
                    {
                        Vars.platformClient = new DocuWare.PlatformClient(Vars.DocuWareServerUrl, Vars.Token);
                    }
                    catch (Exception tokEx)
                    {
                        // drop stale token and re-login with configured credentials.
                        Tools.WriteLog($"W=>Token session failed ({tokEx.Message}); retrying with credentials.", "W");
                        Vars.Token = "";
                        Vars.platformClient = null;
                    }
                }

                // When exits are suppressed, ConnectToDocuWare can return with the client null or
                // the token empty, hence the second check.
                if (Vars.platformClient == null || string.IsNullOrEmpty(Vars.Token))
                {
                    ConnectToDocuWare();
                }

                if (Vars.platformClient == null || string.IsNullOrEmpty(Vars.Token))
                    return false;

                // The cabinet is resolved only when it is not already known; an existing
                // Vars.fileCabinet is kept as it is.
                if (Vars.fileCabinet == null)
                {
                    Vars.fileCabinet = GetFileCabinet(fileCabinetName);
                    if (Vars.fileCabinet != null)
                    {
                        Vars.cabinetGuid = Vars.fileCabinet.Id;
                    }
                }

                return Vars.fileCabinet != null;
            }
            catch (Exception ex)
            {
                Tools.WriteLog($"E=>EnsureDocuWareConnectionForScheduledJob: {ex.Message}", "E");
                return false;
            }
        }

        /// <summary>
        /// Builds one DW2WINConfig for each distinct config group, compared without case, from
        /// Vars.iefParms, validates each, and sorts the result by group name. The legacy IEF2WIN
        /// group gets different defaults: file type Auto instead of PDF, archive falling back to
        /// Vars.iefArchive, firstSectionOnly false instead of true, and annotations never kept.
        /// </summary>
        private static List<DW2WINConfig> LoadConfigsFromParameterTable()
        {
            var configs = new List<DW2WINConfig>();

            // Anything passing the prefix filter is a config group.
            var groups = Vars.iefParms
                .Select(p => p.Group)
                .Where(g => !string.IsNullOrWhiteSpace(g) &&
                    (g.Equals("IEF2WIN", StringComparison.InvariantCultureIgnoreCase)
                     || g.Equals("DW2WIN", StringComparison.InvariantCultureIgnoreCase)
                     || g.Equals("DW2WIN2", StringComparison.InvariantCultureIgnoreCase)
                     || g.StartsWith("DW2WIN.", StringComparison.InvariantCultureIgnoreCase)))
                .Distinct(StringComparer.InvariantCultureIgnoreCase);

            foreach (string group in groups)
            {
                var config = new DW2WINConfig
                {
                    Group = group
                };

                bool legacyConfig = group.Equals("IEF2WIN", StringComparison.InvariantCultureIgnoreCase);

                string defaultFileType = GetValue(group, "defaultFileType");
                config.FileType = !string.IsNullOrWhiteSpace(defaultFileType)
                    ? defaultFileType
                    : (legacyConfig ? "Auto" : "PDF");
                config.KeepAnnotations = false;

                config.BelegtransferSettings = new BelegtransferSettings();

                string archive = GetValue(group, "archive");
                if (string.IsNullOrWhiteSpace(archive) && legacyConfig)
                {
                    archive = Vars.iefArchive;
                }
                if (!string.IsNullOrWhiteSpace(archive))
                {
                    config.ArchiveFileCabinetName = archive;
                }
                if (!string.IsNullOrWhiteSpace(config.ArchiveFileCabinetName))
                {
                    // GetFileCabinet ends an interactive run with code 3 when the archive cannot
                    // be resolved. Under service hosting it returns null, and ValidateConfig then
                    // marks the config invalid.
                    config.FileCabinet = GetFileCabinet(config.ArchiveFileCabinetName);
                }

                string mandant = GetValue(group, "mandant");
                if (!string.IsNullOrWhiteSpace(mandant))
                {
                    // Stored upper-cased using the current culture's rules.
                    config.Mandant = mandant.ToUpper();
                }

                config.ExportBasisFolder = GetValue(group, "exportBasisFolder");
                config.UpdateField = GetValue(group, "statusUpdate");

                // For these multi-valued parameters, every row with a non-empty value is kept, in
                // table order.
                foreach (var p in GetIEFScheduleParm(group, "fileTransferMappings"))
                {
                    if (!string.IsNullOrEmpty(p.Value)) config.FiletransferMappings.Add(p.Value);
                }

                foreach (var p in GetIEFScheduleParm(group, "exportFilterFileTransfer"))
                {
                    if (!string.IsNullOrEmpty(p.Value)) config.ExportFilterFiletransfer.Add(p.Value);
                }

                foreach (var p in GetIEFScheduleParm(group, "statusUpdateForExport"))
                {
                    if (!string.IsNullOrEmpty(p.Value)) config.StatusUpdateForExport.Add(p.Value);
                }

                // A stamp value needs an "=". The part before the first "=" becomes StampToUse and
                // the full value is appended to config.Stamps; a value without "=" logs an error
                // and leaves stamping off.
                string stamp = GetValue(group, "stamp");
                if (!string.IsNullOrWhiteSpace(stamp))
                {
                    var stampResult = GetStampToUse(stamp, config.Stamps);
                    config.Stamp = stampResult.ok;
                    config.StampToUse = stampResult.stamp;
                }

                config.BelegtransferSettings.belegtransferLayers = GetValue(group, "layers");
                // A DW2WIN.* group with no firstSectionOnly row gets true, and IEF2WIN gets false.
                // Any value other than "false" counts as true.
                config.BelegtransferSettings.FirstSectionOnly = GetBool(group, "firstSectionOnly", defaultValue: !legacyConfig);

                // Match IEF behavior: keep annotations false unless explicitly set to true
                config.KeepAnnotations = GetBool(group, "keepAnnotations", defaultValue: false);
                if (legacyConfig)
                {
                    // Legacy IEF2WIN never keeps annotations.
                    config.KeepAnnotations = false;
                }
                config.BelegtransferSettings.belegtransferKeepAnnotations = config.KeepAnnotations;

                config.EInvoiceField = GetValue(group, "eInvoiceField");
                config.ForcePDF = GetBool(group, "forcePDF", false);

                ValidateConfig(config);

                configs.Add(config);
            }

            return configs.OrderBy(c => c.Group, StringComparer.InvariantCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Rebuilds the error list from scratch, so calling it twice does not duplicate messages. A
        /// config is valid only with a resolved file cabinet, an exportBasisFolder, a statusUpdate
        /// field and at least one fileTransferMappings row. Groups seeded by init start with an
        /// empty exportBasisFolder and stay invalid until it is filled.
        /// </summary>
        private static void ValidateConfig(DW2WINConfig config)
        {
            if (config == null) return;

            if (config.ValidationErrors == null)
                config.ValidationErrors = new List<string>();
            config.ValidationErrors.Clear();

            if (string.IsNullOrWhiteSpace(config.Group))
            {
                config.ValidationErrors.Add("Missing group name");
            }

            if (config.FileCabinet == null)
            {
                if (string.IsNullOrWhiteSpace(config.ArchiveFileCabinetName))
                    config.ValidationErrors.Add("Missing parm 'archive' (file cabinet name)");
                else
                    config.ValidationErrors.Add($"Unknown/unauthorized file cabinet: {config.ArchiveFileCabinetName}");
            }

            if (string.IsNullOrWhiteSpace(config.ExportBasisFolder))
            {
                config.ValidationErrors.Add("Missing parm 'exportBasisFolder'");
            }

            if (string.IsNullOrWhiteSpace(config.UpdateField))
            {
                config.ValidationErrors.Add("Missing parm 'statusUpdate'");
            }

            if (config.FiletransferMappings == null || config.FiletransferMappings.Count == 0)
            {
                config.ValidationErrors.Add("Missing parm 'fileTransferMappings'");
            }

            config.IsValid = config.ValidationErrors.Count == 0;
        }

        /// <summary>
        /// Rebuilds the client from the stored token. On failure it writes ief_lasterror.html,
        /// sends an e-mail through Tools.Email naming the server and the message, and requests exit
        /// code 6 for invalid credentials or 5 otherwise.
        /// </summary>
        private static void ReConnectToDocuWare()
        {
            try
            {
                if (Vars.trace)
                {
                    Tools.WriteLog("Re-Accessing DW", "");
                }
                Vars.platformClient = new DocuWare.PlatformClient(Vars.DocuWareServerUrl, Vars.Token);
                if (Vars.trace)
                {
                    Tools.WriteLog("...done", "");
                }
            }
            catch (Exception ex)
            {
                Tools.WriteLog($"Could not connect to server {Vars.DocuWareServerUrl}: {ex.Message}", "E");
                try
                {
                   System.IO.File.WriteAllText("ief_lasterror.html", ex.Message);
                }
                catch
                {
                    // in case of misuse of file writing access, ignore
                }
                Tools.Email("", "", Vars.emailSender, Vars.emailReceiver, $"DW2WIN Connect error to: {Vars.DocuWareServerUrl} {ex.Message}", DateTime.Now.ToString("yyyy.MM.dd.HHmmss"));
                if (ex.Message.Contains("Invalid user credentials"))
                {
                    QuitProgram(6);
                    return;
                }
                else
                {
                    QuitProgram(5);
                }
                return;
            }
        }

        /// <summary>
        /// Returns every row whose group matches exactly (ordinal, case-sensitive) and whose
        /// parameter name matches without case. The result is an empty list when nothing matches.
        /// Example: ("DW2WIN.A", "archive") finds a row stored as DW2WIN.A/ARCHIVE but not one
        /// stored as dw2win.a/archive.
        /// </summary>
        private static List<IEFParm> GetIEFScheduleParm(string group, string parm)
        {
            var foundparm = Vars.iefParms.FindAll(
                delegate (IEFParm a1)
                {
                    return a1.Group.Equals(group) && a1.Parm.Equals(parm, StringComparison.InvariantCultureIgnoreCase);
                }
            );
            return foundparm;

        }

        /// <summary>
        /// Returns the full cabinet object through its self relation, or null after logging. When
        /// the name is unknown, it also logs every cabinet the user can access, which shows which
        /// names would resolve. Outside service hosting, each failure path ends the run with code
        /// 3.
        /// </summary>
        private static FileCabinet GetFileCabinet(string fileCabinetName)
        {
            try
            {
                if (Vars.platformClient == null)
                {
                    Tools.WriteLog("E=>No DocuWare platform client; cannot resolve file cabinet.", "E");
                    if (ShouldSuppressProcessExit())
                        return null;

                    QuitProgram(3);
                    return null;
                }

                FileCabinet fileCabinet = Vars.platformClient.GetFileCabinet(fileCabinetName);
                if (fileCabinet == null)
                {
                    Tools.WriteLog($"File Cabinet {fileCabinetName} not found", "");
                    try
                    {
                        IEnumerable<FileCabinet> availableCabinet = Vars.platformClient.GetAllFileCabinetsUserHasAccessTo();
                        foreach (FileCabinet cabinet in availableCabinet)
                        {
                            Tools.WriteLog($"Current access to:  {cabinet.Name}.", "");
                        }
                    }
                    catch (Exception ex)
                    {
                        Tools.WriteLog($"E=>Could not list file cabinets: {ex.Message}", "E");
                    }

                    if (ShouldSuppressProcessExit())
                        return null;

                    QuitProgram(3);
                    return null;
                }

                return fileCabinet.GetFileCabinetFromSelfRelation();
            }
            catch (Exception ex)
            {
                Tools.WriteLog($"E=>Error resolving file cabinet '{fileCabinetName}': {ex.Message}", "E");
                if (ShouldSuppressProcessExit())
                    return null;
                QuitProgram(3);
                return null;
            }
        }

        /// <summary>
        /// Copies the shared connection state from Vars and the per-config values into a new
        /// Filetransfer. A --dwdocid value is written into the config's BelegtransferSettings, so
        /// it stays on that config for later transfers too. A blank FileType falls back to PDF.
        /// </summary>
        internal static Filetransfer CreateFiletransferForConfig(DW2WINConfig config, int rc)
        {
            if (!string.IsNullOrWhiteSpace(Vars.DwDocId))
            {
                config.BelegtransferSettings.DwDocId = Vars.DwDocId;
            }

            return new Filetransfer
            {
                platformClient = Vars.platformClient,
                fileCabinet = config.FileCabinet,
                taldavanOK = Vars.taldavanOK,
                noupdate = Vars.noupdate,
                runonce = Vars.runonce,
                updateField = config.UpdateField,
                key = Vars.key,
                logDir = Vars.logdir,
                statusupdateforexport = config.StatusUpdateForExport,
                filetransferbasis = config.ExportBasisFolder,
                filetransfermappings = config.FiletransferMappings,
                exportfilterfiletransfer = config.ExportFilterFiletransfer,
                stamps = config.Stamps,
                stampToUse = config.StampToUse,
                keepannotations = config.KeepAnnotations,
                eInvoiceField = config.EInvoiceField ?? "",
                forcePDF = config.ForcePDF,
                fileType = string.IsNullOrWhiteSpace(config.FileType) ? "PDF" : config.FileType,
                mandant = config.Mandant,
                belegtransferSettings = config.BelegtransferSettings,
                rc = rc
            };
        }

        /// <summary>
        /// Init only. Appends one row to the table of the first matching parameter document and
        /// saves it; nothing happens when no document matches. It does not look for an existing
        /// row, so callers check first, as GetExportIntervalFromParameterTable does.
        /// </summary>
        public static void WriteParameter(string group, string parm, string defaultValue)
        {
            if (!Vars.init)
                return;
            List<string> checkfilter = new List<string>();
            // With no IEFDATEINAME, the filter accepts an empty DATEINAME or IEF, which covers
            // documents created by CreateParametersDocument (it writes IEF in that case).
            checkfilter.Add($"DATEINAME,{(string.IsNullOrWhiteSpace(Vars.IEFDATEINAME) ? "EMPTY() OR IEF" : Vars.IEFDATEINAME)}");
            List<Document> documents = Tools.FindWithKeyAndFilter(Vars.platformClient, Vars.fileCabinet, Vars.Parameter, "DATEIART", checkfilter, null, null, TaldavanDebitCreditMark.Credit);

            if (documents.Count > 0)
            {
                Document checkDoc = documents[0];
                Document doc = checkDoc.GetDocumentFromSelfRelation();
                DocumentIndexField tableField = doc.Fields.FirstOrDefault(f => f.FieldName == Vars.Parameter && f.ItemElementName == ItemChoiceType.Table);
                DocumentIndexFieldTable tableToUpdate = tableField.Item as DocumentIndexFieldTable;
                DocumentIndexFieldTableRow tableFieldRow = CreateTableRow(group, parm, defaultValue);

                tableToUpdate.Row.Add(tableFieldRow);
                DocumentIndexFields newDocumentIndexFields = new DocumentIndexFields
                {
                    Field = doc.Fields
                };
                doc.PutToFieldsRelationForDocumentIndexFields(newDocumentIndexFields);
            }

        }

        /// <summary>
        /// Same lookup as WriteParameter, but it returns the full document and its table so callers
        /// can edit rows in memory and save once. Returns false when no document matches or the
        /// document has no table field named Vars.Parameter.
        /// </summary>
        private static bool TryGetParameterTable(out Document checkDoc, out DocumentIndexFieldTable table)
        {
            checkDoc = null;
            table = null;

            List<string> checkfilter = new List<string>();
            checkfilter.Add($"DATEINAME,{(string.IsNullOrWhiteSpace(Vars.IEFDATEINAME) ? "EMPTY() OR IEF" : Vars.IEFDATEINAME)}");
            var documents = Tools.FindWithKeyAndFilter(Vars.platformClient, Vars.fileCabinet, Vars.Parameter, "DATEIART", checkfilter, null, null, TaldavanDebitCreditMark.Credit);
            if (documents.Count == 0)
                return false;

            Document checkParmDoc = documents[0];
            checkDoc = checkParmDoc.GetDocumentFromSelfRelation();
            var tableField = checkDoc.Fields.FirstOrDefault(f => f.FieldName == Vars.Parameter && f.ItemElementName == ItemChoiceType.Table);
            var tableToUpdate = tableField?.Item as DocumentIndexFieldTable;
            if (tableToUpdate == null)
                return false;

            table = tableToUpdate;
            return true;
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift rows not yet visited. Rows are removed in
        /// memory only, so the caller must save the document.
        /// </summary>
        private static int RemoveParametersForGroup(DocumentIndexFieldTable table, string group)
        {
            int removed = 0;
            if (table?.Row == null)
                return 0;

            for (int i = table.Row.Count - 1; i >= 0; i--)
            {
                var row = table.Row[i];
                var g = row.ColumnValue?.FirstOrDefault(c => c.FieldName.Equals("PARAM_GROUP", StringComparison.InvariantCultureIgnoreCase))?.Item as string;
                if (!string.IsNullOrWhiteSpace(g) && g.Equals(group, StringComparison.InvariantCultureIgnoreCase))
                {
                    table.Row.RemoveAt(i);
                    removed++;
                }
            }

            return removed;
        }

        /// <summary>
        /// Seeds the standard parameter set for one config group into the in-memory table and
        /// reports (ok, changed). A name not already in a known form is normalized first, so
        /// customerA is written as DW2WIN.customerA. With appendOnly, as both callers here pass, a
        /// single-valued parameter is added only when the group has no row for it. Example: a new
        /// group gets 17 rows (12 single values and 5 mappings), and a group with only an archive
        /// row gets 16.
        /// </summary>
        private static (bool ok, bool changed) EnsureGroupParameters(DocumentIndexFieldTable table, string group, string archive, bool appendOnly)
        {
            if (string.IsNullOrWhiteSpace(group))
            {
                Tools.WriteLog("E=>init requires --group=<group>", "E");
                return (false, false);
            }
            archive = archive ?? "";

            if (!IsKnownConfigGroupName(group))
            {
                if (!TryNormalizeInitGroupName(group, out var normalized, out var err))
                {
                    Tools.WriteLog($"E=>init: {err}", "E");
                    return (false, false);
                }
                group = normalized;
            }

            if (table?.Row == null)
            {
                Tools.WriteLog("E=>Parameter document/table not found - cannot ensure group parameters", "E");
                return (false, false);
            }

            bool changed = false;

            // These local helpers read the captured table and the normalized group, and all their
            // name and value comparisons ignore case.
            bool Has(string parm)
            {
                foreach (var row in table.Row)
                {
                    var g = row?.ColumnValue?.FirstOrDefault(c => c.FieldName.Equals("PARAM_GROUP", StringComparison.InvariantCultureIgnoreCase))?.Item as string;
                    if (string.IsNullOrWhiteSpace(g) || !g.Equals(group, StringComparison.InvariantCultureIgnoreCase))
                        continue;
                    var p = row?.ColumnValue?.FirstOrDefault(c => c.FieldName.Equals("PARAM_PARM", StringComparison.InvariantCultureIgnoreCase))?.Item as string;
                    if (!string.IsNullOrWhiteSpace(p) && p.Equals(parm, StringComparison.InvariantCultureIgnoreCase))
                        return true;
                }
                return false;
            }

            bool HasValue(string parm, string value)
            {
                foreach (var row in table.Row)
                {
                    var g = row?.ColumnValue?.FirstOrDefault(c => c.FieldName.Equals("PARAM_GROUP", StringComparison.InvariantCultureIgnoreCase))?.Item as string;
                    if (string.IsNullOrWhiteSpace(g) || !g.Equals(group, StringComparison.InvariantCultureIgnoreCase))
                        continue;
                    var p = row?.ColumnValue?.FirstOrDefault(c => c.FieldName.Equals("PARAM_PARM", StringComparison.InvariantCultureIgnoreCase))?.Item as string;
                    if (string.IsNullOrWhiteSpace(p) || !p.Equals(parm, StringComparison.InvariantCultureIgnoreCase))
                        continue;
                    var v = row?.ColumnValue?.FirstOrDefault(c => c.FieldName.Equals("PARAM_VALUE", StringComparison.InvariantCultureIgnoreCase))?.Item as string;
                    if ((v ?? "").Equals(value ?? "", StringComparison.InvariantCultureIgnoreCase))
                        return true;
                }
                return false;
            }

            bool AddIfMissing(string parm, string value)
            {
                if (appendOnly && Has(parm))
                    return false;

                table.Row.Add(CreateTableRow(group, parm, value));
                return true;
            }

            bool AddIfMissingMulti(string parm, string[] values)
            {
                if (values == null || values.Length == 0)
                    return false;

                bool any = false;
                foreach (var v in values)
                {
                    if (appendOnly && HasValue(parm, v))
                        continue;
                    table.Row.Add(CreateTableRow(group, parm, v));
                    any = true;
                }
                return any;
            }

            // Base required for DW2WIN group detection + routing
            changed |= AddIfMissing("archive", archive);

            // Optional parms used by the product (safe to seed if missing)
            changed |= AddIfMissing("mandant", "");
            changed |= AddIfMissing("exportBasisFolder", "");
            changed |= AddIfMissing("statusUpdate", "statusfeld");
            // Each default mapping is checked on its own by exact value, so a group that holds
            // only some of them gets the rest added.
            changed |= AddIfMissingMulti("fileTransferMappings", DefaultFiletransferMappings);
            changed |= AddIfMissing("exportFilterFileTransfer", "DATEIART,dw2sepa* OR dw2csv* OR dw2xml* OR dw2extf*");
            changed |= AddIfMissing("stamp", "");
            changed |= AddIfMissing("layers", "");
            changed |= AddIfMissing("firstSectionOnly", "true");
            changed |= AddIfMissing("keepAnnotations", "false");
            changed |= AddIfMissing("defaultFileType", "Auto");
            changed |= AddIfMissing("eInvoiceField", "");
            changed |= AddIfMissing("forcePDF", "false");

            return (true, changed);
        }

        /// <summary>
        /// True when any row carries the group name, compared without case; a null table or a blank
        /// group gives false.
        /// </summary>
        private static bool TableHasAnyGroup(DocumentIndexFieldTable table, string group)
        {
            if (table?.Row == null || string.IsNullOrWhiteSpace(group))
                return false;
            foreach (var row in table.Row)
            {
                var g = row?.ColumnValue?.FirstOrDefault(c => c.FieldName.Equals("PARAM_GROUP", StringComparison.InvariantCultureIgnoreCase))?.Item as string;
                if (!string.IsNullOrWhiteSpace(g) && g.Equals(group, StringComparison.InvariantCultureIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Uploads a new parameter document to the IEF cabinet. It has DATEIART set to
        /// Vars.Parameter, DATEINAME set to IEFDATEINAME (or IEF when blank), and an empty table
        /// field named Vars.Parameter. Returns the uploaded document, or null after logging an
        /// error.
        /// </summary>
        private static Document CreateParametersDocument()
        {
            try
            {
                List<DocumentIndexField> documentIndexFields = new List<DocumentIndexField>();

                documentIndexFields.Add(DocumentIndexField.Create("DATEIART", Vars.Parameter));
                documentIndexFields.Add(DocumentIndexField.Create("DATEINAME", string.IsNullOrWhiteSpace(Vars.IEFDATEINAME) ? "IEF" : Vars.IEFDATEINAME));
                documentIndexFields.Add(
                                        new DocumentIndexField
                                        {
                                            FieldName = Vars.Parameter,
                                            ItemElementName = ItemChoiceType.Table,
                                            Item = new DocumentIndexFieldTable
                                            {
                                                Row = new List<DocumentIndexFieldTableRow>()
                                            }
                                        }
                                       );

                Document document = new Document
                {
                    Fields = new List<DocumentIndexField>(documentIndexFields)
                };

                return Vars.fileCabinet.UploadDocument(document);
            }
            catch (Exception ex)
            {
                Tools.WriteLog($"E=>Error in CreateParmeterDocument: {ex.Message}", "E");
                return null;
            }
        }

        /// <summary>
        /// Collects console key presses until charLimit characters are read or no key arrives
        /// within the timeout; the timer restarts with each key. Example: charLimit 1 and 10
        /// seconds returns the first key pressed, or "" after 10 idle seconds. The loop polls
        /// Console.KeyAvailable without sleeping.
        /// </summary>
        private static string getStringWithCharLimitAndTimeout(uint charLimit, TimeSpan timeout)
        {
            DateTime start = DateTime.Now;
            string resultString = "";
            do
            {
                if (Console.KeyAvailable)
                {
                    resultString += Console.ReadKey().KeyChar;
                    start = DateTime.Now;
                }
            }
            while (!timeElapsed(start, timeout) && resultString.Length < charLimit);

            return resultString;
        }
        private static bool timeElapsed(DateTime start, TimeSpan timeout)
        {
            return DateTime.Now - start > timeout;
        }
        /// <summary>
        /// Runs one transfer and logs any exception, so a direct pass continues with the next
        /// config.
        /// </summary>
        private static void DoIt(Filetransfer filetransfer)
        {
            try
            {
                filetransfer.RunFiletransfer();
            }
            catch (Exception ex)
            {
                Tools.WriteLog($"Error calling Filetransfer: {ex.Message}", "E");
            }
        }

        /// <summary>
        /// Example: A=B gives (true, "A") and appends A=B to stamps. ABC gives (false, "") with an
        /// error logged, and an empty value gives (false, "") without logging.
        /// </summary>
        private static (bool ok, string stamp) GetStampToUse(string value, List<string> stamps)
        {
            if (!string.IsNullOrEmpty(value))
            {
                if (value.IndexOf("=") == -1)
                {
                    Tools.WriteLog($"Check stamp parm: {value}", "E");
                    return (false, "");
                }

                string[] splitter = value.Split('=');
                string stampToUse = splitter[0];

                // Keep all stamp rows from DocuWare for field/check rendering.
                if (stamps != null)
                {
                    stamps.Add(value);
                }

                return (true, stampToUse);
            }
            return (false, "");
        }
        /// <summary>
        /// Chooses the Serilog sinks. The "seq" environment variable, or else Vars.seqServer, names
        /// a Seq server, optionally followed by ",apikey". With Seq, logs go to a daily file under
        /// the temp logs folder, to Seq and to the console, enriched with customer, organization
        /// and version, at Information level with Quartz and Topshelf limited to warnings. Without
        /// Seq, logs go to the file and the console at Debug level.
        /// </summary>
        private static void SetLogging()
        {
            string logFile = Path.GetTempPath() + "logs\\DW2WIN.txt";
            string? seqServer = Environment.GetEnvironmentVariable("seq") ?? Vars.seqServer;

            // check for SEQ logging
            if (seqServer != null)
            {
                Vars.seqActive = true;
                try
                {
                    // Example: a value of server,key sets the server to server and the API key to
                    // key; any further comma parts are ignored.
                    var parts = seqServer.Split(',');
                    seqServer = parts[0];
                    if (parts.Length > 1)
                    {
                        Vars.seqApiKey = parts[1];
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"E=>seq var error: {ex.Message}");
                    QuitProgram(1);
                }

                Vars.seqServer = seqServer;

                Console.WriteLine($"I=>Logging on {Vars.seqServer}");
            }

            // Logged even when no Seq server is set, in which case the address part is empty.
            Tools.WriteLog($"I=>Logging on {Vars.seqServer}", "I");

            if (Vars.seqActive)
            {
                Log.Logger = new LoggerConfiguration()
                    .Enrich.FromLogContext()
                    .Enrich.WithMachineName()
                    .Enrich.WithEnvironmentUserName()
                    .Enrich.WithProperty("Customer", Vars.customer)
                    .Enrich.WithProperty("Org", Vars.organizationName)
                    .Enrich.WithProperty("Module", Vars.emailSubject)
                    .Enrich.WithProperty("Version", $"DW2WIN {AppVersion.Current}")
                    .WriteTo.File(logFile, restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Debug, shared: true, rollingInterval: RollingInterval.Day)
                    .WriteTo.Seq(Vars.seqServer, apiKey: Vars.seqApiKey)
                    .WriteTo.Console(Serilog.Events.LogEventLevel.Information)
                    .MinimumLevel.Information()
                    .MinimumLevel.Override("Quartz", Serilog.Events.LogEventLevel.Warning)
                    .MinimumLevel.Override("Topshelf", Serilog.Events.LogEventLevel.Warning)
                    .CreateLogger();
            }
            else
            {
                Log.Logger = new LoggerConfiguration()
                    .Enrich.FromLogContext()
                    .Enrich.WithProperty("Module", Vars.emailSubject)
                    .WriteTo.File(logFile, shared: true, rollingInterval: RollingInterval.Day)
                    .WriteTo.Console(Serilog.Events.LogEventLevel.Verbose)
                    .MinimumLevel.Debug()
                    .CreateLogger();
            }
        }
        /// <summary>
        /// Reads the DW2WIN registry key below HKLM\Software. CUSTOMER, USER, PASSWORD, URL and ORG
        /// are required, and any missing one returns 1; TRUSTEDUSER is optional. PARAMETER is
        /// stored upper-cased, and DATEINAME is used only when the command line set none. Returns 0
        /// on success and 1 on any error, and disposes the opened keys in every case.
        /// </summary>
        private static int GetLoginDataFromRegistry()
        {

            if (Vars.trace)
            {
                Tools.WriteLog("GetLoginDataFromRegistry", "T");
            }

            RegistryKey softwareKey = null;
            RegistryKey taldavanKey = null;
            RegistryKey dw2winKey = null;

            try
            {
                object setting;
                object company;
                object user;
                object password;
                object server;
                object impersonate;
                object org;

                softwareKey = Registry.LocalMachine.OpenSubKey(

                  @"Software",

                  false);

                if (softwareKey != null)
                {
                    taldavanKey = softwareKey.OpenSubKey("taldavan");
                    if (taldavanKey != null)
                    {
                        dw2winKey = taldavanKey.OpenSubKey("DW2WIN");
                    }
                    else
                    {
                        Tools.WriteLog("Registry entries not found", "E");
                        return 1;
                    }
                }

                if (softwareKey != null && taldavanKey != null && dw2winKey != null)
                {
                    company = dw2winKey.GetValue("CUSTOMER");
                    user = dw2winKey.GetValue("USER");
                    password = dw2winKey.GetValue("PASSWORD");
                    server = dw2winKey.GetValue("URL");
                    impersonate = dw2winKey.GetValue("TRUSTEDUSER");
                    org = dw2winKey.GetValue("ORG");
                    if (company == null || user == null || password == null ||
                            server == null || org == null)
                    {
                        Tools.WriteLog("E=>Registry entries incomplete (CUSTOMER/USER/PASSWORD/URL/ORG).", "E");
                        return 1;
                    }

                    // Values are trimmed. The impersonated user becomes empty when TRUSTEDUSER is
                    // absent, which makes ConnectToDocuWare log in without impersonation.
                    userName = user.ToString().Trim();
                    userPassword = password.ToString().Trim();
                    Vars.customer = company.ToString().Trim();
                    Vars.organizationName = org.ToString().Trim();
                    Vars.DocuWareServerUrl = server.ToString().Trim();
                    Vars.impersonatedUserName = impersonate?.ToString().Trim() ?? "";

                    setting = dw2winKey.GetValue("PARAMETER");
                    if (setting != null)
                    {
                        Vars.Parameter = setting.ToString().Trim().ToUpper();
                    }

                    setting = dw2winKey.GetValue("DATEINAME");
                    if (setting != null)
                    {
                        if (!string.IsNullOrEmpty(setting.ToString()))
                        {
                            if (string.IsNullOrWhiteSpace(Vars.IEFDATEINAME))
                            {
                                Vars.IEFDATEINAME = setting.ToString().Trim().ToUpper();
                            }
                        }
                    }
                }
                else
                {
                    Tools.WriteLog("Registry entries not found", "E");
                    return 1;
                }
            }
            catch (Exception ex)
            {
                Tools.WriteLog($"Error on registry {ex.Message}", "E");
                return 1;
            }
            finally
            {
                dw2winKey?.Dispose();
                taldavanKey?.Dispose();
                softwareKey?.Dispose();
            }

            return 0;
        }

        /// <summary>
        /// Test mode reads the section Customer:&lt;key&gt; from configuration, where the key is
        /// the --customer value. Returns 9 when the key is missing or the section has no entries, 1
        /// on an exception, and 0 otherwise. Each of user, password, url, trusteduser, org and
        /// parameter overrides the current value only when non-blank, and parameter is upper-cased.
        /// </summary>
        private static int GetLoginDataFromAppsettings(IConfiguration config)
        {
            if (!string.IsNullOrWhiteSpace(Vars.runconfig.customer))
            {
                Vars.customer = Vars.runconfig.customer.Trim();
            }

            if (Vars.trace)
            {
                Tools.WriteLog("GetLoginDataFromAppsettings", "T");
            }

            try
            {
                string? customerKey = Vars.runconfig.customer;
                if (string.IsNullOrWhiteSpace(customerKey))
                {
                    Tools.WriteLog("E=>appsettings customer key is missing", "E");
                    return 9;
                }

                var customerSection = config.GetSection("Customer").GetSection(customerKey);
                if (customerSection == null || !customerSection.GetChildren().Any())
                {
                    Tools.WriteLog($"E=>appsettings customer not found: {customerKey}", "E");
                    return 9;
                }

                Vars.customer = customerKey;
                Tools.WriteLog($"Using appsettings", "I");

                string? userValue = customerSection["user"];
                string? passwordValue = customerSection["password"];
                string? urlValue = customerSection["url"];
                string? trustedValue = customerSection["trusteduser"];
                string? orgValue = customerSection["org"];
                string? parameterValue = customerSection["parameter"];

                if (!string.IsNullOrWhiteSpace(userValue)) userName = userValue.Trim();
                if (!string.IsNullOrWhiteSpace(passwordValue)) userPassword = passwordValue.Trim();
                if (!string.IsNullOrWhiteSpace(urlValue)) Vars.DocuWareServerUrl = urlValue.Trim();
                if (!string.IsNullOrWhiteSpace(trustedValue)) Vars.impersonatedUserName = trustedValue.Trim();
                if (!string.IsNullOrWhiteSpace(orgValue)) Vars.organizationName = orgValue.Trim();
                if (!string.IsNullOrWhiteSpace(parameterValue)) Vars.Parameter = parameterValue.Trim().ToUpperInvariant();
            }
            catch (Exception ex)
            {
                Tools.WriteLog($"Error on appsettings {ex.Message}", "E");
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Commandline mode asks the credentials service at Vars.CredentialsUrl, using the
        /// command-line customer and password, and blocks on the task. An RC of "OK" replaces
        /// customer, user, password, URL, trusted user and organization. Any other RC is shown in a
        /// message box and returns 1, and exceptions also return 1.
        /// </summary>
        private static int GetLoginDataFromServer()
        {
            if (!string.IsNullOrWhiteSpace(Vars.runconfig.customer))
            {
                Vars.customer = Vars.runconfig.customer.Trim();
            }

            if (Vars.trace)
            {
                Tools.WriteLog("GetLoginDataFromServer", "T");
            }

            try
            {
                FasResponse credentials = CredentialsHelper.GetCredentials(Vars.CredentialsUrl, Vars.runconfig.customer, Vars.runconfig.password).Result;
                if (credentials.RC == "OK")
                {
                    Vars.customer = credentials.Customer;
                    userPassword = credentials.Password;
                    Vars.DocuWareServerUrl = credentials.Url;
                    userName = credentials.User;
                    Vars.impersonatedUserName = credentials.TrustedUser;
                    Vars.organizationName = credentials.Org;
                }
                else
                {
                    MessageBox.Show("Callserver:" + credentials.RC);
                    return 1;
                }
            }
            catch (Exception ex)
            {
                Tools.WriteLog($"Error on GetLoginDataFromServer {ex.Message}", "E");
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Logs the release banner with the mode unless some argument, at any position and in any
        /// case, is one of the help, status or service-setup commands.
        /// </summary>
        private static void ShowRunModus(string[] args)
        {
            bool release = true;
            if (args.Length > 0)
            {
                foreach (var arg in args)
                {
                    switch (arg.ToUpperInvariant())
                    {
                        case "HELP":
                            release = false;
                            break;
                        case "UNINSTALL":
                            release = false;
                            break;
                        case "STOP":
                            release = false;
                            break;
                        case "START":
                            release = false;
                            break;
                        case "INSTALL-SERVICE":
                            release = false;
                            break;
                        case "INSTALL-TASK":
                            release = false;
                            break;
                        case "STATUS":
                            release = false;
                            break;
                    }

                    if (!release)
                    {
                        break;
                    }
                }
            }

            if (release)
            {
                Tools.WriteLog($"running in RELEASE modus {Vars.runconfig.mode}", "I");
            }
        }

        /// <summary>
        /// Dispatches to the credential loader for the current mode, compared without case, and
        /// returns that loader's code; an unknown mode returns 1.
        /// </summary>
        private static int ConfigCheck(IConfiguration config)
        {
            if (Vars.runconfig.mode.Equals("registry", StringComparison.InvariantCultureIgnoreCase))
            {
                return GetLoginDataFromRegistry();
            }

            if (Vars.runconfig.mode.Equals("test", StringComparison.InvariantCultureIgnoreCase))
            {
                return GetLoginDataFromAppsettings(config);
            }

            if (Vars.runconfig.mode.Equals("commandline", StringComparison.InvariantCultureIgnoreCase))
            {
                return GetLoginDataFromServer();
            }

            Tools.WriteLog($"E=>Unknown --runconfig mode: {Vars.runconfig.mode}", "E");
            return 1;
        }

        /// <summary>
        /// Returns the first value for the group and parameter, or "" when it is absent or null.
        /// Duplicates log an error, but the first row still wins.
        /// </summary>
        internal static string GetValue(string group, string parm)
        {
            var foundparm = GetIEFScheduleParm(group, parm);
            if (foundparm.Count > 1)
            {
                Tools.WriteLog($"E=>Bitte im Archiv IEF Parameter {group} {parm} kontrollieren - nur ein Eintrag erlaubt!", "E");
            }
            if (foundparm.Count > 0)
            {
                return foundparm[0].Value ?? "";
            }

            return "";
        }

        /// <summary>
        /// A blank or missing value gives defaultValue; any other text except "false" (any case)
        /// counts as true. Example: "FALSE" gives false, while "0" and "no" give true.
        /// </summary>
        internal static bool GetBool(string group, string parm, bool defaultValue)
        {
            string value = GetValue(group, parm);
            if (string.IsNullOrWhiteSpace(value))
                return defaultValue;
            return !value.Equals("false", StringComparison.InvariantCultureIgnoreCase);
        }
        /// <summary>
        /// Default fileTransferMappings rows seeded by EnsureGroupParameters; each is added
        /// separately when its exact text is missing from the group.
        /// </summary>
        private static readonly string[] DefaultFiletransferMappings = new[]
        {
            "DATEIART,dw2sepa,SEPADateien",
            "DATEIART,dw2csv,CSVDateien",
            "DATEIART,dw2xml,XMLDateien",
            "DATEIART,dw2extf,EXTFDateien",
            "DATEIART,default,Sonstiges"
        };

        /// <summary>
        /// Runs the Topshelf host for ScheduleService with the filtered command line from
        /// BuildTopshelfCommandLine, so install, uninstall, start, stop and run all pass through
        /// it. The service runs as LocalSystem with manual start. HostFactory.Run blocks until the
        /// host finishes, and its exit code then becomes the process exit code.
        /// </summary>
        internal class TopshelfConfigure
        {
            internal static void Configure()
            {
                TopshelfExitCode rc = HostFactory.Run(x =>
                {
                    x.ApplyCommandLine(BuildTopshelfCommandLine());

                    x.Service<ScheduleService>(s =>
                    {
                        s.ConstructUsing(name =>
                        {
                            return new ScheduleService();
                        });
                        s.WhenStarted(tc => tc.Start());
                        s.WhenStopped(tc => tc.Stop());
                        // Custom service control commands are passed to
                        // ScheduleService.ExecuteCustomCommand.
                        s.WhenCustomCommandReceived((tc, hc, command) => tc.ExecuteCustomCommand(command));
                    });

                    // setup Serilog
                    x.UseSerilog(Serilog.Log.Logger);

                    //Setup Account that window service use to run.  
                    x.RunAsLocalSystem();

                    x.SetDescription("DW2WIN DocuWare to Windows folder (c) taldavan 2024");
                    x.SetDisplayName("DW2WIN");
                    x.SetServiceName("DW2WIN");
                    x.StartManually();

                    x.AfterInstall(ihc =>
                    {
                        // After installation, the service's registry key is reopened writable, and
                        // its ImagePath is read and written back. ParseArgsFromImagePath later
                        // reads the same value at startup.
                        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
                        {
                            using (RegistryKey workerKey = key.OpenSubKey(ihc.ServiceName, true))
                            {
                                //Configure Service
                                var imagePath = workerKey.GetValue(REG_KEY_IMAGE_PATH) ?? "";
                                workerKey.SetValue(REG_KEY_IMAGE_PATH, imagePath);
                            }
                        }
                    });

                    x.OnException(ex =>
                    {
                        Log.Error(ex, ex.Message);
                    });

                    x.EnableShutdown();

                });

                Environment.ExitCode = (int)rc;

            }
        }
    }
}
