// Stand-in for nopCommerce's web framework (Nop.Web.Framework) and the storefront model the plugin reads
// (Nop.Web.Models): controllers, filters, view components, routes, widget zones. Not nopCommerce's code.
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Web.Framework.Controllers
{
    public abstract class BasePluginController : Controller { }

    /// <summary>Selects the POST action whose submit button (by name) is in the form.</summary>
    public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string[] _submitButtonNames;

        public FormValueRequiredAttribute(params string[] submitButtonNames) => _submitButtonNames = submitButtonNames;

        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            return Microsoft.AspNetCore.Http.HttpMethods.IsPost(request.Method) && request.HasFormContentType
                && _submitButtonNames.Any(name => request.Form.ContainsKey(name));
        }
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Sign-in is not rebuilt: the one admin is let through.</summary>
    public class AuthorizeAdminAttribute : Attribute
    {
        public AuthorizeAdminAttribute(bool ignore = false) { }
    }

    /// <summary>Sign-in is not rebuilt: the one admin holds every permission.</summary>
    public class CheckPermissionAttribute : Attribute
    {
        public CheckPermissionAttribute(string permission) { }
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent { }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class PublicWidgetZones
    {
        public const string ProductDetailsInsideOverviewButtonsBefore = "productdetails_inside_overview_buttons_before";
        public const string AccountNavigationAfter = "account_navigation_after";
    }
}

namespace Nop.Web.Framework.Infrastructure.Extensions
{
    public static class HttpClientBuilderExtensions
    {
        /// <summary>No proxy is set up in the stand-in store: the client stays as it is.</summary>
        public static IHttpClientBuilder WithProxy(this IHttpClientBuilder builder) => builder;
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }

    public interface INopUrlHelper
    {
        string RouteUrl(string routeName, object values = null);
    }

    public class NopUrlHelper : INopUrlHelper
    {
        private readonly LinkGenerator _linkGenerator;

        public NopUrlHelper(LinkGenerator linkGenerator) => _linkGenerator = linkGenerator;

        public string RouteUrl(string routeName, object values = null) => _linkGenerator.GetPathByRouteValues(routeName, values);
    }
}

// the plugin imports these two namespaces; a namespace exists only with a type in it
namespace Nop.Web.Framework.Menu
{
    public class AdminMenuItem { }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel;
}

namespace Nop.Web.Models.Catalog
{
    public class ProductDetailsModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
