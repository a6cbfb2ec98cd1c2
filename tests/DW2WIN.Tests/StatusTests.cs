/*
 * Exercises the tool's status command end to end: each test builds a fresh Stage, disposed by
 * using, runs commands through it and asserts on the returned exit code and printed output. Tests
 * change stored login values or install the service or task between runs to see how the report and
 * exit code react.
 */
using Xunit;

namespace DW2WIN.Tests
{
    public class StatusTests
    {
        [Fact]
        public void StatusOfAnEmptyInstallation()
        {
            using var stage = new Stage();

            // With nothing registered, the startup check is skipped, so status still exits 0.
            var status = stage.Run("status");

            Assert.Equal(0, status.ExitCode);
            Assert.Contains("CUSTOMER      missing", status.Output);
            Assert.Contains("PASSWORD      missing", status.Output);
            Assert.Contains("Service DW2WIN: not installed", status.Output);
            Assert.Contains(@"\taldavan\DW2WIN Start: missing", status.Output);
            Assert.Contains("STARTUPCHOICE not set: no check", status.Output);
        }

        [Fact]
        public void StartupChoiceMismatchesAreReported()
        {
            using var stage = new Stage();
            stage.RegisterLogin("dw-secret", ("STARTUPCHOICE", "service"));

            var without = stage.Run("status");
            // Exit code 1 is how status signals a startup-choice mismatch.
            Assert.Equal(1, without.ExitCode);
            Assert.Contains("MISMATCH: STARTUPCHOICE=service, but the service DW2WIN is not installed", without.Output);

            stage.Run("install-service", "--nopause");
            var with = stage.Run("status");
            Assert.Equal(0, with.ExitCode);
            Assert.DoesNotContain("MISMATCH", with.Output);
            Assert.Contains("Service DW2WIN: installed", with.Output);
            // Once the service exists, the hourly task is reported as disabled.
            Assert.Contains(@"\taldavan\DW2WIN Start: disabled", with.Output);

            stage.RegisterLogin("dw-secret", ("STARTUPCHOICE", "task"));
            // Even after install-task, the task is expected to count as missing or disabled, so
            // status exits 1.
            stage.Run("install-task", "--nopause");
            var task = stage.Run("status");
            Assert.Equal(1, task.ExitCode);
            Assert.Contains(@"MISMATCH: STARTUPCHOICE=task, but the hourly task \taldavan\DW2WIN is missing or disabled", task.Output);
        }

        [Fact]
        public void CheckLogsInWithTheRegistryCredentialsAndNeverShowsThePassword()
        {
            using var stage = new Stage();
            stage.RegisterLogin("not-the-password");

            // The short -k and the long --check both trigger the login check.
            var wrong = stage.Run("status", "-k");
            Assert.Equal(1, wrong.ExitCode);
            Assert.Contains("DocuWare login failed: Invalid user credentials", wrong.Output);
            Assert.Contains("PASSWORD      set", wrong.Output);
            // The stored password only appears as set, never as its value.
            Assert.DoesNotContain("not-the-password", wrong.Output);

            stage.RegisterLogin();
            var right = stage.Run("status", "--check");
            Assert.Equal(0, right.ExitCode);
            Assert.Contains("DocuWare login OK: organization Demo Org", right.Output);
            Assert.DoesNotContain("dw-secret", right.Output);
        }
    }
}
