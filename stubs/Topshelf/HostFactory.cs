// Stand-in for Topshelf (and Topshelf.Serilog's UseSerilog): hosts a service class in the console
// and installs it the way Windows records a service, in the registry under
// HKLM\SYSTEM\CurrentControlSet\Services\<name>. The service control manager is a plain
// stand-in: start and stop only check that the service is installed.
using Microsoft.Win32;

namespace Topshelf
{
    public enum TopshelfExitCode
    {
        Ok = 0,
        AbnormalExit = 1,
        ServiceAlreadyInstalled = 1242,
        ServiceNotInstalled = 1060,
        ServiceControlRequestFailed = 1064
    }

    public interface HostControl
    {
    }

    public class InstallHostSettings
    {
        public string ServiceName { get; internal set; }
    }

    public class ServiceConfigurator<T>
    {
        internal Func<string, T> Factory;
        internal Action<T> Started;
        internal Action<T> Stopped;

        public void ConstructUsing(Func<string, T> factory) => Factory = factory;
        public void WhenStarted(Action<T> started) => Started = started;
        public void WhenStopped(Action<T> stopped) => Stopped = stopped;

        // No service control manager here sends custom commands, so the handler is never called.
        public void WhenCustomCommandReceived(Action<T, HostControl, int> command) { }
    }

    public class HostConfigurator
    {
        internal string Command = "run";
        internal string ServiceName = "";
        internal string DisplayName = "";
        internal string Description = "";
        internal Func<string, TopshelfExitCode> Run;
        internal Action<InstallHostSettings> Installed = _ => { };
        internal Action<Exception> Failed = _ => { };
        internal Serilog.ILogger Logger = Serilog.Log.Logger;
        internal string Account = "";
        internal int StartType = 2;

        /// <summary>
        /// This stub takes the whole trimmed command line as a single command word, so options such
        /// as "-servicename:x" leave it unmatched and it falls to the unknown-command branch.
        /// Topshelf instead parses the line into a command plus options that override the
        /// configured settings.
        /// </summary>
        public void ApplyCommandLine(string commandLine) => Command = string.IsNullOrWhiteSpace(commandLine) ? "run" : commandLine.Trim();
        public void UseSerilog(Serilog.ILogger logger) => Logger = logger;
        public void RunAsLocalSystem() => Account = "LocalSystem";
        public void SetDescription(string description) => Description = description;
        public void SetDisplayName(string displayName) => DisplayName = displayName;
        public void SetServiceName(string serviceName) => ServiceName = serviceName;
        public void StartManually() => StartType = 3;
        public void AfterInstall(Action<InstallHostSettings> installed) => Installed = installed;
        public void OnException(Action<Exception> failed) => Failed = failed;

        // The stand-in has no service control manager that could announce a shutdown.
        public void EnableShutdown() { }

        public void Service<T>(Action<ServiceConfigurator<T>> configure)
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            Run = name => RunService(service, name);
        }

        private TopshelfExitCode RunService<T>(ServiceConfigurator<T> configurator, string name)
        {
            var stop = new ManualResetEventSlim();
            ConsoleCancelEventHandler cancel = (s, e) => { e.Cancel = true; stop.Set(); };
            EventHandler exit = (s, e) => stop.Set();
            Console.CancelKeyPress += cancel;
            AppDomain.CurrentDomain.ProcessExit += exit;
            try
            {
                T service = configurator.Factory(name);
                Logger.Information("Starting {Service} (Ctrl+C stops it)", name);
                configurator.Started(service);
                stop.Wait();
                configurator.Stopped(service);
                Logger.Information("{Service} stopped", name);
                return TopshelfExitCode.Ok;
            }
            catch (Exception ex)
            {
                Failed(ex);
                return TopshelfExitCode.AbnormalExit;
            }
            finally
            {
                Console.CancelKeyPress -= cancel;
                AppDomain.CurrentDomain.ProcessExit -= exit;
            }
        }
    }

    public static class HostFactory
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

        public static TopshelfExitCode Run(Action<HostConfigurator> configure)
        {
            var host = new HostConfigurator();
            configure(host);
            string name = host.ServiceName;

            switch (host.Command.ToLowerInvariant())
            {
                case "run":
                    return host.Run(name);

                case "install":
                    if (IsInstalled(name))
                    {
                        host.Logger.Error("The {Service} service is already installed.", name);
                        return TopshelfExitCode.ServiceAlreadyInstalled;
                    }
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServicesKey + "\\" + name))
                    {
                        key.SetValue("ImagePath", "\"" + System.Reflection.Assembly.GetEntryAssembly().Location + "\"");
                        key.SetValue("DisplayName", host.DisplayName);
                        key.SetValue("Description", host.Description);
                        key.SetValue("Start", host.StartType, RegistryValueKind.DWord);
                        key.SetValue("ObjectName", host.Account);
                    }
                    host.Installed(new InstallHostSettings { ServiceName = name });
                    host.Logger.Information("The {Service} service was installed.", name);
                    return TopshelfExitCode.Ok;

                case "uninstall":
                    if (!IsInstalled(name))
                    {
                        host.Logger.Error("The {Service} service is not installed.", name);
                        return TopshelfExitCode.ServiceNotInstalled;
                    }
                    Registry.LocalMachine.DeleteSubKeyTree(ServicesKey + "\\" + name);
                    host.Logger.Information("The {Service} service was uninstalled.", name);
                    return TopshelfExitCode.Ok;

                case "start":
                case "stop":
                    if (!IsInstalled(name))
                    {
                        host.Logger.Error("The {Service} service is not installed.", name);
                        return TopshelfExitCode.ServiceNotInstalled;
                    }
                    host.Logger.Information("The {Service} service was sent {Command}.", name, host.Command);
                    return TopshelfExitCode.Ok;

                default:
                    host.Logger.Error("Unknown command: {Command}", host.Command);
                    return TopshelfExitCode.ServiceControlRequestFailed;
            }
        }

        private static bool IsInstalled(string name)
        {
            using RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + name);
            return key != null;
        }
    }
}
