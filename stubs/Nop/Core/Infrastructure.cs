// Stand-in for nopCommerce (the host): startup contract, engine context and file provider.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure
{
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);

        void Configure(IApplicationBuilder application);

        int Order { get; }
    }

    public interface IEngine
    {
        T Resolve<T>() where T : class;
    }

    /// <summary>
    /// Resolves from the current request's services, else from the application's.
    /// </summary>
    public class NopEngine : IEngine
    {
        public NopEngine(IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
        }

        public IServiceProvider ServiceProvider { get; }

        public T Resolve<T>() where T : class
        {
            var context = ServiceProvider.GetService<IHttpContextAccessor>()?.HttpContext;
            return (context?.RequestServices ?? ServiceProvider).GetService<T>();
        }
    }

    public static class EngineContext
    {
        /// <summary>
        /// This stays null until it is assigned, unlike nopCommerce, where reading Current creates
        /// the engine when there is none.
        /// </summary>
        public static IEngine Current { get; set; }
    }

    public interface INopFileProvider
    {
        string MapPath(string path);
    }

    /// <summary>
    /// Maps "~/" paths onto the application's content root.
    /// </summary>
    public class NopFileProvider : INopFileProvider
    {
        protected readonly string _root;

        public NopFileProvider(IWebHostEnvironment environment)
        {
            _root = environment.ContentRootPath;
        }

        public string MapPath(string path) =>
            Path.Combine(_root, path.TrimStart('~').TrimStart('/', '\\').Replace('\\', '/'));
    }
}
