using Nop.Core;

namespace Nop.Plugin.Misc.Fenrilor.Domain;

/// <summary>
/// One outgoing event waiting for delivery. It stays pending while SentOnUtc is null; Attempts
/// counts the tries so far.
/// </summary>
public class FenrilorOutboxItem : BaseEntity
{
    /// string — the Fenrilor event name
    public string EventType { get; set; } = null!;

    /// string — the event payload serialised as JSON
    public string PayloadJson { get; set; } = null!;

    /// int — delivery attempts so far
    public int Attempts { get; set; }

    /// DateTime — when the event was queued, UTC
    public DateTime CreatedOnUtc { get; set; }

    /// DateTime? — when delivery succeeded; null while pending
    public DateTime? SentOnUtc { get; set; }
}
