// Part of the stand-in store: which view components render a widget zone. Not nopCommerce's code.
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Plugins;
using Nop.Data;
using Nop.Services.Cms;

namespace Nop.Web;

/// <summary>Each installed plugin that is active in WidgetSettings and lists the zone gives its view component.</summary>
public class WidgetZones
{
    private readonly IServiceProvider _services;
    private readonly IList<PluginDescriptor> _plugins;

    public WidgetZones(IServiceProvider services, IList<PluginDescriptor> plugins)
    {
        _services = services;
        _plugins = plugins;
    }

    public async Task<IList<Type>> GetViewComponentsAsync(string widgetZone)
    {
        var active = _services.GetRequiredService<WidgetSettings>().ActiveWidgetSystemNames;
        var installed = (await _services.GetRequiredService<IRepository<InstalledPlugin>>().GetAllAsync()).Select(p => p.SystemName);
        var components = new List<Type>();
        foreach (var descriptor in _plugins.Where(p => active.Contains(p.SystemName) && installed.Contains(p.SystemName)))
            if (_services.GetRequiredService(descriptor.PluginType) is IWidgetPlugin plugin && (await plugin.GetWidgetZonesAsync()).Contains(widgetZone))
                components.Add(plugin.GetWidgetViewComponent(widgetZone));
        return components;
    }
}
