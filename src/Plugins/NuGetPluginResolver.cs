using NuGet.Packaging;
using SpecSync.Configuration;
using SpecSync.IO;
using SpecSync.Tracing;

namespace SpecSync.Plugins;

#nullable enable

public interface INuGetPluginResolver
{
    /// <summary>Loads the plugins of <c>toolSettings/plugins</c>.</summary>
    void LoadPlugins(IEnumerable<PluginConfiguration> plugins, BoDi.IObjectContainer container);
}

public class NuGetPluginResolver : INuGetPluginResolver
{
    protected readonly ISpecSyncTracer _tracer;
    protected readonly ISyncSettings _settings;
    protected readonly IConsole _console;
    protected readonly IFileSystem _fileSystem;
    protected readonly string _packagesFolder;
    protected readonly NuGet.Common.ILogger _packageLogger = NuGet.Common.NullLogger.Instance;

    public NuGetPluginResolver(ISpecSyncTracer tracer, ISyncSettings settings, IConsole console, IFileSystem fileSystem)
    {
        _tracer = tracer;
        _settings = settings;
        _console = console;
        _fileSystem = fileSystem;
        _packagesFolder = fileSystem.Path.Combine(Path.GetTempPath(), "specsync-plugins");
    }

    public void LoadPlugins(IEnumerable<PluginConfiguration> plugins, BoDi.IObjectContainer container)
    {
        if (plugins.Any())
            throw new NotImplementedException("Plugin loading comes with the plugins issue.");
    }

    protected virtual Task<string?> GetAuthorSignatureThumbprint(PackageReaderBase packageReader) => Task.FromResult<string?>(null);
}
