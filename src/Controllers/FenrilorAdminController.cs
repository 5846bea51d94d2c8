/*
 * Admin panel for connecting the store to Fenrilor and checking sync status. The GET Configure
 * action reads service state, settings, the current store and the current admin to fill the view
 * model. Connect and SyncNow both post to Configure and are told apart by which form button was
 * submitted. Each report through notifications and redirect back to the GET view, so a refresh
 * does not resubmit. Open sends the admin to the Fenrilor app, or back to Configure when no link
 * exists.
 */
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Plugin.Misc.Fenrilor.Models;
using Nop.Plugin.Misc.Fenrilor.Services;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace Nop.Plugin.Misc.Fenrilor.Controllers;

[Area("Admin")]
[AuthorizeAdmin(false)]
[AutoValidateAntiforgeryToken]
public class FenrilorAdminController : BasePluginController
{
    private readonly FenrilorService _fenrilor;
    private readonly FenrilorSettings _settings;
    private readonly INotificationService _notifications;
    private readonly IStoreContext _storeContext;
    private readonly IWorkContext _workContext;
    private readonly OrderSettings _orderSettings;

    public FenrilorAdminController(
        FenrilorService fenrilor,
        FenrilorSettings settings,
        INotificationService notifications,
        IStoreContext storeContext,
        IWorkContext workContext,
        OrderSettings orderSettings)
    {
        _orderSettings = orderSettings;
        _fenrilor = fenrilor;
        _settings = settings;
        _notifications = notifications;
        _storeContext = storeContext;
        _workContext = workContext;
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Configure()
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        var customer = await _workContext.GetCurrentCustomerAsync();

        // Email is prefilled from the signed-in admin, and Plans shows only the count of plans the
        // service currently holds.
        return View("~/Plugins/Misc.Fenrilor/Views/Configure.cshtml", new ConfigurationModel
        {
            Connected = _fenrilor.IsConnected,
            ShopId = _settings.ShopId,
            Email = customer?.Email,
            AppLink = _fenrilor.AppLink(),
            LastPullUtc = _settings.LastPullUtc,
            LastError = _settings.LastError,
            Plans = _fenrilor.Plans().Count,
            StoreUrl = store.Url,
            AutoCancelMinutes = _orderSettings.AutoCancelEnabled ? _orderSettings.AutoCancelDelay : null,
        });
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("connect")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Connect(ConfigurationModel model)
    {
        try
        {
            // Any exception from connecting becomes an error notification carrying its message,
            // and the redirect still happens.
            await _fenrilor.ConnectAsync(model.Email);
            _notifications.SuccessNotification(
                "Connected to Fenrilor. Open the Fenrilor dashboard to create your first subscription plan.");
        }
        catch (Exception ex)
        {
            _notifications.ErrorNotification("Could not connect to Fenrilor: " + ex.Message);
        }

        return RedirectToAction("Configure");
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("sync")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> SyncNow()
    {
        // ContinueWith wraps the push so awaiting it waits for completion without rethrowing, so a
        // failed product push never stops the sync below from running.
        await _fenrilor.PushProductsAsync(force: true).ContinueWith(_ => Task.CompletedTask);
        await _fenrilor.SyncAsync();

        // The outcome is judged only by LastError as it stands after SyncAsync, so the message
        // reflects whatever error the settings hold at that point.
        if (string.IsNullOrEmpty(_settings.LastError))
        {
            _notifications.SuccessNotification("Synchronised with Fenrilor.");
        }
        else
        {
            _notifications.ErrorNotification(_settings.LastError);
        }

        return RedirectToAction("Configure");
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public IActionResult Open()
    {
        var link = _fenrilor.AppLink();

        // Without an app link there is nowhere to go, so the admin lands back on the configure
        // page.
        return link is not null
            ? Redirect(link)
            : RedirectToAction("Configure");
    }
}
