/*
 * Entry point of the command-line tool. It registers one handler per verb with
 * ConsoleUtils.ConsoleMain and waits for telemetry to finish before returning the exit code. Each
 * sync-type handler builds a configuration in layers: the configuration file is loaded first,
 * command-line values then override file values, and --configOverride settings are applied last.
 * The handler then initializes a synchronization engine with a container set up for the product
 * and runs the matching engine operation. The version verb uses a lenient loader, so a license
 * check can run even without a configuration file.
 */
using BoDi;

using CommandLine;

using SpecSync.AzureDevOps;
using SpecSync.AzureDevOps.Configuration;
using SpecSync.AzureDevOps.EventTracking;
using SpecSync.AzureDevOps.CLI;
using SpecSync.AzureDevOps.CLI.Options;
using SpecSync.AzureDevOps.Integration;
using SpecSync.AzureDevOps.Tracing;

using SpecSync.Integration.AzureDevOps;
namespace SpecSync.AzureDevOps.CLI
{
    class Program
    {
        /// <summary>
        /// Loader used only by PerformVersion. When the configuration file is missing, it loads
        /// nothing and instead fills just enough settings for the engine to start and check the
        /// license.
        /// </summary>
        class ConfigFileLoaderForLicenseCheck : SpecSyncConfigurationLoader
        {
            public override void LoadSingle(string configFilePath, SpecSyncConfiguration config)
            {
                if (File.Exists(configFilePath))
                {
                    base.LoadSingle(configFilePath, config);
                }
                else
                {
                    // prepare config for the tool to allow license check even if the project file wasn't found
                    var remote = config.Remote;
                    // Sets a placeholder project URL only when none is set, so engine
                    // initialization does not fail on an empty project URL.
                    remote.ProjectUrl ??= "https://sample.ado/project"; // allow empty project URL
                    config.ConfigurationBaseFolder = Directory.GetCurrentDirectory();
                }
            }
        }

        /// <summary>
        /// The client id accessor is set before any command runs. "configOverride" is the only
        /// option that may be repeated; ConsoleMain joins its values with semicolons.
        /// </summary>
        static async Task<int> Main(string[] args)
        {
            AppEnvironment.ClientIdAccessor = UserStoreManager.CreateClientIdAccessor();
            var exitCode = ConsoleUtils.ConsoleMain(args, new[] { "configOverride" },
                new ConsoleUtils.ConsoleCommand<InitOptions>(PerformInit),
                new ConsoleUtils.ConsoleCommand<PushOptions>(PerformPush),
                new ConsoleUtils.ConsoleCommand<PullOptions>(PerformPull),
                new ConsoleUtils.ConsoleCommand<PublishTestResultsOptions>(PerformPublish),
                new ConsoleUtils.ConsoleCommand<ReLinkOptions>(PerformReLink),
                new ConsoleUtils.ConsoleCommand<VersionOptions>(PerformVersion));

            // Waits for pending telemetry so that it is not lost when the process exits right
            // after Main returns.
            await TelemetryService.Instance.WaitToFinish();
            return exitCode;
        }

        /// <summary>
        /// Passed to engine initialization as a callback. It registers the connection factory only
        /// for the AzureDevOps product and leaves the container untouched for any other product.
        /// </summary>
        internal static void ConfigureContainerForProduct(IObjectContainer container, SpecSyncProduct product)
        {
            if (product != SpecSyncProduct.AzureDevOps)
                return;

            // Azure Devops
            container.RegisterTypeAs<AdoConnectionFactory, IRemoteConnectionFactory>();
        }

        private static SynchronizationEngine InitializeSynchronizationEngine(SpecSyncConfiguration config)
        {
            return SynchronizationEngine.Initialize(config, null, ConfigureContainerForProduct);
        }

        private static CommandResult PerformInit(InitOptions arg)
        {
            var cfgInit = new ConfigInitializer();
            cfgInit.Init(arg);
            return CommandResult.Success;
        }

        /// <summary>
        /// Push, pull, publish and re-link all follow the same order: build the command's
        /// configuration, apply overrides, initialize the engine, then run the operation. Overrides
        /// must come after the command-line values so that they win.
        /// </summary>
        private static CommandResult PerformPush(PushOptions pushOpt)
        {
            var config = GetPushConfig(pushOpt);

            HandleConfigOverrides(config, pushOpt);
            var engine = InitializeSynchronizationEngine(config);
            return engine.PerformPush();
        }

        private static CommandResult PerformPull(PullOptions pullOpt)
        {
            var config = GetPullConfig(pullOpt);
            HandleConfigOverrides(config, pullOpt);
            var engine = InitializeSynchronizationEngine(config);
            return engine.PerformPull();
        }

