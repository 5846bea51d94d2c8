using Nop.Services.ScheduleTasks;

namespace Nop.Plugin.Misc.Fenrilor.Services;

/// <summary>
/// Runs on the nop task scheduler; each run performs one full Fenrilor sync.
/// </summary>
public class FenrilorSyncTask : IScheduleTask
{
    private readonly FenrilorService _fenrilor;

    public FenrilorSyncTask(FenrilorService fenrilor)
    {
        _fenrilor = fenrilor;
    }

    public Task ExecuteAsync() => _fenrilor.SyncAsync();
}
