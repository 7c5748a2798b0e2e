/*
 * Turns specsync command lines into synchronization engine runs. Each command handler builds a
 * SpecSyncConfiguration in layers. First it loads the config file, or for init and upgrade it
 * creates an empty config rooted at the current directory. Then it applies command-line options,
 * each of which replaces a config value only when it was given. The Get*Config methods chain along
 * the command hierarchy (connect, then local test case processing, then sync, then push or pull),
 * each adding its own options on top of the previous layer. Finally, generic setting overrides are
 * applied, an engine is initialized with product-specific services, and the matching engine
 * operation yields the command result.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Binding;
using System.Linq;
using BoDi;
using SpecSync.CLI.Commands;
using SpecSync.CLI.Infrastructure;
using SpecSync.Configuration;
using SpecSync.Configuration.Wizards;
using SpecSync.Execution;
using SpecSync.Integration.AzureDevOps;
using SpecSync.IO;
using SpecSync.Plugins;
using SpecSync.Telemetry;
using SpecSync.Tracing;


namespace SpecSync.CLI
{
    public class CliHandler : CliHandlerBase
    {
        public CliHandler(IFileSystem fileSystem) : base(fileSystem, "Synchronization tool for integrating BDD scenarios with Azure DevOps", "specsync")
        {
        }

        /// <summary>
        /// Binds each command object to the private handler that turns its parsed options into an
        /// engine call.
        /// </summary>
        protected override IEnumerable<ConsoleCommand> CreateCommands()
        {
            yield return ConfigureCommand(new InitCommand(), PerformInit);
            yield return ConfigureCommand(new UpgradeCommand(), PerformUpgrade);
            yield return ConfigureCommand(new PushCommand(), PerformPush);
            yield return ConfigureCommand(new PullCommand(), PerformPull);
            yield return ConfigureCommand(new PublishTestResultsCommand(), PerformPublishTestResults);
            yield return ConfigureCommand(new ReLinkCommand(), PerformReLink);
            yield return ConfigureCommand(new InfoCommand(), PerformInfo);
        }

        /// <summary>
        /// Rewrites legacy argument forms before parsing. For example, ["version","--bare"] becomes
        /// just ["--version"], dropping any other arguments, and ["version","--verbose"] becomes
        /// ["info","--verbose"]. The bare check has to run before the rename, because after the
        /// rename args[0] no longer reads "version". The renames write into args[0] directly, so
        /// the caller's array changes as well.
        /// </summary>
        protected override string[] GetCompatibilityArgs(string[] args)
        {
            if (args.ElementAtOrDefault(0) == "version" /* compatibility */ && (args.Contains("-b") || args.Contains("--bare")))
                return new[] { "--version" };

            if (args.ElementAtOrDefault(0) == "version" /* compatibility */)
                args[0] = "info";
            if (args.ElementAtOrDefault(0) == "help" /* compatibility */)
                args[0] = "--help";
            return args;
        }

        /// <summary>
        /// Passed to SynchronizationEngine.Initialize as the container setup callback. Only ADO
        /// registers product services here; Jira and other values add nothing. The
        /// signature-checking plugin resolver is registered for every product.
        /// </summary>
        internal void ConfigureContainerForProduct(IObjectContainer container, SpecSyncProduct product)
        {
            switch (product)
            {
                case SpecSyncProduct.ADO:
                    AdoServiceConfiguration.RegisterServices(container);
                    break;
                case SpecSyncProduct.Jira:

                    break;
                default:
                    break;
            }
            container.RegisterTypeAs<NuGetPluginResolverWithSignatureCheck, INuGetPluginResolver>();
        }

        /// <summary>
        /// Virtual, so a derived handler can return a different engine for the same configuration.
        /// </summary>
        protected virtual ISynchronizationEngine InitializeSynchronizationEngine(SpecSyncConfiguration config)
            => SynchronizationEngine.Initialize(config, null, ConfigureContainerForProduct);

        /// <summary>
        /// Init does not read a config file. The certificate thumbprint option is therefore
        /// assigned directly, even when null, because the fresh wizard config holds no loaded value
        /// worth keeping.
        /// </summary>
        private CommandResult PerformInit(InitCommand command, CliContext cliContext)
        {
            var config = GetConsoleConfigForWizardCommands(command, cliContext);
            config.Remote.IgnoreCertificateErrorsForThumbprint = command.GetIgnoreCertificateErrorsForThumbprint(cliContext);

            var initContext = new InitializeConfigContext
            {
                ProjectUrl = command.GetProjectUrl(cliContext),
                ConfigFilePath = command.GetConfigFilePath(cliContext)
            };

            var processor = InitializeSynchronizationEngine(config);
            return processor.PerformInitialize(initContext);
        }

        /// <summary>
        /// Like init, upgrade starts from the wizard config and applies no generic setting
        /// overrides.
        /// </summary>
        private CommandResult PerformUpgrade(UpgradeCommand command, CliContext cliContext)
        {
            var config = GetConsoleConfigForWizardCommands(command, cliContext);

            var upgradeContext = new ConfigUpgradeContext
            {
                ConfigFilePath = command.GetConfigFilePath(cliContext),
            };

            var processor = InitializeSynchronizationEngine(config);
            return processor.PerformUpgrade(upgradeContext);
        }

        private CommandResult PerformPush(PushCommand pushCommand, CliContext cliContext)
        {
            var config = GetPushConfig(pushCommand, cliContext);
            // Overrides run after the command-specific options, so an override of the same setting
            // wins over the option value.
            HandleConfigOverrides(config, pushCommand, cliContext);

            var processor = InitializeSynchronizationEngine(config);
            return processor.PerformPush();
        }

        private CommandResult PerformPull(PullCommand pullCommand, CliContext cliContext)
        {
            var config = GetPullConfig(pullCommand, cliContext);
            HandleConfigOverrides(config, pullCommand, cliContext);

            var processor = InitializeSynchronizationEngine(config);
            return processor.PerformPull();
        }

        private CommandResult PerformPublishTestResults(PublishTestResultsCommand command, CliContext cliContext)
        {
            var config = GetPublishTestResultsConfig(command, cliContext);
            HandleConfigOverrides(config, command, cliContext);

            var processor = InitializeSynchronizationEngine(config);
            return processor.PerformPublishTestResults();
        }

        private CommandResult PerformReLink(ReLinkCommand command, CliContext cliContext)
        {
            var config = GetReLinkConfig(command, cliContext);
            HandleConfigOverrides(config, command, cliContext);

            var processor = InitializeSynchronizationEngine(config);
            return processor.PerformReLink();
        }

        private void HandleConfigOverrides(SpecSyncConfiguration config, SpecSyncCommand command, CliContext context)
        {
            // Passing trackConfigOverride sets the ConfigurationOverridden loading flag once
            // settings are applied; custom settings from publish-test-results use the same path
            // without that flag.
            HandleConfigUpdates(config, command.GetConfigOverrides(context), "Overriding configuration settings", trackConfigOverride: true);
        }

        private void HandleConfigUpdates(SpecSyncConfiguration config, IEnumerable<string>? configOverrides, string logMessage, bool trackConfigOverride = false)
        {
            // A null override list is passed on as a null array. The callback receives the applied
            // settings text and creates a logger only when output is at least Verbose.
            ConfigUtils.OverrideConfigSettings(config, configOverrides?.ToArray(), FileSystem, appliedSettings =>
            {
                if (config.ToolSettings.OutputLevel >= OutputLevel.Verbose)
                {
                    var logger = new SimpleSpecSyncLogger(FileSystem, config);
                    logger.LogVerbose($"{logMessage} with:{Environment.NewLine}{appliedSettings}");
                }

                if (trackConfigOverride)
                    config.LoadingOptions |= SpecSyncConfigurationLoadingOptions.ConfigurationOverridden;
            });
        }

        /// <summary>
        /// Builds on the local test case processing layer, then applies result sources, format,
        /// attached files, test configuration, suite and hierarchies only when given. The run name,
        /// run comment and result comment go into the settings dictionaries under the keys "name"
        /// and "comment" through SetIfNotNull. Custom settings are applied last, so they can change
        /// anything set above.
        /// </summary>
        private SpecSyncConfiguration GetPublishTestResultsConfig(PublishTestResultsCommand command, CliContext cliContext)
        {
            var config = GetLocalTestCaseProcessingConfig(command, cliContext);
            
            config.PublishTestResults.TestResult.Sources = command.GetTestResultSources(cliContext) ?? config.PublishTestResults.TestResult.Sources;
            config.PublishTestResults.TestResult.ResultFormat = command.GetTestResultFormat(cliContext) ?? config.PublishTestResults.TestResult.ResultFormat;
            config.PublishTestResults.TestResult.AttachedFiles = command.GetAttachedFiles(cliContext) ?? config.PublishTestResults.TestResult.AttachedFiles;
            config.PublishTestResults.TestRunSettings.SetIfNotNull("name", command.GetRunName(cliContext));
            config.PublishTestResults.TestRunSettings.SetIfNotNull("comment", command.GetRunComment(cliContext));
            config.PublishTestResults.TestResultSettings.SetIfNotNull("comment", command.GetTestResultComment(cliContext));
            config.PublishTestResults.TestConfiguration = command.GetTestConfiguration(cliContext) ?? config.PublishTestResults.TestConfiguration;
            config.PublishTestResults.DisablePipelineAssociation = command.GetDisablePipelineAssociation(cliContext) ?? config.PublishTestResults.DisablePipelineAssociation;
            config.PublishTestResults.TestSuite = command.GetTestSuite(cliContext) ?? config.PublishTestResults.TestSuite;
            config.PublishTestResults.Hierarchies = command.GetHierarchies(cliContext) ?? config.PublishTestResults.Hierarchies;

            HandleConfigUpdates(config, command.GetCustomConfigSettings(cliContext), "Updating configuration settings");

            return config;
        }

        /// <summary>
        /// Builds directly on the connect layer, so local test case and source file filters are not
        /// applied for relink.
        /// </summary>
        private SpecSyncConfiguration GetReLinkConfig(ReLinkCommand command, CliContext cliContext)
        {
            var config = GetConnectConfig(command, cliContext);
            
            config.ReLink.CloneOpId = command.GetCloneOpId(cliContext) ?? config.ReLink.CloneOpId;
            config.ReLink.WorkItemClonesFile = command.GetWorkItemClonesFile(cliContext) ?? config.ReLink.WorkItemClonesFile;
            
            return config;
        } 

        private SpecSyncConfiguration GetPullConfig(PullCommand command, CliContext cliContext)
        {
            var config = GetSyncConfig(command, cliContext);

            // Only an explicit true changes anything: creating new local test cases is enabled and
            // changing existing ones is disabled. False or an omitted option leaves both pull
            // flags as configured.
            if (command.GetCreateOnlyMode(cliContext) == true)
            {
                config.Synchronization.Pull.EnableCreatingNewLocalTestCases = true;
                config.Synchronization.Pull.EnableChangingExistingLocalTestCases = false;
            }

            return config;
        }

        private SpecSyncConfiguration GetPushConfig(PushCommand command, CliContext cliContext)
        {
            var config = GetSyncConfig(command, cliContext);

            // The lifted negation maps the link-only option: true gives false (no updates), false
            // gives true, and null stays null so the configured value is kept.
            config.Synchronization.EnableUpdatingExistingTestCases = !command.GetLinkOnlyMode(cliContext) ?? config.Synchronization.EnableUpdatingExistingTestCases;

            return config;
        }

        /// <summary>
        /// Shared layer for push and pull that adds the local-change and force options to the local
        /// processing layer.
        /// </summary>
        private SpecSyncConfiguration GetSyncConfig(SyncCommand command, CliContext cliContext)
        {
            var config = GetLocalTestCaseProcessingConfig(command, cliContext);
            
            config.Synchronization.DisableLocalChanges = command.GetDisableLocalChanges(cliContext) ?? config.Synchronization.DisableLocalChanges;
            config.ToolSettings.ForceUpdate = command.GetForce(cliContext) ?? config.ToolSettings.ForceUpdate;

            return config;
        }

        private SpecSyncConfiguration GetLocalTestCaseProcessingConfig(LocalTestCaseProcessingCommand command, CliContext cliContext)
        {
            var config = GetConnectConfig(command, cliContext);

            config.ToolSettings.LocalTestCaseFilter = command.GetFilter(cliContext) ?? config.ToolSettings.LocalTestCaseFilter;
            config.ToolSettings.SourceFileFilter = command.GetSourceFileFilter(cliContext) ?? config.ToolSettings.SourceFileFilter;

            return config;
        }

        /// <summary>
        /// Lowest command layer above the file config; it applies credentials, the certificate
        /// thumbprint and dry run, each only when supplied.
        /// </summary>
        private SpecSyncConfiguration GetConnectConfig(ConnectCommand command, CliContext cliContext)
        {
            var config = GetSpecSyncConfig(command, cliContext);

            config.Remote.User = command.GetUser(cliContext) ?? config.Remote.User;
            config.Remote.Password = command.GetPassword(cliContext) ?? config.Remote.Password;
            config.Remote.IgnoreCertificateErrorsForThumbprint = command.GetIgnoreCertificateErrorsForThumbprint(cliContext) ?? config.Remote.IgnoreCertificateErrorsForThumbprint;

            config.ToolSettings.DryRun = command.GetDryRun(cliContext) ?? config.ToolSettings.DryRun;
            return config;
        }

        internal SpecSyncProduct GetProduct()
        {
            return SpecSyncProduct.ADO;
        }

        /// <summary>
        /// Applies the console options shared by every command, including the wizard ones, and
        /// stamps the product.
        /// </summary>
        private void UpdateConfigWithConsoleOptions(SpecSyncConfiguration config, ConsoleCommand command, CliContext context)
        {
            config.ToolSettings.DiagCategories = command.GetDiagCategories(context) ?? config.ToolSettings.DiagCategories;

            // Verbose output is forced when --verbose is given or any diag category other than
            // Timing (case-insensitive) is listed. For example, ["timing"] alone does not raise
            // the level, while ["Timing","Http"] does. A null category list makes the == true test
            // false. The level is only ever raised, never lowered.
            if ((config.ToolSettings.DiagCategories?.Any( c => !c.Equals("Timing", StringComparison.InvariantCultureIgnoreCase)) == true || command.GetVerbose(context)) 
                && config.ToolSettings.OutputLevel < OutputLevel.Verbose)
            {
                config.ToolSettings.OutputLevel = OutputLevel.Verbose;
            }

            config.ToolSettings.TreatWarningsAsErrors = command.GetTreatWarningsAsErrors(context) ?? config.ToolSettings.TreatWarningsAsErrors;
            config.ToolSettings.ForceExitCode = command.GetForceExitCode(context) ?? config.ToolSettings.ForceExitCode;

            // Hands the resolved force exit code to the command after config and option values
            // have been merged.
            command.SetGlobalForceExitCode(config.ToolSettings.ForceExitCode);

            config.Product = GetProduct();
        }

        /// <summary>
        /// Virtual loader factory. With forLicenseCheck set, it returns a loader that accepts a
        /// missing config file by filling in minimal defaults.
        /// </summary>
        protected virtual ISpecSyncConfigurationLoader CreateConfigurationLoader(bool forLicenseCheck = false)
        {
            var fileSystemActions = new SpecSyncFileSystemActions(FileSystem);

            return forLicenseCheck 
                ? new ConfigFileLoaderForLicenseCheck(fileSystemActions, FileSystem) 
                : new SpecSyncConfigurationLoader(fileSystemActions);
        }

        /// <summary>
        /// Loads the file config and applies the general options. All command-specific layers start
        /// from the config this method returns.
        /// </summary>
        private SpecSyncConfiguration GetSpecSyncConfig(SpecSyncCommand command, CliContext cliContext, ISpecSyncConfigurationLoader? configLoader = null)
        {
            configLoader ??= CreateConfigurationLoader();

            var specifiedPath = command.GetConfigFilePath(cliContext);
            var defaultPath = Path.Combine(FileSystem.Directory.GetCurrentDirectory(), "specsync.json");
            // Without --config, loading starts from specsync.json in the current directory and may
            // search for a config file. With an explicit path, a missing file is allowed instead.
            var configFilePath = specifiedPath ?? defaultPath;
            var config = configLoader.Load(configFilePath, specifiedPath == null ? SpecSyncConfigurationLoadingOptions.AllowSearchForConfigFile : SpecSyncConfigurationLoadingOptions.AllowMissingConfigurationFile);
            // Options are checked against the warnings collected during loading, before any option
            // values are merged.
            command.CheckOptions(config.Warnings, cliContext);
            config.ToolSettings.DisableStats = command.GetDisableStats(cliContext) ?? config.ToolSettings.DisableStats;
            config.ToolSettings.LicensePath = command.GetLicensePath(cliContext) ?? config.ToolSettings.LicensePath;
            config.ToolSettings.License = command.GetLicenseKey(cliContext) ?? config.ToolSettings.License;
            config.ToolSettings.LogFile = command.GetLogFile(cliContext) ?? config.ToolSettings.LogFile;

            // Telemetry client identity is tied to the folder of the loaded configuration.
            TelemetryService.ClientIdProvider.SetBaseFolder(config.ConfigurationBaseFolder);

            UpdateConfigWithConsoleOptions(config, command, cliContext);

            return config;
        }
        
        /// <summary>
        /// Wizard commands get a new config whose base folder, and telemetry folder, is the current
        /// directory; no file is loaded.
        /// </summary>
        private SpecSyncConfiguration GetConsoleConfigForWizardCommands(ConsoleCommand command, CliContext cliContext)
        {
            var baseFolder = FileSystem.Directory.GetCurrentDirectory();
            var config = new SpecSyncConfiguration { BaseFolder = baseFolder };
            
            TelemetryService.ClientIdProvider.SetBaseFolder(baseFolder);

            command.CheckOptions(config.Warnings, cliContext);

            UpdateConfigWithConsoleOptions(config, command, cliContext);

            return config;
        }

        private CommandResult PerformInfo(InfoCommand command, CliContext cliContext)
        {
            // Uses the license-check loader, so info still works when no config file exists.
            var config = GetSpecSyncConfig(command, cliContext, CreateConfigurationLoader(true));
            HandleConfigOverrides(config, command, cliContext);

            var processor = InitializeSynchronizationEngine(config);
            return processor.PerformLicenseCheck();
        }

        /// <summary>
        /// Loader used only by info. An existing file loads normally; otherwise it sets a project
        /// URL when none is set, uses the current directory as the base folder and assigns a Jira
        /// configuration with Xray.
        /// </summary>
        private class ConfigFileLoaderForLicenseCheck : SpecSyncConfigurationLoader
        {
            private readonly IFileSystem _fileSystem;

            public ConfigFileLoaderForLicenseCheck(IFileSystemActions fileSystemActions, IFileSystem fileSystem) : base(fileSystemActions)
            {
                _fileSystem = fileSystem;
            }

            public override void LoadSingle(string? configFilePath, SpecSyncConfiguration config)
            {
                if (FileSystemActions.FileExists(configFilePath))
                {
                    base.LoadSingle(configFilePath, config);
                    return;
                }
                
                config.Remote.ProjectUrl ??= "https://sample.ado/project";
                config.ConfigurationBaseFolder = _fileSystem.Directory.GetCurrentDirectory();
                config.Jira = new JiraConfiguration { TcmSolution = JiraTcmSolution.Xray };
            }
        }
    }
}
