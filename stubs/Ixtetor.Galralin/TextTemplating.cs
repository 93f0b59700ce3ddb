// Stand-in for the application framework Ixtetor.Galralin, which no registry serves: the virtual file system
// over modules' embedded files, and text templates read from it and rendered with Scriban.
using System.Globalization;
using Ixtetor.Galralin.DependencyInjection;
using Ixtetor.Galralin.VirtualFileSystem;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using Scriban;
using Scriban.Runtime;

namespace Ixtetor.Galralin.VirtualFileSystem
{
    public class VcpVirtualFileSystemOptions
    {
        public VirtualFileSetList FileSets { get; } = new();
    }

    public class VirtualFileSetList : List<IFileProvider>
    {
        /// <summary>Adds the files embedded in T's assembly (its project needs GenerateEmbeddedFilesManifest).</summary>
        public void AddEmbedded<T>()
        {
            Add(new ManifestEmbeddedFileProvider(typeof(T).Assembly));
        }
    }

    public interface IVirtualFileProvider
    {
        IFileInfo GetFileInfo(string path);
    }

    /// <summary>The file sets seen as one; the file set added last wins.</summary>
    public class VirtualFileProvider : IVirtualFileProvider
    {
        private readonly VcpVirtualFileSystemOptions _options;

        public VirtualFileProvider(IOptions<VcpVirtualFileSystemOptions> options)
        {
            _options = options.Value;
        }

        public IFileInfo GetFileInfo(string path)
        {
            return _options.FileSets.AsEnumerable().Reverse().Select(p => p.GetFileInfo(path)).FirstOrDefault(f => f.Exists)
                   ?? new NotFoundFileInfo(path);
        }
    }
}

namespace Ixtetor.Galralin.TextTemplating
{
    public class TemplateDefinition
    {
        public string Name { get; }
        public string VirtualFilePath { get; private set; }

        /// <summary>Whether the file holds every culture; otherwise the path is a folder of files named after cultures.</summary>
        public bool IsInlineLocalized { get; private set; }

        public TemplateDefinition(string name)
        {
            Name = name;
        }

        public TemplateDefinition WithVirtualFilePath(string virtualPath, bool isInlineLocalized)
        {
            VirtualFilePath = virtualPath;
            IsInlineLocalized = isInlineLocalized;
            return this;
        }
    }

    public interface ITemplateDefinitionContext
    {
        void Add(params TemplateDefinition[] definitions);
    }

    public interface ITemplateDefinitionProvider
    {
        void Define(ITemplateDefinitionContext context);
    }

    public abstract class TemplateDefinitionProvider : ITemplateDefinitionProvider, ITransientDependency
    {
        public abstract void Define(ITemplateDefinitionContext context);
    }

    public interface ITemplateRenderer
    {
        Task<string> RenderAsync(string templateName, Dictionary<string, object> model);
    }

    public class TemplateRenderer : ITemplateRenderer, ITemplateDefinitionContext
    {
        private const string DefaultCulture = "en";
        private readonly Dictionary<string, TemplateDefinition> _definitions = new();
        private readonly IVirtualFileProvider _fileProvider;

        public TemplateRenderer(IEnumerable<ITemplateDefinitionProvider> providers, IVirtualFileProvider fileProvider)
        {
            _fileProvider = fileProvider;
            foreach (var provider in providers)
            {
                provider.Define(this);
            }
        }

        public void Add(params TemplateDefinition[] definitions)
        {
            foreach (var definition in definitions)
            {
                _definitions[definition.Name] = definition;
            }
        }

        public async Task<string> RenderAsync(string templateName, Dictionary<string, object> model)
        {
            if (!_definitions.TryGetValue(templateName, out var definition))
            {
                throw new BusinessException("Vcp:TemplateNotFound", $"There is no template named {templateName}.");
            }
            var template = Template.Parse(await ReadAsync(definition).ConfigureAwait(false), definition.VirtualFilePath);
            if (template.HasErrors)
            {
                throw new InvalidOperationException($"Template {templateName}: {template.Messages}");
            }
            var globals = new ScriptObject();
            foreach (var (name, value) in model)
            {
                globals.Add(name, value);
            }
            var context = new TemplateContext();
            context.PushGlobal(globals);
            return await template.RenderAsync(context).ConfigureAwait(false);
        }

        private async Task<string> ReadAsync(TemplateDefinition definition)
        {
            var paths = definition.IsInlineLocalized
                ? new[] { definition.VirtualFilePath }
                : new[] { CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, DefaultCulture }
                    .Select(culture => $"{definition.VirtualFilePath}/{culture}.tpl").ToArray();
            var file = paths.Select(_fileProvider.GetFileInfo).FirstOrDefault(f => f.Exists)
                       ?? throw new FileNotFoundException($"The template file of {definition.Name} was not found.", definition.VirtualFilePath);
            using var reader = new StreamReader(file.CreateReadStream());
            return await reader.ReadToEndAsync().ConfigureAwait(false);
        }
    }
}
