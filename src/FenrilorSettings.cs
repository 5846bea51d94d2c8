using Nop.Core.Configuration;

namespace Nop.Plugin.Misc.Fenrilor;

/// <summary>
/// Fenrilor recurring subscriptions plugin settings: the connection pair (shop id + signing secret),
/// the API host and the state of the background sync.
/// </summary>
public class FenrilorSettings : ISettings
{
    /// <summary>
    /// Shop id issued at registration.
    /// </summary>
    public string ShopId { get; set; }

    /// <summary>
    /// Shop signing secret in encrypted form; it signs every request to the API.
    /// </summary>
    public string SecretEncrypted { get; set; }

    /// <summary>
    /// Base URL of the API the plugin talks to.
    /// </summary>
    public string ApiBaseUrl { get; set; } = "https://fenrilor.dev";

    /// <summary>
    /// Id of the product attribute that carries the subscription frequency.
    /// </summary>
    public int ProductAttributeId { get; set; }

    /// <summary>
    /// The last configuration answer as raw JSON.
    /// </summary>
    public string ConfigJson { get; set; }

    /// <summary>
    /// When the catalog was last pushed (null before the first push).
    /// </summary>
    public DateTime? ProductsSentUtc { get; set; }

    /// <summary>
    /// When repeat orders were last pulled; LastError holds the last failure.
    /// </summary>
    public DateTime? LastPullUtc { get; set; }

    /// <summary>
    /// Failure text of the background sync, read together with LastPullUtc. As a string property it
    /// stays null until a failure is written.
    /// </summary>
    public string LastError { get; set; }
}
