/*
 * Runs each command against a dependency container built for the run's configuration. Initialize
 * registers the configuration, settings, tracer, file system and the common service types, then
 * calls the caller's configureContainer for product-specific registrations and enables telemetry
 * unless statistics are disabled. Each Perform method wraps its job in Run, which reports
 * configuration warnings, loads plugins (not for init or upgrade), runs the job and derives the
 * exit result from the job's result and the tracer's error and warning counts. Tasks are resolved
 * from the container only inside the job, after plugins have been given the container.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using BoDi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SpecSync.CLI;
using SpecSync.Configuration;
using SpecSync.Configuration.Wizards;
using SpecSync.Integration;
using SpecSync.IO;
using SpecSync.Licensing;
using SpecSync.Plugins;
using SpecSync.PublishTestResults.Loaders;
using SpecSync.Synchronization.Hashing;
using SpecSync.Tasks;
using SpecSync.Tasks.PublishTestResults;
using SpecSync.Telemetry;
using SpecSync.Tracing;
using SpecSync.Utils;

namespace SpecSync.Execution;

#nullable enable

public interface ISynchronizationEngine
{
    CommandResult PerformInitialize(InitializeConfigContext context);
    CommandResult PerformUpgrade(ConfigUpgradeContext context);
    CommandResult PerformPush();
    CommandResult PerformPull();
    CommandResult PerformPublishTestResults();
    CommandResult PerformReLink();
    CommandResult PerformLicenseCheck();
}

/// <summary>
/// Runs the jobs of the program in a container built for the run's configuration.
/// </summary>
public class SynchronizationEngine : ISynchronizationEngine
{
    private readonly IObjectContainer _container;
    private readonly SpecSyncConfiguration _config;
    private readonly ISpecSyncTracer _tracer;
    /// <summary>
    /// Passed on to the init wizard together with the configuration.
    /// </summary>
    private readonly Action<IObjectContainer, SpecSyncProduct> _configureContainer;

    private SynchronizationEngine(IObjectContainer container, SpecSyncConfiguration config, Action<IObjectContainer, SpecSyncProduct> configureContainer)
    {
        _container = container;
        _config = config;
        _configureContainer = configureContainer;
        // This is the tracer instance registered in Initialize, so its error and warning counts
        // cover everything traced through the container.
        _tracer = container.Resolve<ISpecSyncTracer>();
    }

    public static SynchronizationEngine Initialize(SpecSyncConfiguration config, ITraceListener? traceListener, Action<IObjectContainer, SpecSyncProduct> configureContainer)
    {
        var container = new SpecSyncObjectContainer("engine");
        // The same settings instance is registered both as its class and as ISyncSettings.
        var settings = new SyncSettings { Product = config.Product, Configuration = config };
        traceListener ??= new ConsoleTraceListener();
        var tracer = new SpecSyncTracer(settings, traceListener);

        container.RegisterInstanceAs(config);
        container.RegisterInstanceAs(settings);
        container.RegisterInstanceAs<ISyncSettings>(settings);
        container.RegisterInstanceAs(traceListener);
        container.RegisterInstanceAs<ISpecSyncTracer>(tracer);
        container.RegisterInstanceAs(FileSystem.Instance);
        container.RegisterTypeAs<SpecSyncFileSystemActions, IFileSystemActions>();
        container.RegisterTypeAs<InteractiveConsole, IConsole>();
        container.RegisterTypeAs<ConsolePasswordHelper, IPasswordHelper>();
        container.RegisterTypeAs<TestCaseSyncHashCalculator, ITestCaseSyncHashCalculator>();
        // The remote connection is opened through CheckConfigurationTask only when something
        // resolves IRemoteConnection, so commands that never ask for it do not connect.
        container.RegisterFactoryAs<IRemoteConnection>(c =>
            c.Resolve<CheckConfigurationTask>().OpenRemoteConnection(c.Resolve<IRemoteConnectionFactory>()));

        // Runs after the base registrations, with the product read from the configuration.
        configureContainer(container, config.Product);
        TelemetryService.Instance.IsEnabled = !config.ToolSettings.DisableStats;

        return new SynchronizationEngine(container, config, configureContainer);
    }

    /// <summary>
    /// Runs the init wizard; a folder given as the file to write gets a <c>specsync.json</c>.
    /// </summary>
    public CommandResult PerformInitialize(InitializeConfigContext context) => Run(() =>
    {
        var fileSystem = _container.Resolve<IFileSystem>();
        if (context.ConfigFilePath != null)
        {
            // A relative path is made absolute, and an existing folder gets specsync.json inside
            // it.
            context.ConfigFilePath = fileSystem.Path.GetFullPath(context.ConfigFilePath);
            if (fileSystem.Directory.Exists(context.ConfigFilePath))
                context.ConfigFilePath = fileSystem.Path.Combine(context.ConfigFilePath, SpecSyncConfigurationLoader.ConfigFileName);
        }
        new ConfigInitializer(_config, _configureContainer).Init(context);
        return CommandResult.Success;
    }, loadPlugins: false);

    public CommandResult PerformUpgrade(ConfigUpgradeContext context) =>
        Run(() => new ConfigUpgrader(_tracer, _container.Resolve<IFileSystem>(), _config.Product).Upgrade(context), loadPlugins: false);

    public CommandResult PerformPush() =>
        Run(() => _container.Resolve<PushTask>().Execute());

    public CommandResult PerformPull() =>
        Run(() => _container.Resolve<PullTask>().Execute());

    public CommandResult PerformPublishTestResults() => Run(() =>
    {
        // The result format '?' lists the description of every available loader and returns
        // Success instead of publishing.
        if (_config.PublishTestResults.TestResult.ResultFormat == "?")
        {
            _tracer.Log("Available test result formats:");
            foreach (var loader in LoadTestResultTask.GetAvailableLoaders(new TestResultLoaderProvider(_container)))
                _tracer.Log("  " + loader.ServiceDescription);
            return CommandResult.Success;
        }
        return _container.Resolve<PublishTestResultsTask>().Execute();
    });

    public CommandResult PerformReLink() => Run(() => _container.Resolve<ReLinkTask>().Execute());

    public CommandResult PerformLicenseCheck() => Run(() =>
    {
        var toolSettings = _config.ToolSettings;
        _tracer.Log("Configuration:");
        _tracer.Log($"  Configuration file: {_config.ConfigFilePath ?? "(none)"}");
        _tracer.Log($"  Base folder: {_config.BaseFolder}");
        _tracer.Log($"  Project URL: {_config.Remote.ProjectUrl ?? "(not specified)"}");
        _tracer.Log($"  Configuration overrides applied: {YesNo(_config.LoadingOptions.HasFlag(SpecSyncConfigurationLoadingOptions.ConfigurationOverridden))}");
        _tracer.Log($"  Statistics disabled: {YesNo(toolSettings.DisableStats)}");
        var settings = JObject.FromObject(_config, JsonSerializer.Create(ConfigUtils.SerializerSettings));
        // Masks every 'password' property and any 'user' value that
        // CheckConfigurationTask.IsPersonalAccessToken accepts, at any depth; ToList collects them
        // before values are changed, so the tree is not modified while it is being enumerated.
        foreach (var secret in settings.Descendants().OfType<JProperty>().Where(p => p.Name == "password" ||
                     p.Name == "user" && p.Value is JValue { Value: string user } && CheckConfigurationTask.IsPersonalAccessToken(user)).ToList())
            secret.Value = "***";
        // Indents each line of the JSON by two spaces under the heading; shown only at verbose
        // level.
        _tracer.LogVerbose("  Settings: " + settings.ToString().Replace("\n", "\n  "));

        var (source, license) = new LicenseReader(_container.Resolve<IFileSystem>()).Read(_config);
        _tracer.Log("License:");
        _tracer.Log($"  Looked for: {source}");
        // Without a license the check succeeds; with one it traces a warning and returns Warnings.
        if (license == null)
        {
            _tracer.Log("  State: no license found");
            return CommandResult.Success;
        }
        _tracer.TraceWarning(WarningCode.ConfigurationWarning, "The license could not be verified: this build holds no key to validate licenses.");
        return CommandResult.Warnings;
    });

    private static string YesNo(bool value) => value ? "yes" : "no";

    /// <summary>
    /// Reports the configuration warnings, loads the plugins, runs the job and turns its result,
    /// the warnings and the errors into the command result (reported to a build agent too).
    /// </summary>
    private CommandResult Run(Func<CommandResult> job, bool loadPlugins = true)
    {
        // Tracing the warnings here adds them to the warning count, so a command with
        // configuration warnings ends with at least Warnings.
        foreach (var warning in _config.Warnings)
            _tracer.TraceWarning(WarningCode.ConfigurationWarning, warning.Message);

        // Plugins are loaded only when the caller allows it and at least one is configured.
        if (loadPlugins && _config.ToolSettings.Plugins.Count > 0)
            _container.Resolve<INuGetPluginResolver>().LoadPlugins(_config.ToolSettings.Plugins, _container);

        CommandResult result;
        try
        {
            result = job();
        }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            // the container calls factories (the remote connection) by reflection
            ExceptionDispatchInfo.Throw(ex.InnerException);
            throw;
        }
        // The result is only raised, never lowered, relying on the numeric order Success 0 <
        // Warnings 5 < Errors 10: a job returning Success with two traced warnings ends with
        // Warnings, while ApplicationError or ConfigurationError stay as they are.
        if (_tracer.ErrorCount > 0 && result < CommandResult.Errors)
            result = CommandResult.Errors;
        if (_tracer.WarningCount > 0 && result < CommandResult.Warnings)
            result = CommandResult.Warnings;
        // With TreatWarningsAsErrors, only the Warnings result turns into Errors; higher results
        // are unchanged.
        if (result == CommandResult.Warnings && _config.ToolSettings.TreatWarningsAsErrors)
            result = CommandResult.Errors;

        if (AppEnvironment.UseBuildServerControl)
        {
            // For the build agent, Success reports Succeeded, Warnings reports
            // SucceededWithIssues, and every other result reports Failed.
            var outcome = result switch
            {
                CommandResult.Success => "Succeeded",
                CommandResult.Warnings => "SucceededWithIssues",
                _ => "Failed"
            };
            Console.WriteLine($"##vso[task.complete result={outcome};]");
        }
        return result;
    }
}
