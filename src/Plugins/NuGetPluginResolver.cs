/*
 * Loads plugins shipped as NuGet packages. For each configured plugin it downloads the exact
 * version from a feed or folder into memory and extracts the package under a temp folder. It then
 * picks the lib assemblies nearest to net10.0, loads them into the default load context, and
 * creates and initializes every exported ISpecSyncPlugin class with the given container. Plugins
 * load one at a time in configured order, and any failure throws, stopping the rest.
 */
using System.Reflection;
using System.Runtime.Loader;
using BoDi;
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;
using SpecSync.Configuration;
using SpecSync.IO;
using SpecSync.Tracing;

namespace SpecSync.Plugins;

#nullable enable

/// <summary>
/// A plugin class of a plugin package: the engine creates it (public parameterless constructor)
/// and initializes it with its container, where the plugin registers its services
/// (e.g. <c>container.RegisterInstanceAs&lt;ITestResultLoader&gt;(loader, "name")</c>).
/// </summary>
public interface ISpecSyncPlugin
{
    void Initialize(IObjectContainer container);
}

public interface INuGetPluginResolver
{
    /// <summary>Loads the plugins of <c>toolSettings/plugins</c>.</summary>
    void LoadPlugins(IEnumerable<PluginConfiguration> plugins, IObjectContainer container);
}

/// <summary>
/// Gets each plugin package from its source (a folder or a feed URL), extracts it into the
/// packages folder, loads its assembly for the running framework and initializes its plugin classes.
/// </summary>
public class NuGetPluginResolver : INuGetPluginResolver
{
    /// <summary>
    /// The framework used to choose among the package's lib folders.
    /// </summary>
    private static readonly NuGetFramework RunningFramework = NuGetFramework.Parse("net10.0");

    protected readonly ISpecSyncTracer _tracer;
    protected readonly ISyncSettings _settings;
    protected readonly IConsole _console;
    protected readonly IFileSystem _fileSystem;
    protected readonly string _packagesFolder;
    /// <summary>
    /// NuGet's own log output is discarded.
    /// </summary>
    protected readonly NuGet.Common.ILogger _packageLogger = NuGet.Common.NullLogger.Instance;

    public NuGetPluginResolver(ISpecSyncTracer tracer, ISyncSettings settings, IConsole console, IFileSystem fileSystem)
    {
        _tracer = tracer;
        _settings = settings;
        _console = console;
        _fileSystem = fileSystem;
        // Shared by all runs; extracting the same id and version again overwrites the files, since
        // ExtractFile creates them anew.
        _packagesFolder = fileSystem.Path.Combine(Path.GetTempPath(), "specsync-plugins");
    }

    public void LoadPlugins(IEnumerable<PluginConfiguration> plugins, IObjectContainer container)
    {
        foreach (var plugin in plugins)
            LoadPluginAsync(plugin, container).GetAwaiter().GetResult();
    }

