/*
 * Runs the export as a Quartz job inside the Windows service. Start loads the global settings,
 * builds the scheduler into the shared Vars.scheduler, stores the durable ExportJob, calls the
 * trigger rescheduling and starts the scheduler. Stop shuts the scheduler down and then closes the
 * shared Vars.platformClient connection. Each ExportJob run makes sure a DocuWare connection
 * exists, reloads the parameter table, may reschedule again, requires a dw2win licence and runs
 * one file transfer for each selected valid configuration.
 */
using Quartz;
using Quartz.Impl;

namespace DW2WIN
{
    /// <summary>
    /// The Windows service: runs the export on a Quartz schedule whose interval is GLOBAL exportInterval.
    /// </summary>
    public class ScheduleService
    {
        internal static readonly JobKey ExportJobKey = new JobKey("DW2WIN", "IEF");

        public void Start()
        {
            IEFSuite.LoadGlobalSettingsForScheduling();
            Vars.scheduler = new StdSchedulerFactory().GetScheduler().GetAwaiter().GetResult();
            // StoreDurably lets the job be added without a trigger; Quartz rejects a non-durable
            // job added on its own.
            IJobDetail job = JobBuilder.Create<ExportJob>().WithIdentity(ExportJobKey).StoreDurably().Build();
            // With replace set to true, an existing job under the same key is overwritten.
            Vars.scheduler.AddJob(job, true).GetAwaiter().GetResult();
            IEFSuite.TryRescheduleTriggerIfNeeded();
            Vars.scheduler.Start().GetAwaiter().GetResult();
        }

        public void Stop()
        {
            // Shutdown(true) waits for a running export to finish, so the connection below is not
            // closed under it.
            Vars.scheduler?.Shutdown(true).GetAwaiter().GetResult();
            try { Vars.platformClient?.CloseConnection(); } catch (Exception ex) { Tools.WriteLog($"W=>Error closing connection: {ex.Message}", "W"); }
        }

        /// <summary>Any custom command runs the export now.</summary>
        public void ExecuteCustomCommand(int command)
        {
            Tools.WriteLog($"I=>Custom command {command}: running export now", "I");
            // Fires the stored job once. Because of DisallowConcurrentExecution, this run waits
            // while another run is still in progress.
            Vars.scheduler.TriggerJob(ExportJobKey).GetAwaiter().GetResult();
        }
    }

    /// <summary>One scheduled export run; never two at once.</summary>
    [DisallowConcurrentExecution]
    internal class ExportJob : IJob
    {
        public Task Execute(IJobExecutionContext context)
        {
            // Returning normally leaves the trigger in place, so the next scheduled firing tries
            // to connect again.
            if (!IEFSuite.EnsureDocuWareConnectionForScheduledJob())
            {
                Tools.WriteLog("E=>No DocuWare connection for the scheduled run; retrying on schedule.", "E");
                return Task.CompletedTask;
            }

            IEFSuite.LoadRuntimeFromParameterTable();
            IEFSuite.TryRescheduleTriggerIfNeeded();

            // A missing dw2win entry gives a default pair with a null Value, so a missing licence
            // and an empty one both stop the run.
            if (string.IsNullOrEmpty(Vars.Licenses.Find(x => x.Key.Equals("dw2win", StringComparison.CurrentCultureIgnoreCase)).Value))
            {
                Tools.WriteLog("*** No license for dw2win ***", "E");
                return Task.CompletedTask;
            }

            foreach (DW2WINConfig config in IEFSuite.ApplyConfigurationSelectionFilter(Vars.Configs))
            {
                if (!config.IsValid || config.FileCabinet == null)
                    continue;
                // Each configuration gets its own try block, so one failing transfer is logged and
                // the rest still run.
                try
                {
                    IEFSuite.CreateFiletransferForConfig(config, 0).RunFiletransfer();
                }
                catch (Exception ex)
                {
                    Tools.WriteLog($"Error calling Filetransfer: {ex.Message}", "E");
                }
            }

            return Task.CompletedTask;
        }
    }
}