        private static CommandResult PerformPublish(PublishTestResultsOptions publishTestResultsOpt)
        {
            var config = GetPublishConfig(publishTestResultsOpt);
            HandleConfigOverrides(config, publishTestResultsOpt);
            var engine = InitializeSynchronizationEngine(config);
            return engine.PerformPublishTestResults();
        }

        private static CommandResult PerformReLink(ReLinkOptions reLinkOpt)
        {
            var config = GetReLinkConfig(reLinkOpt);
            HandleConfigOverrides(config, reLinkOpt);
            var engine = InitializeSynchronizationEngine(config);
            return engine.PerformReLink();
        }

        /// <summary>
        /// Passes the override strings to the configuration. The callback receives the settings
        /// that were applied and, for verbose output, logs them before marking the configuration to
        /// be saved again.
        /// </summary>
        private static void HandleConfigOverrides(SpecSyncConfiguration config, SpecSyncOptions specSyncOpt)
        {
            var overrideConfigs = specSyncOpt.ConfigOverrides?.ToArray();
            config.OverrideConfigSettings(overrideConfigs, appliedSettings =>
            {
                if (config.ToolSettings.OutputLevel >= OutputLevel.Verbose)
                {
                    var logger = new SpecSyncLogger.SimpleSpecSyncLogger(config);
                    logger.LogVerbose("Overriding configuration settings with:" + Environment.NewLine + appliedSettings);
                }

                // NOTE: if there were any override settings, we force to re-save the configuration to capture the override settings in the saved config
                config.LoadingOptions |= SpecSyncConfigurationLoadingOptions.Save;
            });
        }

        /// <summary>
        /// Each value given on the command line replaces the file value; a null from the options
        /// keeps the configured value.
        /// </summary>
        private static SpecSyncConfiguration GetPublishConfig(PublishTestResultsOptions publishTestResultsOpt)
        {
            var config = GetConnectConfig(publishTestResultsOpt);
            config.PublishTestResults.TestConfiguration = publishTestResultsOpt.GetTestConfiguration() ?? config.PublishTestResults.TestConfiguration;
            config.PublishTestResults.TestResult.Files = publishTestResultsOpt.GetTestResultFile() ?? config.PublishTestResults.TestResult.Files;
            config.PublishTestResults.TestResult.FileFormat = publishTestResultsOpt.GetTestResultFileFormat() ?? config.PublishTestResults.TestResult.FileFormat;
            config.PublishTestResults.TestResult.AttachedFiles = publishTestResultsOpt.GetAttachedFiles() ?? config.PublishTestResults.TestResult.AttachedFiles;
            config.PublishTestResults.RunName = publishTestResultsOpt.GetRunName() ?? config.PublishTestResults.RunName;

            config.PublishTestResults.RunComment = publishTestResultsOpt.GetRunComment() ?? config.PublishTestResults.RunComment;
            config.PublishTestResults.TestResultComment = publishTestResultsOpt.GetTestResultComment() ?? config.PublishTestResults.TestResultComment;

            var pipelineReference = publishTestResultsOpt.GetPipelineReference();
            // A pipeline reference from the command line replaces the configured one only when it
            // is enabled.
            if (pipelineReference.IsEnabled())
                config.PublishTestResults.BuildPipelineReference = pipelineReference;

            var releasePipelineReference = publishTestResultsOpt.GetReleasePipelineReference();
            if (releasePipelineReference.IsEnabled())
                config.PublishTestResults.ReleasePipelineReference = releasePipelineReference;

            config.PublishTestResults.TestSuite = publishTestResultsOpt.GetTestSuite() ?? config.PublishTestResults.TestSuite;

            return config;
        }

        private static SpecSyncConfiguration GetReLinkConfig(ReLinkOptions reLinkOpt)
        {
            var config = GetConnectConfig(reLinkOpt);
            config.ReLink.CloneOpId = reLinkOpt.GetCloneOpId() ?? config.ReLink.CloneOpId;
            config.ReLink.WorkItemClonesFile = reLinkOpt.GetWorkItemClonesFile() ?? config.ReLink.WorkItemClonesFile;
            return config;
        }

        private static SpecSyncConfiguration GetPullConfig(PullOptions syncOpt)
        {
            var config = GetSyncConfig(syncOpt);

            // Create-only mode allows new scenarios from new test cases and stops existing
            // scenarios from being changed.
            if (syncOpt.GetCreateOnlyMode())
            {
                config.Synchronization.Pull.EnableCreatingScenariosForNewTestCases = true;
                config.Synchronization.Pull.EnableChangingExistingScenarios = false; // only new coding is enabled
            }

            return config;
        }

