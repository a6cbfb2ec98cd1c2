/*
 * Plain data holder for a scheduled task's existence, path, enabled flag, state, run times, last
 * result and error text.
 */
namespace DW2WIN;

internal sealed class ScheduledTaskStatus
{
    public bool Exists { get; set; }
    public string Path { get; set; } = "";
    public bool Enabled { get; set; }
    public string State { get; set; } = "";
    public DateTime? NextRun { get; set; }
    public DateTime? LastRun { get; set; }
    public int? LastResult { get; set; }
    public string Error { get; set; } = "";
}
