using MelveVo.Plugin.Misc.WixMigrationToolkit.Services;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Infrastructure;

/// <summary>
/// Registreert de redirect-middleware in de pijplijn van nopCommerce.
/// De middleware is fail-soft en doet niets zolang de database niet geïnstalleerd is.
/// </summary>
public class WixRedirectStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddWixMigration();
    }

    public void Configure(IApplicationBuilder application)
    {
        application.UseMiddleware<WixRedirectMiddleware>();
    }

    public int Order => 101;
}