        private static SpecSyncConfiguration GetPushConfig(PushOptions syncOpt)
        {
            var config = GetSyncConfig(syncOpt);

            // Link-only mode turns off updates to existing test cases; the rest of the push
            // settings come from the file.
            if (syncOpt.GetLinkOnlyMode())
            {
                config.Synchronization.EnableUpdatingExistingTestCases = false;
            }

            return config;
        }

        /// <summary>
        /// Adds the sync options on top of the connection configuration. Boolean flags can only
        /// switch a setting on; leaving a flag out never turns off a value set in the file.
        /// </summary>
        private static SpecSyncConfiguration GetSyncConfig(SyncOptions syncOpt)
        {
            var config = GetConnectConfig(syncOpt);

            config.ToolSettings.TagFilter = syncOpt.GetTagFilter() ?? config.ToolSettings.TagFilter;
            config.ToolSettings.SourceFileFilter = syncOpt.GetSourceFileFilter() ?? config.ToolSettings.SourceFileFilter;

            // disabling local changes can set both on the config and on the app
            if (syncOpt.GetDisableLocalChanges())
                config.Synchronization.DisableLocalChanges = true;

            if (syncOpt.Force)
                config.ToolSettings.ForceUpdate = true;

            return config;
        }

        /// <summary>
        /// Adds connection credentials and dry-run on top of the base configuration loaded from the
        /// file.
        /// </summary>
        private static SpecSyncConfiguration GetConnectConfig(ConnectOptions connectOpt)
        {
            var config = GetSpecSyncConfig(connectOpt);

            config.Remote.User = connectOpt.GetUser() ?? config.Remote.User;
            config.Remote.Password = connectOpt.GetPassword() ?? config.Remote.Password;
            config.Remote.IgnoreCertificateErrorsForThumbprint = 
                connectOpt.GetIgnoreCertificateErrorsForThumbprint() ?? config.Remote.IgnoreCertificateErrorsForThumbprint;
            
            if (connectOpt.DryRun)
                config.ToolSettings.DryRun = true;

            return config;
        }

        internal static SpecSyncProduct GetProduct()
        {
            return SpecSyncProduct.AzureDevOps;
        }

        /// <summary>
        /// Base layer for every command. Without --config, it loads specsync.json from the current
        /// directory and includes user-level settings. With an explicit path, it loads only that
        /// file. The caller can pass a different loader, as PerformVersion does.
        /// </summary>
        private static SpecSyncConfiguration GetSpecSyncConfig(SpecSyncOptions specSyncOpt, SpecSyncConfigurationLoader? configLoader = null)
        {
            configLoader ??= new SpecSyncConfigurationLoader();

            var configFilePath = specSyncOpt.GetConfigFilePath();
            var projectFilePath = configFilePath ?? Path.Combine(Directory.GetCurrentDirectory(), "specsync.json");

            var options = configFilePath == null ? SpecSyncConfigurationLoadingOptions.IncludeUser : SpecSyncConfigurationLoadingOptions.ExplicitConfigFile;
            var config = configLoader.Load(projectFilePath, options);
            if (specSyncOpt.DisableStats)
                config.ToolSettings.DisableStats = true;

            config.ToolSettings.LicensePath = specSyncOpt.GetLicensePath() ?? config.ToolSettings.LicensePath;
            // Without a base-folder option, the base folder is the folder the configuration was
            // loaded from.
            config.BaseFolder = specSyncOpt.GetBaseFolder() ?? config.ConfigurationBaseFolder;

            // The verbose flag only raises the output level; a more detailed level from the file
            // is kept.
            if (specSyncOpt.GetVerbose() && config.ToolSettings.OutputLevel < OutputLevel.Verbose)
                config.ToolSettings.OutputLevel = OutputLevel.Verbose;

            config.ToolSettings.DiagCategories = specSyncOpt.GetDiagCategories() ?? config.ToolSettings.DiagCategories;

            config.ToolSettings.LogFile = specSyncOpt.GetLogFile() ?? config.ToolSettings.LogFile;

            // Copies the release date that PrintToolHeader stored on the options during RunAction,
            // before this command's action started.
            config.ToolSettings.ReleaseDate = specSyncOpt.ReleaseDate;

            // ensure that the Product is set specifically for this CLI App
            config.Product = GetProduct();

            return config;
        }

        /// <summary>
        /// Bare version output needs no configuration and no license check, so it returns success
        /// straight away. Otherwise the configuration is loaded with the lenient loader and the
        /// engine's license check decides the result.
        /// </summary>
        private static CommandResult PerformVersion(VersionOptions versionOpt)
        {
            if (versionOpt.BareOutput)
                return CommandResult.Success;

            var config = GetSpecSyncConfig(versionOpt, new ConfigFileLoaderForLicenseCheck());
            var engine = InitializeSynchronizationEngine(config);
            return engine.PerformLicenseCheck();
        }
    }
}
