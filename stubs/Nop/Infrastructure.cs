// Stand-in for nopCommerce (the host): registers the stand-in's services, as the host's own startup does.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Core.Infrastructure
{
    public static class NopServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the data layer on a SQLite file in <paramref name="dataDirectory"/>, the caches, the contexts, every
        /// stand-in service (Nop.Services.*.X for I X) and every settings class of the given assemblies, loaded for the current store.
        /// </summary>
        public static IServiceCollection AddNopStandIn(this IServiceCollection services, string dataDirectory, params Assembly[] pluginAssemblies)
        {
            services.AddHttpContextAccessor();
            services.AddSingleton(new NopDataProvider(dataDirectory));
            services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
            services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
            services.AddSingleton<ILocker, InProcessLocker>();
            services.AddSingleton<INopFileProvider, NopFileProvider>();
            services.AddScoped<StoreContext>();
            // One StoreContext per scope serves as both the store context and the work context in
            // this stub, unlike nopCommerce, which registers separate classes for them.
            services.AddScoped<IStoreContext>(provider => provider.GetRequiredService<StoreContext>());
            services.AddScoped<IWorkContext>(provider => provider.GetRequiredService<StoreContext>());
            services.AddScoped<INopUrlHelper, NopUrlHelper>();

            var assembly = typeof(NopServiceCollectionExtensions).Assembly;
            foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && t.Namespace?.StartsWith("Nop.Services") == true))
            {
                var contract = type.GetInterface("I" + type.Name);
                if (contract != null)
                    services.AddScoped(contract, type);
            }

            var loadSetting = typeof(ISettingService).GetMethod(nameof(ISettingService.LoadSettingAsync));
            foreach (var type in pluginAssemblies.Prepend(assembly).SelectMany(a => a.GetTypes())
                .Where(t => t.IsClass && !t.IsAbstract && typeof(ISettings).IsAssignableFrom(t)))
            {
                services.AddScoped(type, provider =>
                {
                    var store = provider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult();
                    var task = (Task)loadSetting.MakeGenericMethod(type).Invoke(provider.GetRequiredService<ISettingService>(), [store?.Id ?? 0]);
                    task.GetAwaiter().GetResult();
                    return task.GetType().GetProperty(nameof(Task<object>.Result)).GetValue(task);
                });
            }

            return services;
        }
    }
}
