/*
 * Constants that identify the plugin, its configuration route, its scheduled sync task and that
 * task's 120-second interval, plus its attribute name, resource-key prefix and version.
 */
namespace Nop.Plugin.Misc.Fenrilor;

public static class FenrilorDefaults
{
    public const string SystemName = "Misc.Fenrilor";
    public const string ConfigureRoute = "Plugin.Misc.Fenrilor.Configure";
    /// <summary>
    /// Written in the assembly-qualified form, type name then assembly name, so Type.GetType can
    /// resolve it.
    /// </summary>
    public const string SyncTaskType = "Nop.Plugin.Misc.Fenrilor.Services.FenrilorSyncTask, Nop.Plugin.Misc.Fenrilor";
    public const string SyncTaskName = "Fenrilor: repeat orders";
    public const int SyncTaskSeconds = 120;
    /// <summary>Product-attribute name used by the plugin.</summary>
    public const string AttributeName = "Subscription";
    /// <summary>Locale-resource key prefix for displayed plugin text.</summary>
    public const string ResourcePrefix = "Plugins.Misc.Fenrilor.";
    public const string PluginVersion = "4.90.2";
}
