/*
 * Renders the Fenrilor storefront widget: a "my subscriptions" link in the account navigation, or
 * a once-or-subscribe choice on a product page. InvokeAsync checks the service's connection state,
 * then branches on the widget zone. For products it looks up the plan and mapping and builds
 * localized labels through T and Every. Any missing piece yields empty content rather than an
 * error.
 */
using Microsoft.AspNetCore.Mvc;
using Nop.Plugin.Misc.Fenrilor.Models;
using Nop.Plugin.Misc.Fenrilor.Services;
using Nop.Services.Localization;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;

namespace Nop.Plugin.Misc.Fenrilor.Components;

public class FenrilorProductWidgetViewComponent : NopViewComponent
{
    private readonly FenrilorService _fenrilor;
    private readonly ILocalizationService _localization;

    public FenrilorProductWidgetViewComponent(FenrilorService fenrilor, ILocalizationService localization)
    {
        _fenrilor = fenrilor;
        _localization = localization;
    }

    /// <summary>
    /// Resolves a localized string by prefixing the key with the plugin's resource prefix, so
    /// callers pass only the short key.
    /// </summary>
    private async Task<string> T(string key)
        => await _localization.GetResourceAsync($"{FenrilorDefaults.ResourcePrefix}{key}");

    private async Task<string> Every(FenrilorInterval i)
    {
        // The resource key is pluralized by count, e.g. Count 2 with unit Week looks up
        // "Unit.Weeks", while Count 1 looks up "Unit.Week".
        var unit = await T($"Unit.{i.Unit}{(i.Count == 1 ? string.Empty : "s")}");

        // EveryOne takes only the unit; EveryMany takes the count then the unit, so its format
        // string needs both placeholders in that order.
        return i.Count == 1
            ? string.Format(await T("EveryOne"), unit)
            : string.Format(await T("EveryMany"), i.Count, unit);
    }

    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object? additionalData)
    {
        if (!_fenrilor.IsConnected)
        {
            return Content(string.Empty);
        }

        if (widgetZone == PublicWidgetZones.AccountNavigationAfter)
        {
            var portalUrl = _fenrilor.PortalUrl();
            // With no portal URL there is nothing to link to, so the zone stays blank.
            if (portalUrl is null) return Content(string.Empty);
            return View("~/Plugins/Misc.Fenrilor/Views/AccountLink.cshtml", new AccountLinkModel(
                portalUrl, await T("MySubscriptions")));
        }

        if (additionalData is not Nop.Web.Models.Catalog.ProductDetailsModel product)
        {
            return Content(string.Empty);
        }

        var plan = _fenrilor.PlanFor(product.Id);
        // The mapping is only queried when a plan exists, which saves the async lookup for
        // products without a plan.
        var mapping = plan is not null ? await _fenrilor.MappingAsync(product.Id) : null;

        if (plan is null || mapping is null || !plan.Intervals.Any())
        {
            return Content(string.Empty);
        }

        // Percent values drop trailing zeros (12.5 gives "12.5", 10 gives "10"); fixed amounts
        // keep two decimals (5 gives "5.00"); any other discount type shows no saving.
        var save = plan.DiscountType switch
        {
            "percent" => string.Format(await T("SavePercent"), plan.DiscountValue?.ToString("0.##")),
            "fixed" => string.Format(await T("SaveAmount"), plan.DiscountValue?.ToString("0.00")),
            _ => string.Empty,
        };

        var intervals = new List<(string Index, string Label)>();
        // Labels are awaited one by one, so the list keeps the plan's interval order.
        foreach (var i in plan.Intervals)
        {
            intervals.Add((i.Index, await Every(i)));
        }

        return View("~/Plugins/Misc.Fenrilor/Views/ProductWidget.cshtml", new ProductWidgetModel(
            mapping.Id,
            Once: await T("Once"),
            Subscribe: await T("Subscribe"),
            Save: save,
            Note: await T("Note"),
            intervals));
    }
}
