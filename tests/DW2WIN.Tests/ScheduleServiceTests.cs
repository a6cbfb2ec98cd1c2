/*
 * Runs ScheduleService inside the test process against the Stage's archive and reads its log
 * through LogCapture. Without a licence it logs the no-licence line and exports nothing. With a
 * licence it schedules the interval, exports at once, and leaves the scheduler shut down after
 * Stop. A second test checks that a log line leaves no property on the log context.
 */
using Serilog;
using Xunit;

namespace DW2WIN.Tests
{
    public class ScheduleServiceTests
    {
        /// <summary>
        /// Polls up to 300 times at 100 ms, about 30 seconds. It then checks once more, so a
        /// condition that turns true at the very end still counts.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 300 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        [Fact]
        public void TheServiceSchedulesTheIntervalAndExportsAtOnceOnlyWithTheLicence()
        {
            using var stage = new Stage();
            var log = new LogCapture();
            Program.LogIn(stage);
            // The filter keeps only documents whose DATEIART matches "dw2sepa", so exactly one
            // file is expected.
            Program.Configure(stage, ("exportFilterFileTransfer", "DATEIART,dw2sepa"));
            Program.SetParameters(("GLOBAL", "exportInterval", "1"));

            var unlicensed = new ScheduleService();
            unlicensed.Start();
            Assert.True(WaitFor(() => log.Has("*** No license for dw2win ***")));
            unlicensed.Stop();
            Assert.Empty(Program.Exported(stage));

            // Logs in again to reset the static state the first service left behind, including its
            // scheduler and licences.
            Program.LogIn(stage);
            Program.License("DW2WIN");
            var service = new ScheduleService();
            service.Start();

            // Checked right after Start without waiting, so the rescheduling must already be
            // logged when Start returns.
            Assert.True(log.Has("Rescheduled trigger: exportinterval=1"));
            Assert.True(WaitFor(() => Program.Exported(stage).Length == 1));
            Assert.Equal("SEPADateien/sepa-2026-11.1.pdf", Program.Exported(stage)[0]);
            service.Stop();
            Assert.True(Vars.scheduler.IsShutdown);
        }

        /// <summary>The service logs on for as long as it runs: a log line must not leave its properties on the log context.</summary>
        [Fact]
        public void ALogLineLeavesNoPropertyBehindForTheNextOne()
        {
            var log = new LogCapture();
            // FromLogContext means that a Severity property still pushed after WriteLog would fill
            // the placeholder. The message only renders literally if nothing is left behind.
            Log.Logger = new LoggerConfiguration().Enrich.FromLogContext().WriteTo.Sink(log).CreateLogger();

            Tools.WriteLog("exported", "E");
            Log.Information("next: {Severity}");

            Assert.True(log.Has("next: {Severity}"));
        }
    }
}
