using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Plugin.Misc.Fenrilor.Components;
using Nop.Plugin.Misc.Fenrilor.Services;
using Nop.Services.Catalog;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Menu;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Plugin.Misc.Fenrilor;

/// <summary>
/// Fenrilor recurring subscription plugin. It registers the settings, the repeat-order task and the
/// locale resources, and injects the subscribe-and-save UI into the storefront product page as a
/// widget (PublicWidgetZones.ProductDetailsInsideOverviewButtonsBefore).
/// </summary>
public class FenrilorPlugin : BasePlugin, IMiscPlugin, IWidgetPlugin
{
    private readonly ILocalizationService _localizationService;
    private readonly INopUrlHelper _nopUrlHelper;
    private readonly ISettingService _settingService;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly IProductAttributeService _productAttributeService;
    private readonly WidgetSettings _widgetSettings;
    private readonly FenrilorSettings _fenrilorSettings;

    public FenrilorPlugin(ILocalizationService localizationService,
        INopUrlHelper nopUrlHelper,
        ISettingService settingService,
        IScheduleTaskService scheduleTaskService,
        IProductAttributeService productAttributeService,
        WidgetSettings widgetSettings,
        FenrilorSettings fenrilorSettings)
    {
        _localizationService = localizationService;
        _nopUrlHelper = nopUrlHelper;
        _settingService = settingService;
        _scheduleTaskService = scheduleTaskService;
        _productAttributeService = productAttributeService;
        _widgetSettings = widgetSettings;
        _fenrilorSettings = fenrilorSettings;
    }

    /// <summary>
    /// The plugin stays visible in the widget list.
    /// </summary>
    public bool HideInWidgetList => false;

    /// <summary>
    /// The plugin's configuration page.
    /// </summary>
    public override string GetConfigurationPageUrl()
    {
        return _nopUrlHelper.RouteUrl(FenrilorDefaults.ConfigureRoute);
    }

    public Task<IList<string>> GetWidgetZonesAsync()
    {
        return Task.FromResult<IList<string>>(new List<string>
        {
            // right under Add to cart / Buy now: the subscribe-and-save block
            PublicWidgetZones.ProductDetailsInsideOverviewButtonsBefore,
            // the links to the customer's subscriptions in the account navigation
            PublicWidgetZones.AccountNavigationAfter
        });
    }

    /// <summary>
    /// Both zones listed above map to this one view component, so the product block and the account
    /// links both come from FenrilorProductWidgetViewComponent and differ only by the zone name it
    /// receives.
    /// </summary>
    public Type GetWidgetViewComponent(string widgetZone)
    {
        return typeof(FenrilorProductWidgetViewComponent);
    }

    public override async Task InstallAsync()
    {
        // A fresh FenrilorSettings carries only the defaults (the default ApiBaseUrl, no shop id,
        // no secret, attribute id 0), so a reinstall starts unregistered.
        await _settingService.SaveSettingAsync(new FenrilorSettings());

        // show up in the Widgets area (Local plugins → Fenrilor → Configure)
        if (!_widgetSettings.ActiveWidgetSystemNames.Contains(FenrilorDefaults.SystemName))
        {
            // The Contains check above keeps a reinstall from adding the name twice, and the
            // widget settings are saved only when they actually changed.
            _widgetSettings.ActiveWidgetSystemNames.Add(FenrilorDefaults.SystemName);
            await _settingService.SaveSettingAsync(_widgetSettings);
        }

        // create the repeat-order task only if it does not exist yet
        if (await _scheduleTaskService.GetTaskByTypeAsync(FenrilorDefaults.SyncTaskType) == null)
        {
            // The Type string must name the task class and its assembly exactly, because both
            // install and uninstall look the task up by it. Seconds is the run interval (every 120
            // s), and StopOnError false keeps the task scheduled after a failed run.
            await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
            {
                Name = FenrilorDefaults.SyncTaskName,
                Seconds = FenrilorDefaults.SyncTaskSeconds,
                Type = FenrilorDefaults.SyncTaskType,
                Enabled = true,
                LastEnabledUtc = DateTime.UtcNow,
                StopOnError = false
            });
        }

