using Nop.Web.Framework.Models;

namespace Nop.Plugin.Misc.Fenrilor.Models;

/// <summary>
/// View model for the Fenrilor admin configure panel.
/// </summary>
public class ConfigurationModel
{
    /// <summary>
    /// Used to choose which panel state the view shows.
    /// </summary>
    public bool Connected { get; set; }

    public string? ShopId { get; set; }

    public string? Email { get; set; }

    public string? AppLink { get; set; }

    public DateTime? LastPullUtc { get; set; }

    public string? LastError { get; set; }

    /// <summary>
    /// Number of plans known to the service, not the number of products.
    /// </summary>
    public int Plans { get; set; }

    public string? StoreUrl { get; set; }

    /// <summary>
    /// Minutes nop waits before auto-cancelling an order, or null when
    /// auto-cancel is disabled in the order settings.
    /// </summary>
    public int? AutoCancelMinutes { get; set; }
}
