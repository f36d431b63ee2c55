using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Infrastructure;

/// <summary>
/// Maps the plugin's named routes
/// </summary>
public class RouteProvider : IRouteProvider
{
    /// <summary>
    /// Maps the configuration page and the runs dashboard
    /// </summary>
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        endpointRouteBuilder.MapControllerRoute(WixMigrationDefaults.ConfigurationRouteName, "Admin/WixMigrationSettings/Configure",
            new { controller = "WixMigrationSettings", action = "Configure", area = AreaNames.ADMIN });
        endpointRouteBuilder.MapControllerRoute(WixMigrationDefaults.DashboardRouteName, "Admin/WixMigrationRun/Index",
            new { controller = "WixMigrationRun", action = "Index", area = AreaNames.ADMIN });
    }

    /// <summary>
    /// Gets the priority of the route provider
    /// </summary>
    public int Priority => 0;
}
