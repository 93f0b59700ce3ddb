// Stand-in for the application framework Ixtetor.Galralin, which no registry serves: registration by
// convention and the lazy service provider that domain services use.
using System.Reflection;
using Ixtetor.Galralin.DependencyInjection;
using Ixtetor.Galralin.Domain.Services;
using Ixtetor.Galralin.Guids;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace Ixtetor.Galralin.DependencyInjection
{
    /// <summary>Marks a class that is registered, as transient, under itself and its interfaces.</summary>
    public interface ITransientDependency
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DependencyAttribute : Attribute
    {
        /// <summary>Removes the registrations made before for the class's services.</summary>
        public bool ReplaceServices { get; set; }
    }

    /// <summary>Resolves each service once, on first use, from the provider that created its owner.</summary>
    public class VcpLazyServiceProvider
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly Dictionary<Type, object> _services = new();

        public VcpLazyServiceProvider(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public T LazyGetRequiredService<T>()
        {
            return (T)GetOrAdd(typeof(T), provider => provider.GetRequiredService(typeof(T)));
        }

        public T LazyGetService<T>(Func<IServiceProvider, object> factory)
        {
            return (T)GetOrAdd(typeof(T), factory);
        }

        private object GetOrAdd(Type serviceType, Func<IServiceProvider, object> factory)
        {
            lock (_services)
            {
                if (!_services.TryGetValue(serviceType, out var service))
                {
                    service = factory(_serviceProvider);
                    _services[serviceType] = service;
                }
                return service;
            }
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class VcpServiceCollectionExtensions
    {
        public static IConfiguration GetConfiguration(this IServiceCollection services)
        {
            return (IConfiguration)services.Last(d => d.ServiceType == typeof(IConfiguration)).ImplementationInstance;
        }

        /// <summary>
        /// Registers every concrete class of the assembly that implements ITransientDependency under itself and
        /// its interfaces. A DomainService gets its LazyServiceProvider, GuidGenerator and Logger when created.
        /// </summary>
        public static IServiceCollection AddAssemblyByConvention(this IServiceCollection services, Assembly assembly)
        {
            var types = assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition
                                                       && typeof(ITransientDependency).IsAssignableFrom(t));
            foreach (var type in types)
            {
                var exposed = type.GetInterfaces().Where(i => i != typeof(ITransientDependency)).Prepend(type).ToList();
                if (type.GetCustomAttribute<DependencyAttribute>()?.ReplaceServices == true)
                {
                    exposed.ForEach(serviceType => services.RemoveAll(serviceType));
                }
                services.AddTransient(type, provider => Create(provider, type));
                foreach (var serviceType in exposed.Skip(1))
                {
                    services.AddTransient(serviceType, provider => provider.GetRequiredService(type));
                }
            }
            return services;
        }

        private static object Create(IServiceProvider provider, Type type)
        {
            var instance = ActivatorUtilities.CreateInstance(provider, type);
            if (instance is DomainService domainService)
            {
                domainService.LazyServiceProvider = new VcpLazyServiceProvider(provider);
                domainService.GuidGenerator = provider.GetRequiredService<IGuidGenerator>();
                domainService.Logger = provider.GetRequiredService<ILoggerFactory>().CreateLogger(type);
            }
            return instance;
        }
    }
}
