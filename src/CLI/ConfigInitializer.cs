/*
 * Runs an interactive console wizard that asks for a project URL, can test a connection with
 * entered or stored credentials, asks Jira users for their test case management choices, and then
 * writes a new project configuration file. Init wraps InitInternal, which runs the steps in a
 * fixed order: welcome text, overwrite check, URL entry, optional connection check, Jira
 * questions, preview, confirmation, save, and an optional update of the user-level config file. A
 * private ConfigInitSettings instance carries the answers between these steps. CheckConnect sets
 * the credential flags that later decide whether the user-config question is asked and what
 * AddCredentialsToUserConfig writes. The connection check uses a separate configuration object and
 * a fresh object container on each call, built from the wizard's answers.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using BoDi;
using SpecSync.Configuration;
using SpecSync.Configuration.Wizards;
using SpecSync.Integration;
using SpecSync.Shared;
using SpecSync.Synchronization.Hashing;
using SpecSync.Tasks;
using SpecSync.Tracing;
using SpecSync.Utils;

namespace SpecSync.CLI
{
    /// <summary>
    /// Holds no state between runs except the injected configuration, the container callback and
    /// the console pair created in the constructor, so one instance can run Init repeatedly.
    /// </summary>
    public class ConfigInitializer
    {
        /// <summary>
        /// Built around the same console instance in the constructor, so password prompts and
        /// ordinary prompts go to one interactive session.
        /// </summary>
        private readonly IPasswordHelper _passwordHelper;
        private readonly IConsole _console;
        /// <summary>
        /// Only Product and the certificate-thumbprint setting are read from it, when the wizard
        /// starts and during the connection check; the wizard does not write back to it.
        /// </summary>
        private readonly SpecSyncConfiguration _config;
        /// <summary>
        /// Called once per connection check to add product-specific registrations to the new
        /// container, which must leave an IRemoteConnectionFactory resolvable.
        /// </summary>
        private readonly Action<IObjectContainer, SpecSyncProduct> _configureContainer;

        public ConfigInitializer(SpecSyncConfiguration config, Action<IObjectContainer, SpecSyncProduct> configureContainer)
        {
            _config = config;
            _configureContainer = configureContainer;
            _console = new InteractiveConsole();
            _passwordHelper = new ConsolePasswordHelper(_console);
        }

        /// <summary>
        /// Turns both user cancellation and a non-interactive session into a single "Cancelled."
        /// warning; InitInternal returning false, for example after declining to overwrite, takes
        /// the same path. Any other exception propagates to the caller.
        /// </summary>
        public void Init(InitializeConfigContext context)
        {
            bool cancelled;
            try
            {
                // InitInternal returns true only after the config file was saved, so any false
                // result counts as cancelled.
                cancelled = !InitInternal(context);
            }
            catch (UserInteractiveSessionRequiredException)
            {
                _console.WriteLine("The init command requires interactive client. Make sure you do not redirect standard input and output for this operation. When using SpecSync from Docker, please specify the '-it' option for 'docker run'.");
                cancelled = true;
            }
            catch (UserInputCancelledException)
            {
                cancelled = true;
            }

            if (cancelled)
                _console.WriteLine("Cancelled.", TraceHighlight.Warning);
        }

        private bool InitInternal(InitializeConfigContext context)
        {
            var settings = new ConfigInitSettings(_config.Product);
            // When no path is given, the file goes into the process's current working directory,
            // not the executable's folder.
            settings.ConfigFilePath = context.ConfigFilePath ?? Path.Combine(Directory.GetCurrentDirectory(), "specsync.json");
            // Used as the default answer for the URL prompt; ReadProjectUrl replaces it with the
            // validated input.
            settings.ProjectUrl = context.ProjectUrl;

            Welcome(settings);

            // The overwrite question defaults to no, so pressing enter keeps the existing file and
            // ends the run as cancelled.
            if (File.Exists(settings.ConfigFilePath))
            {
                _console.WriteLine("The configuration file already exists.", TraceHighlight.Warning);

                if (!_console.YesNoQuestion("Do you want to overwrite the file", false))
                    return false;
            }

            settings.ProjectUrl = ReadProjectUrl(settings);

            // The default answer follows Environment.UserInteractive, so the connection check is
            // only suggested when the process reports an interactive session.
            if (_console.YesNoQuestion("Do you want to check connection", Environment.UserInteractive))
            {
                // A failed connection ends the whole wizard as cancelled instead of letting the
                // user go on without verified settings.
                if (!CheckConnect(settings))
                    return false;

                _console.WriteLine("Connection was successful.", TraceHighlight.Success, 1);

                // This flag is set inside CheckConnect, so the user-config offer only appears
                // after a connection check and only when the user name did not already come from
                // that file.
                if (!settings.CredentialsResolvedFromUserConfig)
                {
                    // IsPat is also set by CheckConnect, from the authentication type detected for
                    // the entered value.
                    var profile = settings.IsPat ? "PAT" : "user name";

                    _console.WriteLine($"You can save the {profile} to a user-specific configuration file so that the credentials are not included to the project configuration. The user-config file is located at '{SpecSyncConfigurationLoader.UserConfigFilePath}'.");
                    settings.SaveCredentialsToUserConfig = _console.YesNoQuestion($"Do you want to save the {profile} to the user-config file", false);

                }
            }

            if (settings.Product == SpecSyncProduct.Jira)
            {
                _console.WriteLine("");
                _console.WriteLine("SpecSync synchronizes the BDD scenarios to Test Cases. Test Cases and their steps can be represented in different ways, depending on how your Jira project is customized for Test Case Management (TCM). SpecSync supports different TCM customization styles that you need to choose from. If your TCM solution is not in the list, please contact us at support@vendor.example so that we can help.", TraceHighlight.Command);
                _console.WriteLine("Available Test Case Management customization solutions:", TraceHighlight.Command);
                _console.WriteBulletPoint("'JiraTcmCustomization' - This solution works with any Jira projects. You need to add a custom issue type to store the Test Cases (e.g. 'Test Case') and a custom field in the issue type to store the Test Case steps as formatted text (e.g. 'Test Case Steps'). Optionally you can also define a custom field for storing the scenario in Gherkin format as well.", TraceHighlight.Command, 1, true);
                _console.WriteBulletPoint("'ZephyrScale' - Configure SpecSync to work with Jira projects using the Zephyr Scale extension app (formerly Test Management for Jira, TM4J).", TraceHighlight.Command, 1, true);
                _console.WriteBulletPoint("'Xray' - Coming soon. Configure SpecSync to work with Jira projects using the Xray extension app. Contact us at support@vendor.example for planned availability.", TraceHighlight.Command, 1, true);
                _console.WriteBulletPoint("'ZephyrSquad' - Coming soon. Configure SpecSync to work with Jira projects using the Zephyr Squad extension app (formerly Zephyr for Jira). Contact us at support@vendor.example for planned availability.", TraceHighlight.Command, 1, true);
                _console.WriteLine("For trying out SpecSync for Jira, you can choose 'JiraTcmCustomization' as TCM solution, 'Bug' (or any other existing issue type) as Test Case issue type and 'Description' as Steps field name. You can change these setting later in the configuration file.", TraceHighlight.Warning);
                // Only the custom-field solution needs issue type and steps field names; any other
                // choice writes just the solution name.
                settings.JiraTcmSolution = _console.ChooseFromEnumQuestion<JiraTcmSolution>("TCM Solution", JiraTcmSolution.JiraTcmCustomization);
                if (settings.JiraTcmSolution == JiraTcmSolution.JiraTcmCustomization)
                {
                    settings.JiraTestCaseIssueTypeName = _console.ReadValue("Test Case issue type name", "Test Case");
                    settings.JiraCustomStepsFieldName = _console.ReadValue("Steps field name", "Test Case Steps");
                }
            }

            // The file content is fully built here but not saved until the user confirms the
            // preview below.
            var configFileWriter = GetConfigFileContent(settings);

            _console.WriteLine("");
            _console.WriteLine("About to write to " + settings.ConfigFilePath + ":");
            _console.WriteLine("");
            _console.WriteLine(configFileWriter.FileContent, TraceHighlight.Command);

            // Only the target path of the user config is shown; its new content is not previewed.
            if (settings.SaveCredentialsToUserConfig)
            {
                _console.WriteLine("");
                _console.WriteLine("About to add credentials to " + SpecSyncConfigurationLoader.UserConfigFilePath);
                _console.WriteLine("");
            }

            if (!_console.YesNoQuestion("Is this ok", true))
                return false;

            // A save failure returns false, so the user config is left untouched when the project
            // file could not be written.
            if (!SaveFile(configFileWriter))
                return false;

            // Errors here are only reported inside AddCredentialsToUserConfig, so the project file
            // counts as saved even if this step fails.
            if (settings.SaveCredentialsToUserConfig)
                AddCredentialsToUserConfig(settings);

            _console.WriteLine("Config file saved.", TraceHighlight.Success);
            return true;
        }

        /// <summary>
        /// Returns a single URL string for both products; for Jira it packs server and project key
        /// together so later steps can treat both products the same way.
        /// </summary>
        private string ReadProjectUrl(ConfigInitSettings settings)
        {
            switch (settings.Product)
            {
                case SpecSyncProduct.ADO:
                    return _console.ReadValue("Azure DevOps project URL", settings.ProjectUrl, CheckProjectUrl).TrimEnd('/');

                case SpecSyncProduct.Jira:
                    string jiraServerUrl = null;
                    string jiraProject = null;

                    // An existing URL is split with the same parser that GetConfigFileContent uses
                    // later, so its parts can be offered as prompt defaults.
                    if (settings.ProjectUrl != null)
                        SharedSpecSyncServices.ParseTfsProjectUrl(settings.ProjectUrl, out jiraServerUrl, out jiraProject);

                    jiraServerUrl = _console.ReadValue("Jira Server base URL (e.g. https://yourcompany.atlassian.net/, http://myjiraserver:9090/)", jiraServerUrl, CheckJiraServerUrl);
                    jiraProject = _console.ReadValue("Jira project key", jiraProject, CheckJiraProjectKey);
                    return $"{jiraServerUrl.TrimEnd('/')}/{jiraProject}";

                default:
                    // unexpected
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Reports only the exception message and returns false, so a write error such as a locked
        /// file or missing permission ends the wizard as cancelled rather than crashing it.
        /// </summary>
        private bool SaveFile(SpecSyncConfigFileWriter configFileWriter)
        {
            try
            {
                configFileWriter.Save();
                return true;
            }
            catch (Exception ex)
            {
                _console.WriteLine(ex.Message, TraceHighlight.Failed, 1);
                return false;
            }
        }

        /// <summary>
        /// Loads the existing user config or creates a new one, and adds a known-remote entry
        /// holding the project URL and user name. Failures are reported as a warning and do not
        /// undo the project file that was already saved.
        /// </summary>
        private void AddCredentialsToUserConfig(ConfigInitSettings settings)
        {
            try
            {
                var configFileWriter = SpecSyncConfigFileWriter.LoadOrCreate(SpecSyncConfigurationLoader.UserConfigFilePath, settings.Product, null, true);
                // This is set before the user value because the user path addresses the entry by
                // its position from the end.
                configFileWriter.SetConfigValue("knownRemotes[]/projectUrl", settings.ProjectUrl);
                configFileWriter.SetConfigValue("knownRemotes[^1]/user", settings.UserName);
                configFileWriter.Save();
            }
            catch (Exception ex)
            {
                _console.WriteLine($"Unable to add credentials to user-config file: {ex.Message}", TraceHighlight.Failed);
            }
        }

        private void Welcome(ConfigInitSettings settings)
        {
            _console.WriteLine("Welcome to the SpecSync configuration wizard!", TraceHighlight.Success);
            _console.WriteLine("");
            _console.WriteLine("The wizard will help to generate an initial version of the SpecSync configuration file with the most important settings. You can change or extend the settings by modifying the generated configuration file. You can review all configuration setting at https://links.example/specsync-config.");
            _console.WriteLine("");
            _console.WriteLine("The configuration will be saved to:");
            _console.WriteLine(settings.ConfigFilePath, TraceHighlight.Command, 1);
            _console.WriteLine("");
            _console.WriteLine("Press ^C at any time to cancel.");
        }

        /// <summary>
        /// Returns true when a remote connection could be opened with the gathered settings. On the
        /// way it also fills UserName, IsPat and CredentialsResolvedFromUserConfig in the settings
        /// for the steps that follow.
        /// </summary>
        private bool CheckConnect(ConfigInitSettings settings)
        {
            // A separate configuration is built so that credentials loaded or typed here are not
            // written into the injected one.
            var configuration = new SpecSyncConfiguration();
            configuration.Product = _config.Product;
            configuration.Remote.IgnoreCertificateErrorsForThumbprint = _config.Remote.IgnoreCertificateErrorsForThumbprint;
            // Makes sure the Jira section exists even for Azure DevOps, since later steps may read
            // it.
            configuration.Jira ??= new JiraConfiguration();
            var syncSettings = new SyncSettings { Product = configuration.Product, Configuration = configuration };
            var checkConfigurationTask = new CheckConfigurationTask(syncSettings, configuration, _passwordHelper);

            if (File.Exists(SpecSyncConfigurationLoader.UserConfigFilePath))
            {
                var userConfig = new SpecSyncConfigurationLoader();
                userConfig.LoadSingle(SpecSyncConfigurationLoader.UserConfigFilePath, configuration);
                // The wizard's URL is set after loading the user config so that it replaces any
                // project URL from that file before remote settings are resolved.
                configuration.Remote.ProjectUrl = settings.ProjectUrl;
                checkConfigurationTask.ResolveRemoteConfiguration();
            }
            else
                configuration.Remote.ProjectUrl = settings.ProjectUrl;

            // A user name present at this point can only have come from the user config, because
            // nothing else has set it yet.
            settings.CredentialsResolvedFromUserConfig = configuration.Remote.User != null;
            if (settings.CredentialsResolvedFromUserConfig)
            {
                _console.WriteLine("Loading credentials from user-config...");
                settings.UserName = configuration.Remote.User;
            }
            else
            {
                var userNameLabel = "User name";
                switch (settings.Product)
                {
                    case SpecSyncProduct.ADO:
                        userNameLabel = "Azure DevOps personal access token (PAT) or user name";
                        break;
                    case SpecSyncProduct.Jira:
                        userNameLabel = "Jira user name or user email address";
                        break;
                }
                // This value is both shown in prompts and, for Azure DevOps, possibly a token
                // rather than a name; IsPat below tells which.
                settings.UserName = _console.ReadValue(userNameLabel);
                configuration.Remote.User = settings.UserName;
            }

            settings.IsPat = checkConfigurationTask.GetIsPATAuthentication(configuration);

            // The password is asked for only when none was loaded, the value is not a token, and
            // the console can read input interactively; otherwise the connection is tried without
            // one.
            if (configuration.Remote.Password == null && !settings.IsPat && _console.UserInteractive)
            {
                var passwordLabel = "Password";

                switch (settings.Product)
                {
                    case SpecSyncProduct.ADO:
                        // intentionally left as "Password"
                        break;

                    case SpecSyncProduct.Jira:
                        passwordLabel = "API token or password";
                        break;
                }
                configuration.Remote.Password = _passwordHelper.ReadPassword($"{passwordLabel} for user '{settings.UserName}'");
            }

            // Runs after the user name and password are in place, so the resolved remote settings
            // include the credentials.
            checkConfigurationTask.ResolveRemoteSettings();

            try
            {
                // Only SpecSyncException counts as a connection failure; other exception types
                // propagate out of Init.
                CreateConnector(syncSettings);
            }
            catch (SpecSyncException ex)
            {
                _console.WriteLine(ex.Message, TraceHighlight.Failed, 1);
                return false;
            }

            return true;
        }

        private void CreateConnector(SyncSettings syncSettings)
        {
            var connectorFactory = CreateConnectorFactory(syncSettings);
            connectorFactory.OpenRemoteConnection();
        }

        /// <summary>
        /// Builds a new container for each check and registers the tracer, trace listener and sync
        /// settings both as their concrete types and as their interfaces, so they can be resolved
        /// under either type.
        /// </summary>
        private IRemoteConnectionFactory CreateConnectorFactory(SyncSettings syncSettings)
        {
            var traceListener = new ConsoleTraceListener();
            var tracer = new SpecSyncTracer(syncSettings, traceListener);

            var container = new SpecSyncObjectContainer("config init");

            container.RegisterInstanceAs(tracer);
            container.RegisterInstanceAs<ISpecSyncTracer>(tracer);
            container.RegisterInstanceAs<ITraceListener>(traceListener);
            container.RegisterInstanceAs(syncSettings);
            container.RegisterInstanceAs<ISyncSettings>(syncSettings);

            container.RegisterTypeAs<TestCaseSyncHashCalculator, ITestCaseSyncHashCalculator>();

            // These are type registrations, so the container builds its own console and password
            // helper instead of reusing the wizard's instances.
            container.RegisterTypeAs<ConsolePasswordHelper, IPasswordHelper>();
            container.RegisterTypeAs<InteractiveConsole, IConsole>();

            // Runs after the shared registrations, so the callback can add to them or override
            // them before the factory is resolved.
            _configureContainer(container, syncSettings.Product);

            return container.Resolve<IRemoteConnectionFactory>();
        }

        private string CheckProjectUrl(string value)
        {
            if (!Regex.IsMatch(value, @"^https?:\/\/[^\s:\/?]+(\:\d+)?(\/[^?\/]+){1,3}\/?$"))
                return "Invalid project URL. Please specify the project URL that you use to access the project in your browser. See more information about project URL at https://links.example/specsync-projurl.";

            return null;
        }

        private string CheckJiraServerUrl(string value)
        {
            if (!Regex.IsMatch(value, @"^https?:\/\/[^\s:\/?]+(\:\d+)?(\/[^?\/]+){0,2}\/?$"))
                return "Invalid server URL. Please specify the Jira server base URL that you use to access the Jira. E.g. https://yourcompany.atlassian.net/, http://myjiraserver:9090/";

            return null;
        }

        /// <summary>
        /// Accepts only word characters, so "PRJ01" passes while "PRJ-01" or an empty value fails.
        /// </summary>
        private string CheckJiraProjectKey(string value)
        {
            if (!Regex.IsMatch(value, @"^\w+$"))
                return "Invalid Jira project key. Please specify the Jira project key that you can see in the URL when you access the project, e.g. PRJ01";

            return null;
        }

        /// <summary>
        /// Turns the collected answers into a configuration writer without saving it. For Jira, the
        /// packed URL from ReadProjectUrl is split back into separate server and project entries.
        /// </summary>
        private SpecSyncConfigFileWriter GetConfigFileContent(ConfigInitSettings settings)
        {
            var configFileWriter = SpecSyncConfigFileWriter.Create(settings.ConfigFilePath, settings.Product);
            switch (settings.Product)
            {
                case SpecSyncProduct.ADO:
                    configFileWriter.SetConfigValue("remote/projectUrl", settings.ProjectUrl);
                    break;

                case SpecSyncProduct.Jira:
                    SharedSpecSyncServices.ParseTfsProjectUrl(settings.ProjectUrl, out var serverUrl, out var project);

                    configFileWriter.SetConfigValue("remote/serverUrl", serverUrl);
                    configFileWriter.SetConfigValue("remote/project", project);

                    configFileWriter.SetConfigValue("jira/tcmSolution", settings.JiraTcmSolution.ToString());
                    if (settings.JiraTcmSolution == JiraTcmSolution.JiraTcmCustomization)
                    {
                        configFileWriter.SetConfigValue("jira/testCaseIssueType/name", settings.JiraTestCaseIssueTypeName);
                        configFileWriter.SetConfigValue("jira/customStepsField/field/name", settings.JiraCustomStepsFieldName);
                    }
                    break;
            }

            if (settings.SaveUserName)
                configFileWriter.SetConfigValue("remote/user", settings.UserName);

            return configFileWriter;
        }

        /// <summary>
        /// Mutable state passed between the wizard steps for one run; only Product is fixed at
        /// construction.
        /// </summary>
        private class ConfigInitSettings
        {
            public ConfigInitSettings(SpecSyncProduct product)
            {
                Product = product;
            }

            public string ProjectUrl { get; set; }

            public string UserName { get; set; }

            public bool IsPat { get; set; }

            public bool SaveUserName => false;

            public string ConfigFilePath { get; set; }

            public bool CredentialsResolvedFromUserConfig { get; set; }

            public bool SaveCredentialsToUserConfig { get; set; }

            public SpecSyncProduct Product { get; }

            public JiraTcmSolution JiraTcmSolution { get; set; }

            public string JiraTestCaseIssueTypeName { get; set; }

            public string JiraCustomStepsFieldName { get; set; }
        }
    }
}
