// Stand-in for the nopCommerce host program: its database seed, plugin installer and schedule task runner.
using FluentMigrator.Runner;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace NopHost;

/// <summary>
/// Creates the host's tables and seeds one store, one language, one currency and one admin customer.
/// </summary>
public static class HostData
{
    public static async Task InitializeAsync(IServiceProvider services)
    {
        services.GetRequiredService<NopDataProvider>().CreateHostTables();
        DataSettingsManager.DatabaseInstalled = true;

        using var scope = services.CreateScope();
        var provider = scope.ServiceProvider;
        var storeRepository = provider.GetRequiredService<IRepository<Store>>();
        if (await storeRepository.Table.AnyAsync())
            return;

        var language = new Language { Name = "English", LanguageCulture = "en-US", UniqueSeoCode = "en", Published = true };
        await provider.GetRequiredService<IRepository<Language>>().InsertAsync(language);
        await storeRepository.InsertAsync(new Store { Name = "Your store", Url = "http://127.0.0.1:5080/", DefaultLanguageId = language.Id });

        var currency = new Currency
        {
            Name = "US Dollar", CurrencyCode = "USD", Rate = 1, DisplayLocale = "en-US", Published = true,
            RoundingType = RoundingType.Rounding001, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow
        };
        await provider.GetRequiredService<IRepository<Currency>>().InsertAsync(currency);
        await provider.GetRequiredService<ISettingService>().SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = currency.Id });

        await provider.GetRequiredService<IRepository<Customer>>().InsertAsync(new Customer
        {
            CustomerGuid = Guid.NewGuid(), Username = "admin", Email = "admin@localhost", FirstName = "Admin", Active = true,
            CreatedOnUtc = DateTime.UtcNow, LastActivityDateUtc = DateTime.UtcNow
        });
    }
}

/// <summary>
/// Installs, updates and uninstalls plugins as the host does: migrations, then the plugin's own methods, then the installed list.
/// </summary>
public class PluginManager
{
    protected readonly IServiceProvider _serviceProvider;
    protected readonly IPluginService _pluginService;
    protected readonly IMigrationRunner _migrationRunner;

    public PluginManager(IServiceProvider serviceProvider, IPluginService pluginService, IMigrationRunner migrationRunner)
    {
        _serviceProvider = serviceProvider;
        _pluginService = pluginService;
        _migrationRunner = migrationRunner;
    }

    protected IPlugin CreatePlugin(PluginDescriptor descriptor)
    {
        var type = AppDomain.CurrentDomain.GetAssemblies()
            .Where(assembly => !assembly.IsDynamic && Path.GetFileName(assembly.Location) == descriptor.FileName)
            .SelectMany(assembly => assembly.GetTypes())
            .First(t => typeof(IPlugin).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract);
        return (IPlugin)ActivatorUtilities.CreateInstance(_serviceProvider, type);
    }

    /// <summary>Every plugin descriptor, with the plugin where it is installed</summary>
    public async Task<IList<(PluginDescriptor Descriptor, IPlugin Plugin)>> GetPluginsAsync() =>
        (await _pluginService.GetPluginDescriptorsAsync()).Select(d => (d, d.Installed ? CreatePlugin(d) : null)).ToList();

    /// <summary>
    /// Installs at once, within the request, whereas nopCommerce only marks the plugin for install
    /// and installs it on the next application restart.
    /// </summary>
    public async Task InstallAsync(PluginDescriptor descriptor)
    {
        _migrationRunner.MigrateUp();
        await CreatePlugin(descriptor).InstallAsync();
        await _pluginService.SetInstalledAsync(descriptor, true);
    }

    public async Task UpdateAsync(PluginDescriptor descriptor)
    {
        _migrationRunner.MigrateUp();
        await CreatePlugin(descriptor).UpdateAsync(descriptor.InstalledVersion, descriptor.Version);
        await _pluginService.SetInstalledAsync(descriptor, true);
    }

    public async Task UninstallAsync(PluginDescriptor descriptor)
    {
        await CreatePlugin(descriptor).UninstallAsync();
        _migrationRunner.MigrateDown(0);
        await _pluginService.SetInstalledAsync(descriptor, false);
    }

    /// <summary>Updates the installed plugins whose version changed, and installs the others on the first start only</summary>
    public async Task InstallOrUpdateAllAsync(bool firstStart = true)
    {
        foreach (var descriptor in await _pluginService.GetPluginDescriptorsAsync())
        {
            if (!descriptor.Installed && firstStart)
                await InstallAsync(descriptor);
            else if (descriptor.Installed && descriptor.InstalledVersion != descriptor.Version)
                await UpdateAsync(descriptor);
        }
    }
}

/// <summary>
/// Runs each enabled schedule task, found by its Type name, every Seconds seconds.
/// </summary>
public class ScheduleTaskRunner : BackgroundService
{
    protected readonly IServiceScopeFactory _scopeFactory;
    protected readonly Dictionary<string, DateTime> _lastRunUtc = [];

    public ScheduleTaskRunner(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public static Type FindTaskType(string typeName) =>
        Type.GetType(typeName) ?? AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
            .Select(assembly => assembly.GetType(typeName)).FirstOrDefault(type => type != null);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            using (var scope = _scopeFactory.CreateScope())
            {
                foreach (var task in await scope.ServiceProvider.GetRequiredService<IScheduleTaskService>().GetAllTasksAsync())
                {
                    // Last run times live only in this dictionary, so every task runs as soon as
                    // the process starts. nopCommerce keeps each task's last start time on the
                    // stored task instead.
                    if (_lastRunUtc.TryGetValue(task.Type, out var last) && last.AddSeconds(task.Seconds) > DateTime.UtcNow)
                        continue;
                    _lastRunUtc[task.Type] = DateTime.UtcNow;
                    await RunAsync(task);
                }
            }

            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken).ContinueWith(_ => { });
        }
    }

    protected async Task RunAsync(ScheduleTask task)
    {
        using var scope = _scopeFactory.CreateScope();
        try
        {
            var type = FindTaskType(task.Type) ?? throw new InvalidOperationException($"Schedule task type {task.Type} not found");
            await ((IScheduleTask)ActivatorUtilities.CreateInstance(scope.ServiceProvider, type)).ExecuteAsync();
        }
        catch (Exception exception)
        {
            await scope.ServiceProvider.GetRequiredService<Nop.Services.Logging.ILogger>().ErrorAsync($"Error running schedule task {task.Name}: {exception.Message}", exception);
        }
    }
}
