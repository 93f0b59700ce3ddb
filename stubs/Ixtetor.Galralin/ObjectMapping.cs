// Stand-in for the application framework Ixtetor.Galralin, which no registry serves: object mapping, handed
// on to one AutoMapper configuration for the application, built and validated when it starts.
using AutoMapper;
using AutoMapper.Internal;
using Ixtetor.Galralin.Modularity;
using Ixtetor.Galralin.ObjectMapping;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Ixtetor.Galralin.ObjectMapping
{
    public interface IObjectMapper
    {
        TDestination Map<TSource, TDestination>(TSource source);
    }

    /// <summary>The mapper of a module's context.</summary>
    public interface IObjectMapper<TContext> : IObjectMapper
    {
    }

    /// <summary>Builds the application's AutoMapper configuration from the profiles the modules added.</summary>
    public class AutoMapperAccessor
    {
        public IMapper Mapper { get; }

        public AutoMapperAccessor(IOptions<AutoMapper.VcpAutoMapperOptions> options)
        {
            var profiles = options.Value.Profiles.Select(p => (Profile)Activator.CreateInstance(p.ProfileType)).ToList();
            var configuration = new MapperConfiguration(cfg => profiles.ForEach(cfg.AddProfile));
            foreach (var profile in profiles.Where((_, i) => options.Value.Profiles[i].Validate))
            {
                configuration.Internal().AssertConfigurationIsValid(profile.ProfileName);
            }
            Mapper = configuration.CreateMapper();
        }
    }

    public class AutoMapperObjectMapper : IObjectMapper
    {
        private readonly AutoMapperAccessor _accessor;

        public AutoMapperObjectMapper(AutoMapperAccessor accessor)
        {
            _accessor = accessor;
        }

        public TDestination Map<TSource, TDestination>(TSource source)
        {
            return _accessor.Mapper.Map<TSource, TDestination>(source);
        }
    }

    public class AutoMapperObjectMapper<TContext> : AutoMapperObjectMapper, IObjectMapper<TContext>
    {
        public AutoMapperObjectMapper(AutoMapperAccessor accessor) : base(accessor)
        {
        }
    }
}

namespace Ixtetor.Galralin.AutoMapper
{
    public class VcpAutoMapperOptions
    {
        public List<(Type ProfileType, bool Validate)> Profiles { get; } = new();

        /// <summary>Adds every profile of TModule's assembly; with validate, a profile with unmapped members fails the start.</summary>
        public void AddMaps<TModule>(bool validate = false)
        {
            Profiles.AddRange(typeof(TModule).Assembly.GetTypes()
                .Where(t => typeof(Profile).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (t, validate)));
        }
    }

    public class VcpAutoMapperModule : VcpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddSingleton<AutoMapperAccessor>();
            context.Services.AddTransient<IObjectMapper, AutoMapperObjectMapper>();
        }

        public override void OnApplicationInitialization(IServiceProvider serviceProvider)
        {
            serviceProvider.GetRequiredService<AutoMapperAccessor>();
        }
    }

    public static class VcpAutoMapperServiceCollectionExtensions
    {
        public static IServiceCollection AddAutoMapperObjectMapper<TContext>(this IServiceCollection services)
        {
            return services.AddTransient<IObjectMapper<TContext>, AutoMapperObjectMapper<TContext>>();
        }
    }
}