        // AddOrUpdate lets a reinstall overwrite existing texts. {0} and {1} are filled in by the
        // caller; EveryOne takes only the count or unit, while EveryMany takes the count and a
        // plural unit key such as Unit.weeks.
        await _localizationService.AddOrUpdateLocaleResourceAsync(new Dictionary<string, string>
        {
            ["Plugins.Misc.Fenrilor.Once"] = "One-time purchase",
            ["Plugins.Misc.Fenrilor.Subscribe"] = "Subscribe and save",
            ["Plugins.Misc.Fenrilor.SavePercent"] = "Save {0}% on every delivery",
            ["Plugins.Misc.Fenrilor.SaveAmount"] = "Save {0} on every delivery",
            ["Plugins.Misc.Fenrilor.Note"] = "Skip, delay or cancel any delivery from the link in your e-mail.",
            ["Plugins.Misc.Fenrilor.EveryOne"] = "Every {0}",
            ["Plugins.Misc.Fenrilor.EveryMany"] = "Every {0} {1}",
            ["Plugins.Misc.Fenrilor.Unit.day"] = "day",
            ["Plugins.Misc.Fenrilor.Unit.days"] = "days",
            ["Plugins.Misc.Fenrilor.Unit.week"] = "week",
            ["Plugins.Misc.Fenrilor.Unit.weeks"] = "weeks",
            ["Plugins.Misc.Fenrilor.Unit.month"] = "month",
            ["Plugins.Misc.Fenrilor.Unit.months"] = "months",
            ["Plugins.Misc.Fenrilor.Unit.year"] = "year",
            ["Plugins.Misc.Fenrilor.Unit.years"] = "years",
            // account page
            ["Plugins.Misc.Fenrilor.MySubscriptions"] = "My subscriptions",
            // admin screens
            ["Plugins.Misc.Fenrilor.Connect"] = "Connect to Fenrilor",
            ["Plugins.Misc.Fenrilor.Open"] = "Open the Fenrilor dashboard",
            ["Plugins.Misc.Fenrilor.SyncNow"] = "Sync now"
        });

        await base.InstallAsync();
    }

    public override async Task UninstallAsync()
    {
        // leave the Widgets area
        if (_widgetSettings.ActiveWidgetSystemNames.Contains(FenrilorDefaults.SystemName))
        {
            _widgetSettings.ActiveWidgetSystemNames.Remove(FenrilorDefaults.SystemName);
            await _settingService.SaveSettingAsync(_widgetSettings);
        }

        var task = await _scheduleTaskService.GetTaskByTypeAsync(FenrilorDefaults.SyncTaskType);
        if (task != null)
        {
            await _scheduleTaskService.DeleteTaskAsync(task);
        }

        // remove the subscription product attribute
        if (_fenrilorSettings.ProductAttributeId > 0)
        {
            // Id 0 means no attribute was ever recorded. The lookup goes by the stored id, so an
            // attribute that was already deleted is skipped.
            var attribute = await _productAttributeService.GetProductAttributeByIdAsync(_fenrilorSettings.ProductAttributeId);
            if (attribute != null)
            {
                await _productAttributeService.DeleteProductAttributeAsync(attribute);
            }
        }

        // Settings are deleted only after the attribute, because ProductAttributeId is read from
        // them.
        await _settingService.DeleteSettingAsync<FenrilorSettings>();
        // The trailing dot limits the removal to keys under Plugins.Misc.Fenrilor., which covers
        // every resource added at install.
        await _localizationService.DeleteLocaleResourcesAsync(FenrilorDefaults.ResourcePrefix);

        await base.UninstallAsync();
    }
}
