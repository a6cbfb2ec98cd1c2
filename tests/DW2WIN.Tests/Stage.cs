/*
 * Fixtures shared by the DW2WIN tests. Stage gives each test a fresh temporary root holding a copy
 * of the archive data, a Mono registry folder and a task folder. It runs DW2WIN.exe under mono
 * with environment variables pointing at them. Taldavan starts the Python licence and credentials
 * server and points the stage's settings overlay at it, LogCapture replaces the global Serilog
 * logger, and Program resets and drives the program's static Vars in-process. Because Vars,
 * Log.Logger and the overlay files beside the exe are shared, parallel test execution is turned
 * off.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Security;
using System.Text;
using DocuWare.Platform.ServerClient;
using DW2WIN.DocuWare;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DW2WIN.Tests
{
    /// <summary>
    /// A temporary place for one test: a copy of the stand-in archive, a registry folder and a task
    /// folder; runs the built DW2WIN.exe under mono against them.
    /// </summary>
    internal sealed class Stage : IDisposable
    {
        /// <summary>
        /// The folder of the test assembly, which holds DW2WIN.exe and the appsettings overlays.
        /// </summary>
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Found by climbing to the folder that holds DW2WIN.sln; the stubs are read from there.
        /// </summary>
        public static readonly string Repo = FindRepo(Bin);

        /// <summary>
        /// A new Guid in "N" form keeps every stage's root distinct.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "dw2win-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A unique environment name means that appsettings.&lt;name&gt;.json, selected through
        /// ASPNETCORE_ENVIRONMENT, is read only by this stage's runs.
        /// </summary>
        public readonly string Environment = "Test" + Guid.NewGuid().ToString("N");
        public string Archive => Path.Combine(Root, "archive");
        public string Registry => Path.Combine(Root, "registry");
        public string Tasks => Path.Combine(Root, "tasks");
        public string Export => Path.Combine(Root, "export");
        public string Url => new Uri(Archive).AbsoluteUri;

        public Stage()
        {
            // temp serves as TEMP, TMPDIR and log folder. Only Archive and its files folder are
            // created beforehand, so the copied data must sit in those.
            Directory.CreateDirectory(Path.Combine(Root, "temp"));
            Directory.CreateDirectory(Path.Combine(Archive, "files"));
            string data = Path.Combine(Repo, "stubs", "data", "archive");
            foreach (string file in Directory.GetFiles(data, "*", SearchOption.AllDirectories))
            {
                // The relative path is cut after the data folder and its separator, then rebuilt
                // under Archive.
                File.Copy(file, Path.Combine(Archive, file.Substring(data.Length + 1)));
            }
        }

        private static string FindRepo(string folder)
        {
            // TrimEnd('/') is needed because BaseDirectory ends with a slash, and
            // GetDirectoryName("/a/b/") would return "/a/b" itself instead of the parent.
            while (!File.Exists(Path.Combine(folder, "DW2WIN.sln")))
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            return folder;
        }

        /// <summary>
        /// For example, @"SYSTEM\CurrentControlSet\Services\DW2WIN" maps to
        /// Registry/LocalMachine/system/currentcontrolset/services/dw2win/values.xml.
        /// </summary>
        private string RegistryFile(string key) => Path.Combine(Registry, "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'), "values.xml");

        /// <summary>Writes HKLM values the way Mono keeps them.</summary>
        public void SetRegistry(string key, params (string Name, string Value)[] values)
        {
            // Writes the whole file, replacing any values already stored for the key.
            string file = RegistryFile(key);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var xml = new StringBuilder("<values>\n");
            foreach (var (name, value) in values)
                xml.Append($"<value name=\"{name}\" type=\"string\">{SecurityElement.Escape(value)}</value>\n");
            File.WriteAllText(file, xml.Append("</values>\n").ToString());
        }

        public string ReadRegistry(string key, string name)
        {
            string file = RegistryFile(key);
            // Returns null both for a key without a file and, through ?., for a name that is not
            // in it.
            if (!File.Exists(file))
                return null;
            return System.Xml.Linq.XDocument.Load(file).Root.Elements("value")
                .FirstOrDefault(v => (string)v.Attribute("name") == name)?.Value;
        }

        /// <summary>The registry values of a user of the stand-in archive.</summary>
        public void RegisterLogin(string password = "dw-secret", params (string Name, string Value)[] more)
        {
            // The extra values follow the fixed five. Because SetRegistry replaces the file, any
            // other values of the key are dropped.
            SetRegistry(@"Software\taldavan\DW2WIN", new[] { ("CUSTOMER", "demo"), ("USER", "dwadmin"), ("PASSWORD", password), ("ORG", "Demo Org"), ("URL", Url) }.Concat(more).ToArray());
        }

        /// <summary>An appsettings overlay next to DW2WIN.exe, used by this stage's runs only.</summary>
        public void Settings(string json)
        {
            // Taldavan writes the same file, so the latest call replaces the whole overlay rather
            // than adding to it.
            File.WriteAllText(Path.Combine(Bin, "appsettings." + Environment + ".json"), json);
        }

        /// <summary>
        /// Runs with empty standard input.
        /// </summary>
        public (int ExitCode, string Output) Run(params string[] args) => RunWithInput("", args);

        public (int ExitCode, string Output) RunWithInput(string input, params string[] args)
        {
            // Each argument is wrapped in double quotes so that values containing spaces stay one
            // argument.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "DW2WIN.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Mono keeps its registry under MONO_REGISTRY_PATH, and the schtasks from stubs/bin,
            // found first on PATH, writes under SCHTASKS_ROOT.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
            start.EnvironmentVariables["SCHTASKS_ROOT"] = Tasks;
            start.EnvironmentVariables["PATH"] = Path.Combine(Repo, "stubs", "bin") + ":" + System.Environment.GetEnvironmentVariable("PATH");
            start.EnvironmentVariables["ASPNETCORE_ENVIRONMENT"] = Environment;
            // Both TEMP and TMPDIR are set, so the child's temporary files land in the stage's
            // temp folder.
            start.EnvironmentVariables["TEMP"] = start.EnvironmentVariables["TMPDIR"] = Path.Combine(Root, "temp");
            // Removes DISPLAY so the child sees no X display.
            start.EnvironmentVariables.Remove("DISPLAY");

            var output = new StringBuilder();
            using var process = new Process { StartInfo = start };
            // Both streams feed one buffer under a lock, because the two handlers run on different
            // threads. Lines from the two streams may interleave.
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Closing stdin after the input means a prompt that reads more gets end-of-file
            // instead of waiting.
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            // The child gets two minutes; after that it is killed, and the exception carries the
            // output so far.
            if (!process.WaitForExit(120000))
            {
                process.Kill();
                throw new TimeoutException("DW2WIN " + string.Join(" ", args) + " did not end:\n" + output);
            }
            // The parameterless WaitForExit also waits for the asynchronous stream reads to drain,
            // so the last lines are in the buffer.
            process.WaitForExit();
            lock (output) return (process.ExitCode, output.ToString());
        }

        public void Dispose()
        {
            // File.Delete does not throw for a missing overlay. An IOException while deleting the
            // root is swallowed so that teardown cannot fail the test.
            File.Delete(Path.Combine(Bin, "appsettings." + Environment + ".json"));
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// stubs/taldavan/server.py on a free port of 127.0.0.1, with the credentials record of the stage's
    /// archive; the stage's runs get LicenseUrl and CredentialsUrl pointed at it.
    /// </summary>
    internal sealed class Taldavan : IDisposable
    {
        private readonly Process server;
        public readonly string Url;

        public Taldavan(Stage stage)
        {
            // The port is chosen before the server starts and is passed to it as an argument.
            int port = FreePort();
            Url = "http://127.0.0.1:" + port;
            string credentials = Path.Combine(stage.Root, "credentials.json");
            // One credentials record: customer demo with password demo-secret resolves to the
            // archive login dwadmin with dw-secret at this stage's Url.
            File.WriteAllText(credentials, "[{\"Customer\": \"demo\", \"CustomerPassword\": \"demo-secret\", \"User\": \"dwadmin\", " +
                                           "\"Password\": \"dw-secret\", \"Url\": \"" + stage.Url + "\", \"Org\": \"Demo Org\", \"TrustedUser\": \"\"}]");
            server = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Stage.Repo, "stubs", "taldavan", "server.py")}\" {port} \"{credentials}\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true
            });
            // Stderr is read and discarded so that a full pipe cannot block the server.
            server.ErrorDataReceived += (s, e) => { };
            server.BeginErrorReadLine();
            // Overwrites any overlay written earlier for this stage.
            stage.Settings("{ \"LicenseUrl\": \"" + Url + "\", \"CredentialsUrl\": \"" + Url + "/api/credentials\" }");
            // Waits up to 100 tries at 100 ms and returns on the first connection the port
            // accepts.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; } catch (SocketException) { Thread.Sleep(100); }
            }
            throw new Exception("taldavan stand-in did not start");
        }

        /// <summary>
        /// Port 0 lets the system pick a free port. The listener is stopped at once so that the
        /// caller can bind that port.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Waiting after Kill lets the port and the process be gone before the next test
            // starts.
            server.Kill();
            server.WaitForExit();
        }
    }

    /// <summary>The program's log, kept for the test to read.</summary>
    internal sealed class LogCapture : ILogEventSink
    {
        public readonly List<string> Lines = new List<string>();

        /// <summary>
        /// Each new instance replaces the global Log.Logger at Verbose level so that every event is
        /// captured; the instance constructed last is the one that receives events.
        /// </summary>
        public LogCapture()
        {
            Log.Logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Sink(this).CreateLogger();
        }

        public void Emit(LogEvent logEvent)
        {
            // RenderMessage fills the placeholders from the event's own properties. The lock is
            // there because the scheduler logs from other threads.
            lock (Lines) Lines.Add(logEvent.RenderMessage());
        }

        public bool Has(string text)
        {
            lock (Lines) return Lines.Any(l => l.Contains(text));
        }
    }

    /// <summary>The program's state as Main leaves it after logging in to the stage's archive, for runs behind the licence.</summary>
    internal static class Program
    {
        /// <summary>
        /// Clears the static state that an earlier run or test left in Vars, then logs in as
        /// dwadmin and opens the IEF cabinet, which holds the parameter document.
        /// </summary>
        public static void LogIn(Stage stage)
        {
            IEFSuite.argparms = new string[0];
            Vars.suppressProcessExit = true;
            Vars.init = false;
            Vars.initArgs = new InitArgs();
            Vars.configurations.Clear();
            Vars.configurationPattern = "";
            Vars.DwDocId = "";
            Vars.IEFDATEINAME = "";
            Vars.Licenses.Clear();
            Vars.taldavanOK = true;
            Vars.exportinterval = "0";
            Vars.scheduler = null;
            Vars.scheduledExportInterval = "";
            // Both folders end in '/', and both point at the same temp folder the child processes
            // use.
            Vars.logdir = Path.Combine(stage.Root, "temp") + "/";
            Vars.DocuWareServerUrl = stage.Url;
            Vars.organizationName = "Demo Org";
            Vars.platformClient = new PlatformClient(stage.Url, "Demo Org", "dwadmin", "dw-secret");
            Vars.Token = Vars.platformClient.GetMultiusageToken(TimeSpan.FromHours(1));
            Vars.fileCabinet = Vars.platformClient.GetFileCabinet("IEF").GetFileCabinetFromSelfRelation();
            Filetransfer.sysTemp = Path.Combine(stage.Root, "temp") + "/";
        }

        public static void License(params string[] modules)
        {
            // Each module is added with the value "OK".
            foreach (string module in modules)
                Vars.Licenses.Add(new KeyValuePair<string, string>(module, "OK"));
        }

        /// <summary>init -g demo -a Buchhaltung, then exportBasisFolder and the given values of the group DW2WIN.demo.</summary>
        public static void Configure(Stage stage, params (string Parm, string Value)[] values)
        {
            // Init mode is on only around RunInit, so the calls that follow run as a normal run.
            // The group is given in full here, whereas the command line takes only "demo".
            Vars.init = true;
            Vars.initArgs = new InitArgs { Group = "DW2WIN.demo", Archive = "Buchhaltung" };
            IEFSuite.RunInit();
            Vars.init = false;
            // exportBasisFolder comes first, then the given values, all in the group DW2WIN.demo.
            SetParameters(new[] { ("DW2WIN.demo", "exportBasisFolder", stage.Export) }.Concat(values.Select(v => ("DW2WIN.demo", v.Parm, v.Value))).ToArray());
        }

        /// <summary>Sets (or adds) rows of the parameter table, as an administrator does in DocuWare.</summary>
        public static void SetParameters(params (string Group, string Parm, string Value)[] values)
        {
            // The parameter document is the one whose DATEIART is "PARAMETER"; indexing [0] throws
            // if there is none.
            var query = new DialogExpression { Condition = new List<DialogExpressionCondition> { DialogExpressionCondition.Create("DATEIART", "PARAMETER") }, Count = 1 };
            Document document = Vars.platformClient.GetAllDocumentsByQuery("IEF", false, query)[0].GetDocumentFromSelfRelation();
            var table = (DocumentIndexFieldTable)document.Fields.First(f => f.FieldName == "PARAMETER").Item;
            foreach (var (group, parm, value) in values)
            {
                // Column 0 holds the group, column 1 the parameter and column 2 the value, all
                // compared without regard to case. For example, ("DW2WIN.DEMO",
                // "exportBasisFolder") matches a stored row "DW2WIN.demo" / "EXPORTBASISFOLDER".
                var row = table.Row.FirstOrDefault(r => group.Equals((string)r.ColumnValue[0].Item, StringComparison.OrdinalIgnoreCase) && parm.Equals((string)r.ColumnValue[1].Item, StringComparison.OrdinalIgnoreCase));
                if (row == null)
                    table.Row.Add(row = new DocumentIndexFieldTableRow { ColumnValue = { DocumentIndexField.Create("PARAM_GROUP", group), DocumentIndexField.Create("PARAM_PARM", parm), DocumentIndexField.Create("PARAM_VALUE", "") } });
                row.ColumnValue[2].Item = value;
            }
            // Sends the whole PARAMETER table back in one change.
            Vars.platformClient.ChangeIndexValues(document, new List<DocumentIndexField> { document.Fields.First(f => f.FieldName == "PARAMETER") });
        }

        /// <summary>What Main does for each valid, selected config once the licence is there.</summary>
        public static void Export()
        {
            // Reloads the runtime from the table, applies the selection filter, keeps only valid
            // configs whose cabinet was found, and runs each file transfer with index 0.
            IEFSuite.LoadRuntimeFromParameterTable();
            foreach (DW2WINConfig config in IEFSuite.ApplyConfigurationSelectionFilter(Vars.Configs).Where(c => c.IsValid && c.FileCabinet != null))
                IEFSuite.CreateFiletransferForConfig(config, 0).RunFiletransfer();
        }

        public static string[] Exported(Stage stage)
        {
            // Returns paths relative to the export folder, sorted, or an empty array if nothing
            // was ever exported.
            return Directory.Exists(stage.Export)
                ? Directory.GetFiles(stage.Export, "*", SearchOption.AllDirectories).Select(f => f.Substring(stage.Export.Length + 1)).OrderBy(f => f).ToArray()
                : new string[0];
        }
    }
}
