// Stand-in for the nopCommerce host program: registers the stand-in services, starts the plugin's INopStartup classes,
// installs the plugin on first start, installs and uninstalls it from the front page, maps the admin area and the plugin's
// routes, serves the plugin's views and runs its schedule tasks. Listens on 127.0.0.1 only.
using FluentMigrator.Runner;
using MelveVo.Plugin.Misc.WixMigrationToolkit;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Plugins;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Mvc.Routing;
using NopHost;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5080");

builder.Logging.AddFilter("FluentMigrator", LogLevel.Warning);
builder.Host.UseDefaultServiceProvider(options => options.ValidateScopes = false);
var pluginAssembly = typeof(WixMigrationPlugin).Assembly;
var pluginTypes = pluginAssembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract).ToList();
var dataDirectory = builder.Configuration["Nop:DataDirectory"] ?? Path.Combine(builder.Environment.ContentRootPath, "App_Data");

builder.Services.AddNopStandIn(dataDirectory, pluginAssembly);
builder.Services.AddControllersWithViews(options => options.Filters.Add<ValidationFilter>())
    .AddJsonOptions(options => options.JsonSerializerOptions.PropertyNamingPolicy = null)
    .AddApplicationPart(pluginAssembly)
    .AddRazorRuntimeCompilation();
foreach (var validator in pluginTypes.Where(t => t.BaseType is { IsGenericType: true } b && b.GetGenericTypeDefinition() == typeof(FluentValidation.AbstractValidator<>)
    || t.BaseType?.BaseType is { IsGenericType: true } bb && bb.GetGenericTypeDefinition() == typeof(FluentValidation.AbstractValidator<>)))
    builder.Services.AddScoped(typeof(FluentValidation.IValidator<>).MakeGenericType(validator.GetInterface("IValidator`1").GetGenericArguments()), validator);
builder.Services.AddFluentMigratorCore().ConfigureRunner(runner => runner.AddSQLite()
    .WithGlobalConnectionString(provider => provider.GetRequiredService<NopDataProvider>().ConnectionString)
    .ScanIn(pluginAssembly).For.Migrations());
builder.Services.AddScoped<PluginManager>();
builder.Services.AddHostedService<ScheduleTaskRunner>();

var startups = pluginTypes.Where(typeof(INopStartup).IsAssignableFrom)
    .Select(type => (INopStartup)Activator.CreateInstance(type)).OrderBy(startup => startup.Order).ToList();
foreach (var startup in startups)
    startup.ConfigureServices(builder.Services, builder.Configuration);

var app = builder.Build();
EngineContext.Current = new NopEngine(app.Services);
var firstStart = !File.Exists(Path.Combine(dataDirectory, "plugins.json"));
await HostData.InitializeAsync(app.Services);
using (var scope = app.Services.CreateScope())
    await scope.ServiceProvider.GetRequiredService<PluginManager>().InstallOrUpdateAllAsync(firstStart);

foreach (var startup in startups.Where(startup => startup.Order < 400))
    startup.Configure(app);
// Routing is switched on where nopCommerce's own routing startup, with order 400, does it, so
// plugin startups ordered below 400 configure the pipeline before routing and the rest after.
app.UseRouting();
foreach (var startup in startups.Where(startup => startup.Order >= 400))
    startup.Configure(app);

app.MapGet("/", async (PluginManager pluginManager) =>
{
    var items = new List<string>();
    foreach (var (descriptor, plugin) in await pluginManager.GetPluginsAsync())
    {
        var name = System.Net.WebUtility.HtmlEncode(descriptor.FriendlyName);
        var action = descriptor.Installed ? "Uninstall" : "Install";
        items.Add($"<li>{(plugin is null ? name : $"<a href=\"{plugin.GetConfigurationPageUrl()}\">{name}</a>")} " +
            $"<form method=\"post\" action=\"/plugins/{Uri.EscapeDataString(descriptor.SystemName)}/{action.ToLowerInvariant()}\" style=\"display:inline\"><button type=\"submit\">{action}</button></form></li>");
    }
    return Results.Content($"<!DOCTYPE html><html><head><title>Host</title></head><body><h1>Plugins</h1><ul>{string.Concat(items)}</ul></body></html>", "text/html");
});
app.MapPost("/plugins/{systemName}/install", async (string systemName, PluginManager pluginManager, IPluginService pluginService) =>
{
    await pluginManager.InstallAsync(await pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName));
    return Results.Redirect("/");
});
app.MapPost("/plugins/{systemName}/uninstall", async (string systemName, PluginManager pluginManager, IPluginService pluginService) =>
{
    await pluginManager.UninstallAsync(await pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName));
    return Results.Redirect("/");
});
app.MapControllerRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
foreach (var routeProvider in pluginTypes.Where(typeof(IRouteProvider).IsAssignableFrom)
    .Select(type => (IRouteProvider)Activator.CreateInstance(type)).OrderByDescending(provider => provider.Priority))
    routeProvider.RegisterRoutes(app);

app.Run();

public partial class Program;
