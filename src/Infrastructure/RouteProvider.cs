/*
 * Maps the fixed URL "Admin/Fenrilor/Configure" to the Configure action of FenrilorAdmin in the
 * Admin area, under the route name held in FenrilorDefaults.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Plugin.Misc.Fenrilor.Infrastructure;

public class RouteProvider : IRouteProvider
{
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        endpointRouteBuilder.MapControllerRoute(
            FenrilorDefaults.ConfigureRoute,
            "Admin/Fenrilor/Configure",
            new { controller = "FenrilorAdmin", action = "Configure", area = "Admin" });
    }

    public int Priority => 0;
}
