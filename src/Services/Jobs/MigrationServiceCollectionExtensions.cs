/*
 * Registers the whole Wix migration stack with the dependency injection container. Almost
 * everything is scoped, so one request or job scope shares a single instance of each service. The
 * Wix REST client and file downloader are typed HttpClient registrations. Entity migrators are
 * found by reflection and registered under IEntityMigrator, so the engine can receive all of them
 * as one collection. Only the job runner is a singleton, shared by the whole application.
 */
using MelveVo.Plugin.Misc.WixMigrationToolkit.Logger;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Microsoft.Extensions.DependencyInjection;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs;

/// <summary>
/// Registers the plugin's services
/// </summary>
public static class MigrationServiceCollectionExtensions
{
    /// <summary>
    /// Registers the migration services, the Wix client and readers, the helpers, every <see cref="IEntityMigrator"/>,
    /// the engine and the job runner
    /// </summary>
    public static IServiceCollection AddWixMigration(this IServiceCollection services)
    {
        // Scoped services live for one DI scope, so all migrators in one scope share the same map,
        // log and staging service instances.
        services.AddScoped<MigrationClearService>();
        services.AddScoped<MigrationLogService>();
        services.AddScoped<MigrationMapService>();
        services.AddScoped<MigrationRedirectService>();
        services.AddScoped<MigrationRunService>();
        services.AddScoped<MigrationSettingsService>();
        services.AddScoped<MigrationStagingService>();
        services.AddScoped<MigrationUndoService>();
        services.AddScoped<PasswordRecoveryService>();
        services.AddScoped<ContentImageService>();

        // The logger is built by a factory, so it reads showDebugInfo from WixMigrationSettings
        // when each scope first resolves it; a changed setting therefore reaches new scopes only.
        services.AddScoped(provider => new ZENDATRALogger(provider.GetRequiredService<WixMigrationSettings>().showDebugInfo));
        // AddHttpClient registers each typed client so it receives an HttpClient from
        // IHttpClientFactory instead of creating its own.
        services.AddHttpClient<WixRestClient>();
        services.AddHttpClient<WixFileDownloader>();
        services.AddScoped<WixPagedReader>();
        services.AddScoped<WixSiteReader>();
        services.AddScoped<WixCatalogV1Source>();
        services.AddScoped<WixCatalogV3Source>();
        services.AddScoped<WixCatalogSourceFactory>();
        services.AddScoped<RicosHtmlConverter>();

        services.AddScoped<AddressHelper>();
        services.AddScoped<DimensionHelper>();
        services.AddScoped<MenuHelper>();
        services.AddScoped<SlugHelper>();
        services.AddScoped<WeightHelper>();

        // Every concrete class in this assembly that implements IEntityMigrator is registered
        // under the interface, so a new migrator needs no change here; abstract bases such as
        // EntityMigratorBase are skipped by the IsAbstract check.
        foreach (var migrator in typeof(IEntityMigrator).Assembly.GetTypes()
            .Where(type => type.IsClass && !type.IsAbstract && typeof(IEntityMigrator).IsAssignableFrom(type)))
            services.AddScoped(typeof(IEntityMigrator), migrator);
        services.AddScoped<MigrationServices>();
        services.AddScoped<MigrationEngine>();
        // A singleton outlives every scope, so it must not hold the scoped services above through
        // its constructor.
        services.AddSingleton<MigrationJobRunner>();

        return services;
    }
}
