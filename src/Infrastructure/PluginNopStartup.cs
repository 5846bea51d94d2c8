/*
 * Registers the plugin's services with dependency injection. The Fenrilor API client is a typed
 * HTTP client, and the order factory and service are scoped. Configure adds nothing to the request
 * pipeline.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Infrastructure.Extensions;
using Nop.Plugin.Misc.Fenrilor.Services;

namespace Nop.Plugin.Misc.Fenrilor.Infrastructure;

public class PluginNopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        // Typed HTTP client for the Fenrilor API, routed through the store's proxy configuration.
        services.AddHttpClient<FenrilorApiClient>().WithProxy();
        // Scoped registration gives each request scope its own instance, which all of that scope's
        // consumers share.
        services.AddScoped<FenrilorOrderFactory>();
        services.AddScoped<FenrilorService>();
    }

    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Sets where this startup runs among the other INopStartup implementations.
    /// </summary>
    public int Order => 3000;
}
