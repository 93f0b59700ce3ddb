// Stand-in for the application framework Ixtetor.Galralin, which no registry serves: setting definitions and
// their values, read from configuration under "Settings:<name>", else the definition's default.
using System.ComponentModel;
using Ixtetor.Galralin.DependencyInjection;
using Ixtetor.Galralin.Localization;
using Microsoft.Extensions.Configuration;

namespace Ixtetor.Galralin.Settings
{
    public class SettingDefinition
    {
        public string Name { get; }
        public string DefaultValue { get; }

        public SettingDefinition(
            string name,
            string defaultValue = null,
            LocalizableString displayName = null,
            LocalizableString description = null,
            bool isVisibleToClients = false,
            bool isInherited = true,
            bool isEncrypted = false)
        {
            Name = name;
            DefaultValue = defaultValue;
        }
    }

    public interface ISettingDefinitionContext
    {
        void Add(params SettingDefinition[] definitions);
    }

    public interface ISettingDefinitionProvider
    {
        void Define(ISettingDefinitionContext context);
    }

    public abstract class SettingDefinitionProvider : ISettingDefinitionProvider, ITransientDependency
    {
        public abstract void Define(ISettingDefinitionContext context);
    }

    public interface ISettingProvider
    {
        /// <summary>The setting's value converted to T; default(T) for a setting without a value.</summary>
        Task<T> GetAsync<T>(string name);
    }

    public class SettingProvider : ISettingProvider, ISettingDefinitionContext
    {
        private readonly Dictionary<string, SettingDefinition> _definitions = new();
        private readonly IConfiguration _configuration;

        public SettingProvider(IEnumerable<ISettingDefinitionProvider> providers, IConfiguration configuration)
        {
            _configuration = configuration;
            foreach (var provider in providers)
            {
                provider.Define(this);
            }
        }

        public void Add(params SettingDefinition[] definitions)
        {
            foreach (var definition in definitions)
            {
                _definitions[definition.Name] = definition;
            }
        }

        public Task<T> GetAsync<T>(string name)
        {
            var value = _configuration["Settings:" + name] ?? _definitions.GetValueOrDefault(name)?.DefaultValue;
            return Task.FromResult(value == null ? default : (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value));
        }
    }
}

namespace Ixtetor.Galralin.Localization
{
    /// <summary>A name to look up in the resource TResource; the stand-in keeps it unlocalized.</summary>
    public class LocalizableString
    {
        public Type ResourceType { get; }
        public string Name { get; }

        private LocalizableString(Type resourceType, string name)
        {
            ResourceType = resourceType;
            Name = name;
        }

        public static LocalizableString Create<TResource>(string name) => new(typeof(TResource), name);
    }
}
