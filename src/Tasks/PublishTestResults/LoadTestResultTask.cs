/*
 * Resolves each configured test result source to a full path, picks a loader for it and loads it
 * into a LocalTestRun. The loader list comes from TestResultLoaderProvider built with the
 * container, so plugin loaders come after the built-in TRX, JUnit and Cucumber JSON ones. An
 * explicit format selects one loader by the name before the colon of its ServiceDescription.
 * Otherwise the first loader whose CanProcess accepts the file is used.
 */
using BoDi;
using SpecSync.Configuration;
using SpecSync.IO;
using SpecSync.PublishTestResults.Loaders;
using SpecSync.Tracing;

namespace SpecSync.Tasks.PublishTestResults;

#nullable enable

/// <summary>
/// Loads the test result files of <c>publishTestResults/testResult</c>, each with the loader of
/// <c>resultFormat</c>, or with the first loader that can process it.
/// </summary>
public class LoadTestResultTask
{
    private readonly ISyncSettings _settings;
    private readonly IFileSystem _fileSystem;
    private readonly IObjectContainer _container;
    private readonly ISpecSyncTracer _tracer;

    public LoadTestResultTask(ISyncSettings settings, IFileSystem fileSystem, IObjectContainer container, ISpecSyncTracer tracer)
    {
        _settings = settings;
        _fileSystem = fileSystem;
        _container = container;
        _tracer = tracer;
    }

    public static IEnumerable<ITestResultLoader> GetAvailableLoaders(TestResultLoaderProvider provider) => provider.GetLoaders();

    /// <summary>
    /// For example, 'TRX: VSTest result file (.trx)' gives 'TRX'.
    /// </summary>
    private static string GetName(ITestResultLoader loader) => loader.ServiceDescription.Split(':')[0];

    /// <summary>The full paths of the test result files with their content.</summary>
    public List<(string FilePath, LocalTestRun Run)> Load()
    {
        var config = _settings.Configuration;
        var testResult = config.PublishTestResults.TestResult;
        if (testResult.Sources is not { Count: > 0 })
            throw new SpecSyncConfigurationException("No test result file is specified. Use the '--testResult' option or 'publishTestResults/testResult/sources'.");

        var loaders = GetAvailableLoaders(new TestResultLoaderProvider(_container)).ToList();
        var formats = string.Join(", ", loaders.Select(GetName));
        var format = testResult.ResultFormat;
        // An unknown format fails before any file is checked, and the error lists the known names.
        var formatLoader = string.IsNullOrEmpty(format) ? null
            : loaders.FirstOrDefault(l => GetName(l).Equals(format, StringComparison.OrdinalIgnoreCase))
              ?? throw new SpecSyncConfigurationException($"The test result format '{format}' is unknown. The available formats are: {formats}.");

        return testResult.Sources.Select(source =>
        {
            // A relative source path resolves against the source's own base folder when it has
            // one, and otherwise against the configuration file's folder.
            var filePath = _fileSystem.Path.GetFullPath(source.Value, source.BaseFolder ?? config.ConfigurationBaseFolder);
            if (!_fileSystem.File.Exists(filePath))
                throw new SpecSyncConfigurationException($"The test result file '{filePath}' does not exist.");
            // Order matters here: the first loader in provider order that accepts the file wins,
            // so the JUnit loader takes a .xml file before any plugin loader is tried.
            var loader = formatLoader ?? loaders.FirstOrDefault(l => l.CanProcess(filePath))
                ?? throw new SpecSyncConfigurationException($"The format of the test result file '{filePath}' could not be detected. Specify one with '--testResultFormat': {formats}.");
            _tracer.Log($"Loading test results from '{filePath}' ({GetName(loader)})...");
            try
            {
                // SpecSyncExceptions pass through unchanged. Any other exception, such as
                // malformed XML, is wrapped with the file path and format name and kept as the
                // inner exception.
                return (filePath, loader.Load(filePath));
            }
            catch (Exception ex) when (ex is not SpecSyncException)
            {
                throw new SpecSyncException($"The test result file '{filePath}' could not be read as {GetName(loader)}.", ex);
            }
        }).ToList();
    }
}
