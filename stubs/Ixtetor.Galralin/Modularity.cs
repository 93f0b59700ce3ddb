// Stand-in for the application framework Ixtetor.Galralin, which no registry serves: modules and the
// application that starts from one of them.
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Ixtetor.Galralin.Modularity
{
    public abstract class VcpModule
    {
        private ServiceConfigurationContext _context;

        public virtual void ConfigureServices(ServiceConfigurationContext context)
        {
        }

        /// <summary>Runs once the container is built; the framework's modules finish their set-up here.</summary>
        public virtual void OnApplicationInitialization(IServiceProvider serviceProvider)
        {
        }

        protected void Configure<TOptions>(Action<TOptions> configureOptions) where TOptions : class
        {
            _context.Services.Configure(configureOptions);
        }

        protected void Configure<TOptions>(IConfiguration configuration) where TOptions : class
        {
            _context.Services.Configure<TOptions>(configuration);
        }

        internal void ConfigureServicesIn(ServiceConfigurationContext context)
        {
            _context = context;
            ConfigureServices(context);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class DependsOnAttribute : Attribute
    {
        public Type[] DependedTypes { get; }

        public DependsOnAttribute(params Type[] dependedTypes)
        {
            DependedTypes = dependedTypes;
        }
    }

    public class ServiceConfigurationContext
    {
        public IServiceCollection Services { get; }

        public ServiceConfigurationContext(IServiceCollection services)
        {
            Services = services;
        }
    }
}

namespace Ixtetor.Galralin
{
    using Ixtetor.Galralin.Modularity;

    /// <summary>
    /// The host's entry point: walks DependsOn from the startup module (dependencies first), registers each
    /// module's assembly by convention, runs ConfigureServices, builds the container and initializes the modules.
    /// </summary>
    public sealed class VcpApplication : IDisposable
    {
        private readonly ServiceProvider _serviceProvider;

        public IServiceProvider ServiceProvider => _serviceProvider;

        private VcpApplication(ServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public static VcpApplication Create<TStartupModule>(IConfiguration configuration, Action<IServiceCollection> configureServices = null)
            where TStartupModule : VcpModule
        {
            var modules = new List<Type>();
            AddModule(typeof(TStartupModule), modules);
            var instances = modules.Select(t => (VcpModule)Activator.CreateInstance(t)).ToList();

            var services = new ServiceCollection();
            services.AddSingleton(configuration);
            services.AddLogging();
            services.AddOptions();
            var context = new ServiceConfigurationContext(services);
            foreach (var assembly in modules.Select(t => t.Assembly).Distinct())
            {
                services.AddAssemblyByConvention(assembly);
            }
            foreach (var module in instances)
            {
                module.ConfigureServicesIn(context);
            }
            configureServices?.Invoke(services);

            var application = new VcpApplication(services.BuildServiceProvider());
            foreach (var module in instances)
            {
                module.OnApplicationInitialization(application.ServiceProvider);
            }
            return application;
        }

        private static void AddModule(Type moduleType, List<Type> modules)
        {
            if (modules.Contains(moduleType))
            {
                return;
            }
            foreach (var dependsOn in moduleType.GetCustomAttributes<DependsOnAttribute>())
            {
                foreach (var dependedType in dependsOn.DependedTypes)
                {
                    AddModule(dependedType, modules);
                }
            }
            modules.Add(moduleType);
        }

        public void Dispose()
        {
            _serviceProvider.Dispose();
        }
    }
}
