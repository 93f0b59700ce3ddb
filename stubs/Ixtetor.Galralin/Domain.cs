// Stand-in for the application framework Ixtetor.Galralin, which no registry serves: domain services, the
// entity-to-ETO mapping and the domain module, which registers the in-process parts of the framework.
using Ixtetor.Galralin.BackgroundJobs;
using Ixtetor.Galralin.DependencyInjection;
using Ixtetor.Galralin.Domain.Entities.Events.Distributed;
using Ixtetor.Galralin.Domain.Repositories;
using Ixtetor.Galralin.EventBus.Distributed;
using Ixtetor.Galralin.EventBus.Local;
using Ixtetor.Galralin.Guids;
using Ixtetor.Galralin.Modularity;
using Ixtetor.Galralin.Settings;
using Ixtetor.Galralin.TextTemplating;
using Ixtetor.Galralin.Timing;
using Ixtetor.Galralin.Uow;
using Ixtetor.Galralin.VirtualFileSystem;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Ixtetor.Galralin.Domain.Services
{
    /// <summary>Registered by convention; the container sets the three properties when it creates one.</summary>
    public abstract class DomainService : ITransientDependency
    {
        public VcpLazyServiceProvider LazyServiceProvider { get; set; }
        public IGuidGenerator GuidGenerator { get; set; }
        public ILogger Logger { get; set; }
    }
}

namespace Ixtetor.Galralin.Domain.Entities.Events.Distributed
{
    public class VcpDistributedEntityEventOptions
    {
        public EtoMappingDictionary EtoMappings { get; } = new();
        public AutoEntityDistributedEventSelectorList AutoEventSelectors { get; } = new();
    }

    /// <summary>The ETO type of each entity type.</summary>
    public class EtoMappingDictionary : Dictionary<Type, Type>
    {
        /// <summary>Every mapper context hands on to the application's one AutoMapper configuration.</summary>
        public void Add<TEntity, TEto>(Type objectMappingContextType = null)
        {
            this[typeof(TEntity)] = typeof(TEto);
        }
    }

    /// <summary>The entity types whose changes publish their ETO on the distributed bus by themselves.</summary>
    public class AutoEntityDistributedEventSelectorList : List<Type>
    {
        public void Add<TEntity>()
        {
            Add(typeof(TEntity));
        }
    }

    public interface IEntityToEtoMapper
    {
        object Map(object entity);
    }

    public class EntityToEtoMapper : IEntityToEtoMapper
    {
        private readonly VcpDistributedEntityEventOptions _options;
        private readonly ObjectMapping.AutoMapperAccessor _mapperAccessor;

        public EntityToEtoMapper(IOptions<VcpDistributedEntityEventOptions> options, ObjectMapping.AutoMapperAccessor mapperAccessor)
        {
            _options = options.Value;
            _mapperAccessor = mapperAccessor;
        }

        /// <summary>The entity's ETO, or null when no mapping names its type.</summary>
        public object Map(object entity)
        {
            var entityType = entity.GetType();
            return _options.EtoMappings.TryGetValue(entityType, out var etoType)
                ? _mapperAccessor.Mapper.Map(entity, entityType, etoType)
                : null;
        }
    }
}

namespace Ixtetor.Galralin.Domain
{
    public class VcpDddDomainModule : VcpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            var services = context.Services;
            services.AddSingleton<InMemoryDataStore>();
            services.AddTransient(typeof(IRepository<,>), typeof(InMemoryRepository<,>));
            services.AddSingleton<IUnitOfWorkManager, UnitOfWorkManager>();
            services.AddSingleton<ILocalEventBus, LocalEventBus>();
            services.AddSingleton<IDistributedEventBus, DistributedEventBus>();
            services.AddSingleton<IEntityToEtoMapper, EntityToEtoMapper>();
            services.AddSingleton<IClock, Clock>();
            services.AddSingleton<IGuidGenerator, GuidGenerator>();
            services.AddSingleton<IBackgroundJobManager, BackgroundJobManager>();
            services.AddSingleton<ISettingProvider, SettingProvider>();
            services.AddSingleton<IVirtualFileProvider, VirtualFileProvider>();
            services.AddSingleton<ITemplateRenderer, TemplateRenderer>();
        }

        public override void OnApplicationInitialization(IServiceProvider serviceProvider)
        {
            // Setting and template definitions are collected from their providers at start.
            serviceProvider.GetRequiredService<ISettingProvider>();
            serviceProvider.GetRequiredService<ITemplateRenderer>();
        }
    }
}
