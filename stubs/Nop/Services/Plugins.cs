// Stand-in for nopCommerce (the host): plugin base class and descriptors, with the installed list in plugins.json.
using System.Text.Json;
using Nop.Core.Infrastructure;

namespace Nop.Services.Plugins
{
    public interface IPlugin
    {
        string GetConfigurationPageUrl();

        Task InstallAsync();

        Task UninstallAsync();

        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    public interface IMiscPlugin : IPlugin
    {
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual string GetConfigurationPageUrl() => null;

        public virtual Task InstallAsync() => Task.CompletedTask;

        public virtual Task UninstallAsync() => Task.CompletedTask;

        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }

    /// <summary>
    /// What plugin.json says of a plugin, and whether (and at which version) it is installed.
    /// </summary>
    public class PluginDescriptor
    {
        public string Group { get; set; }

        public string FriendlyName { get; set; }

        public string SystemName { get; set; }

        public string Version { get; set; }

        public string FileName { get; set; }

        public bool Installed { get; set; }

        public string InstalledVersion { get; set; }
    }

    public interface IPluginService
    {
        Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName) where TPlugin : class, IPlugin;

        Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync();

        Task SetInstalledAsync(PluginDescriptor descriptor, bool installed);
    }

    public class PluginService : IPluginService
    {
        protected static readonly SemaphoreSlim _fileLock = new(1, 1);
        protected readonly INopFileProvider _fileProvider;
        protected readonly NopDataProvider _dataProvider;

        public PluginService(INopFileProvider fileProvider, NopDataProvider dataProvider)
        {
            _fileProvider = fileProvider;
            _dataProvider = dataProvider;
        }

        protected string InstalledFilePath => Path.Combine(_dataProvider.DataDirectory, "plugins.json");

        protected Dictionary<string, string> ReadInstalled() => File.Exists(InstalledFilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(InstalledFilePath))
            : [];

        public async Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync()
        {
            var pluginsDirectory = _fileProvider.MapPath("~/Plugins");
            if (!System.IO.Directory.Exists(pluginsDirectory))
                return [];

            await _fileLock.WaitAsync();
            try
            {
                var installed = ReadInstalled();
                return System.IO.Directory.GetFiles(pluginsDirectory, "plugin.json", SearchOption.AllDirectories)
                    .Select(file => JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(file)))
                    .Select(descriptor =>
                    {
                        descriptor.Installed = installed.TryGetValue(descriptor.SystemName, out var version);
                        descriptor.InstalledVersion = version;
                        return descriptor;
                    })
                    .ToList();
            }
            finally
            {
                _fileLock.Release();
            }
        }

        /// <summary>
        /// TPlugin is ignored, and the match comes from every plugin.json found, installed or not;
        /// nopCommerce keeps only descriptors whose plugin type is a TPlugin and, by default, only
        /// installed plugins.
        /// </summary>
        public async Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName) where TPlugin : class, IPlugin =>
            (await GetPluginDescriptorsAsync()).FirstOrDefault(d => d.SystemName.Equals(systemName, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The change is written to plugins.json and to the descriptor at once; nopCommerce marks a
        /// plugin to be installed or uninstalled and applies that when the application restarts.
        /// </summary>
        public async Task SetInstalledAsync(PluginDescriptor descriptor, bool installed)
        {
            await _fileLock.WaitAsync();
            try
            {
                var list = ReadInstalled();
                if (installed)
                    list[descriptor.SystemName] = descriptor.Version;
                else
                    list.Remove(descriptor.SystemName);
                System.IO.Directory.CreateDirectory(_dataProvider.DataDirectory);
                await File.WriteAllTextAsync(InstalledFilePath, JsonSerializer.Serialize(list));
                descriptor.Installed = installed;
                descriptor.InstalledVersion = installed ? descriptor.Version : null;
            }
            finally
            {
                _fileLock.Release();
            }
        }
    }
}
