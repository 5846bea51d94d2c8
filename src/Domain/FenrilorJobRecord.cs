using Nop.Core;

namespace Nop.Plugin.Misc.Fenrilor.Domain;

/// <summary>
/// One processing job received from the Fenrilor sync server.
/// </summary>
public class FenrilorJobRecord : BaseEntity
{
    /// int — the job_id assigned by the Fenrilor server
    public int JobId { get; set; }

    /// int — the order the job belongs to
    public int OrderId { get; set; }

    /// DateTime — when the job was recorded, UTC
    public DateTime CreatedOnUtc { get; set; }
}
