/*
 * Drives the setup verbs through DW2WIN.exe in a Stage: installing the task and the service, start
 * and stop, uninstall, a failing task scheduler, and an option in the service's ImagePath that a
 * later run picks up. Results are read back from the task JSON files written under SCHTASKS_ROOT
 * by the schtasks that stubs/bin puts first on PATH, and from the Mono registry files.
 */
using Xunit;

namespace DW2WIN.Tests
{
    public class ServiceAndTaskTests
    {
        /// <summary>
        /// The key as the program names it; Stage maps it to lower-cased folders.
        /// </summary>
        private const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\DW2WIN";

        /// <summary>
        /// Each task is kept as one JSON file named after the task, under the "taldavan" folder.
        /// </summary>
        private static string Task(Stage stage, string name) => Path.Combine(stage.Tasks, "taldavan", name + ".json");

        [Fact]
        public void InstallStartStopAndUninstallTheServiceAndItsTasks()
        {
            using var stage = new Stage();

            // Before installation, start only reports that the service is missing; the exit code
            // is not checked.
            var early = stage.Run("start", "--nopause");
            Assert.Contains("The DW2WIN service is not installed.", early.Output);

            // The hourly task is created disabled. It runs the exe with --nopause every 60
            // minutes, Monday to Friday.
            var hourly = stage.Run("install-task", "--nopause");
            Assert.Equal(0, hourly.ExitCode);
            string task = File.ReadAllText(Task(stage, "DW2WIN"));
            Assert.Contains("\"enabled\": false", task);
            Assert.Contains("DW2WIN.exe\\\" --nopause", task);
            Assert.Contains("\"repeatMinutes\": 60", task);
            // The replaces strip line breaks, indentation and bracket padding, so the weekday list
            // matches whatever layout the JSON is written in.
            Assert.Contains("\"MON\", \"TUE\", \"WED\", \"THU\", \"FRI\"", task.Replace("\n", "").Replace("    ", " ").Replace("[ ", "").Replace(" ]", ""));

            var install = stage.Run("install-service", "--nopause");
            Assert.Equal(0, install.ExitCode);
            // The service runs the quoted exe, and Start "3" is the Windows demand-start type.
            Assert.EndsWith("DW2WIN.exe\"", stage.ReadRegistry(ServiceKey, "ImagePath"));
            Assert.Equal("3", stage.ReadRegistry(ServiceKey, "Start"));
            // Installing the service also adds a task that starts it and one that stops it at
            // 19:00.
            Assert.Contains("\" start\"", File.ReadAllText(Task(stage, "DW2WIN Start")));
            Assert.Contains("\"19:00\"", File.ReadAllText(Task(stage, "DW2WIN Stop")));

            foreach (string command in new[] { "start", "stop" })
            {
                var run = stage.Run(command, "--nopause");
                Assert.Equal(0, run.ExitCode);
                Assert.Contains("The DW2WIN service was sent " + command, run.Output);
            }

            var uninstall = stage.Run("uninstall", "--nopause");
            Assert.Equal(0, uninstall.ExitCode);
            // Uninstall removes the service value and every task file.
            Assert.Null(stage.ReadRegistry(ServiceKey, "ImagePath"));
            Assert.Empty(Directory.GetFiles(Path.Combine(stage.Tasks, "taldavan")));
        }

        [Fact]
        public void InstallTaskReportsAFailingTaskScheduler()
        {
            using var stage = new Stage();
            // A file where the tasks folder should be makes schtasks fail, and install-task passes
            // the ERROR on with exit code 1.
            File.WriteAllText(stage.Tasks, "a file, not a folder");

            var run = stage.Run("install-task", "--nopause");

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("install-task failed: ERROR:", run.Output);
        }

        [Fact]
        public void AnOptionInTheServiceImagePathAppliesToALaterRun()
        {
            using var stage = new Stage();
            using var taldavan = new Taldavan(stage);
            Assert.Equal(0, stage.Run("install-service", "--nopause").ExitCode);
            stage.RegisterLogin();
            Assert.Equal(0, stage.Run("init", "-g", "demo", "-a", "Buchhaltung", "--nopause").ExitCode);
            string imagePath = stage.ReadRegistry(ServiceKey, "ImagePath");
            // SetRegistry rewrites the whole values file, so after this call only ImagePath
            // remains for the service key.
            stage.SetRegistry(ServiceKey, ("ImagePath", imagePath + " --configurations=DW2WIN.a"));

            var run = stage.Run("--nopause");

            // The pattern DW2WIN.a does not select DW2WIN.DEMO, so that config is skipped. The run
            // echoes the option and ends with exit code 4.
            Assert.Contains("Skipping config (selection): DW2WIN.DEMO", run.Output);
            Assert.Contains("--configurations=DW2WIN.a", run.Output);
            Assert.Equal(4, run.ExitCode);
        }
    }
}