    private async Task LoadPluginAsync(PluginConfiguration plugin, IObjectContainer container)
    {
        var name = $"'{plugin.PackageId}' (version {plugin.PackageVersion})";
        // All three settings are required and the version must parse as a NuGet version; otherwise
        // a configuration error is thrown.
        if (string.IsNullOrWhiteSpace(plugin.PackageId) || string.IsNullOrWhiteSpace(plugin.PackageSource) ||
            !NuGetVersion.TryParse(plugin.PackageVersion, out var version))
            throw new SpecSyncConfigurationException($"The plugin '{plugin.PackageId}' needs a package id, a valid version and a package source (toolSettings/plugins).");

        // An absolute non-file URL is used as a feed; anything else is taken as a folder path
        // relative to the configuration's base folder.
        var source = Uri.TryCreate(plugin.PackageSource, UriKind.Absolute, out var uri) && !uri.IsFile
            ? plugin.PackageSource
            : _fileSystem.Path.GetFullPath(plugin.PackageSource, _settings.Configuration.ConfigurationBaseFolder);
        _tracer.LogVerbose($"Loading plugin {name} from {source}");

        using var packageStream = new MemoryStream();
        try
        {
            // NoCache makes the lookup ask the source each time instead of using NuGet's cache.
            using var cache = new SourceCacheContext { NoCache = true };
            var finder = await Repository.Factory.GetCoreV3(source).GetResourceAsync<FindPackageByIdResource>();
            if (!await finder.CopyNupkgToStreamAsync(plugin.PackageId, version, packageStream, cache, _packageLogger, CancellationToken.None))
            {
                // When the exact version is missing, the versions the source does have are listed
                // in the error message.
                var versions = await finder.GetAllVersionsAsync(plugin.PackageId, cache, _packageLogger, CancellationToken.None);
                throw new SpecSyncConfigurationException($"The plugin {name} was not found in the package source '{source}'. " +
                    (versions.Any() ? $"Available versions: {string.Join(", ", versions)}." : "The source has no package with this id."));
            }
        }
        catch (Exception ex) when (ex is not SpecSyncException)
        {
            // Any exception other than SpecSyncException, such as a network or feed error, is
            // wrapped with the plugin and source in the message.
            throw new SpecSyncConfigurationException($"The plugin {name} could not be read from the package source '{source}': {ex.Message}", ex);
        }

        // The download left the stream at its end, so it must be rewound before the archive can
        // read it.
        packageStream.Position = 0;
        using var reader = new PackageArchiveReader(packageStream);
        // The base hook returns null; the thumbprint is only logged and used nowhere else here.
        var thumbprint = await GetAuthorSignatureThumbprint(reader);
        _tracer.LogVerbose(thumbprint != null
            ? $"The plugin package is author-signed, certificate thumbprint: {thumbprint}"
            : "The plugin package is not author-signed with a valid signature.");

        // Files go to <packages folder>/<lower-case id>/<normalized version>, so My.Plugin 1.0
        // goes to my.plugin/1.0.0.
        var packageFolder = _fileSystem.Path.Combine(_packagesFolder, plugin.PackageId.ToLowerInvariant(), version.ToNormalizedString());
        reader.CopyFiles(packageFolder, reader.GetFiles(), ExtractFile, _packageLogger, CancellationToken.None);

        var libGroups = reader.GetLibItems().ToList();
        // Picks the lib folder nearest to net10.0, e.g. net8.0 over netstandard2.0. When none
        // fits, nearest is null, no group matches, no assembly loads and the no-plugin-class error
        // below is thrown.
        var nearest = new FrameworkReducer().GetNearest(RunningFramework, libGroups.Select(g => g.TargetFramework));
        var assemblies = libGroups.Where(g => g.TargetFramework.Equals(nearest))
            .SelectMany(g => g.Items)
            .Where(item => item.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            .Select(item => LoadAssembly(_fileSystem.Path.Combine(packageFolder, item)))
            .ToList();

        var pluginTypes = assemblies.SelectMany(a => a.GetExportedTypes())
            .Where(t => t.IsClass && !t.IsAbstract && typeof(ISpecSyncPlugin).IsAssignableFrom(t))
            .ToList();
        if (pluginTypes.Count == 0)
            throw new SpecSyncConfigurationException($"The plugin package {name} holds no plugin class (implementing {nameof(ISpecSyncPlugin)}) for {RunningFramework.GetShortFolderName()}.");

        // Each class needs a public parameterless constructor; all of them share the one container
        // passed in.
        foreach (var pluginType in pluginTypes)
        {
            _tracer.LogVerbose($"Initializing plugin {pluginType.FullName}");
            ((ISpecSyncPlugin)Activator.CreateInstance(pluginType)!).Initialize(container);
        }
    }

    private string ExtractFile(string sourceFile, string targetPath, Stream fileStream)
    {
        // Package entries can sit in subfolders, so the target folder is created before the file.
        _fileSystem.Directory.CreateDirectory(_fileSystem.Path.GetDirectoryName(targetPath)!);
        using var target = _fileSystem.File.Create(targetPath);
        fileStream.CopyTo(target);
        return targetPath;
    }

    /// <summary>An assembly of that name that is loaded already is used, so none is loaded twice.</summary>
    private static Assembly LoadAssembly(string path)
    {
        // Matching is by simple name only, so an already loaded assembly of any version is used
        // instead of the package's copy.
        var assemblyName = AssemblyName.GetAssemblyName(path).Name;
        return AssemblyLoadContext.Default.Assemblies.FirstOrDefault(a => a.GetName().Name == assemblyName)
            ?? AssemblyLoadContext.Default.LoadFromAssemblyPath(path);
    }

    protected virtual Task<string?> GetAuthorSignatureThumbprint(PackageReaderBase packageReader) => Task.FromResult<string?>(null);
}
