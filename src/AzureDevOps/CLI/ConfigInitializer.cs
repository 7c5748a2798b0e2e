/*
 * Runs an interactive console wizard that builds a configuration file for Azure DevOps or Jira and
 * can optionally store the login name in a per-user config file. Init calls InitInternal, which
 * fills one ConfigInitSettings object in a fixed order: config path, project URL, an optional
 * connection check that sets the credential flags, and for Jira the test case options.
 * GetConfigFileContent turns those settings into a writer that is shown to the user before
 * anything is saved. Credentials are added to the user config only after the main file has been
 * saved. Cancellation, a refused prompt or a failed save all end with the same "Cancelled."
 * message.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using SpecSync.AzureDevOps.CLI.Options;
using SpecSync.AzureDevOps.Configuration;
using SpecSync.AzureDevOps.Integration;
using SpecSync.AzureDevOps.Shared;
using SpecSync.AzureDevOps.Synchronization;
using SpecSync.AzureDevOps.Tasks;
using SpecSync.AzureDevOps.Tracing;
using SpecSync.AzureDevOps.Utils;
using SpecSync.AzureDevOps.TfsIntegration.Diff;
using BoDi;

namespace SpecSync.AzureDevOps.CLI
{
    public class ConfigInitializer
    {
        private readonly IPasswordHelper _passwordHelper;

        /// <summary>
        /// The same console instance is handed to the password helper in the constructor, so every
        /// prompt and message in the wizard goes through it.
        /// </summary>
        private readonly IConsole _console = new InteractiveConsole(null, null);

        public ConfigInitializer()
        {
            _passwordHelper = new ConsolePasswordHelper(_console);
        }

        /// <summary>
        /// Every way the wizard can stop early ends here: a false return from InitInternal, or one
        /// of the two user-input exceptions. All of them print "Cancelled.", including a failed
        /// save that has already printed its own error. Other exception types are not caught here.
        /// </summary>
        public void Init(InitOptions options)
        {
            bool unsuccessful;
            try
            {
                unsuccessful = !InitInternal(options);
            }
            catch (UserInteractiveSessionRequiredException)
            {
                _console.WriteLine("The init command requires interactive client.");
                unsuccessful = true;
            }
            catch (UserInputCancelledException)
            {
                unsuccessful = true;
            }

            if (unsuccessful)
            {
                _console.WriteLine("Cancelled.", TraceHighlight.Warning);
            }
        }

        /// <summary>
        /// Returns false as soon as the user declines a prompt, the connection check fails or the
        /// save fails, and true only after the project config file has been written. Later steps
        /// rely on values set earlier (UserName, IsPat and CredentialsResolvedFromUserConfig come
        /// from CheckConnect), so the order of steps matters.
        /// </summary>
        private bool InitInternal(InitOptions options)
        {
            var settings = new ConfigInitSettings();
            // With no path option, running from C:\work gives C:\work\specsync.json.
            settings.ConfigFilePath = options.GetConfigFilePath() ?? Path.Combine(Directory.GetCurrentDirectory(), "specsync.json");
            settings.ProjectUrl = options.GetProjectUrl();

            Welcome(settings);

            // The overwrite question defaults to "no", so accepting the default leaves an existing
            // file untouched.
            if (File.Exists(settings.ConfigFilePath))
            {
                _console.WriteLine("The configuration file already exists.", TraceHighlight.Warning);
                if (!_console.YesNoQuestion("Do you want to overwrite the file", false))
                {
                    return false;
                }
            }

            // A URL passed in the options is only the default value of the prompt, and the user
            // can still change it.
            settings.ProjectUrl = ReadProjectUrl(settings);

            // The default answer follows Environment.UserInteractive. When the check is skipped,
            // UserName and IsPat keep their defaults and the user config is never offered.
            if (_console.YesNoQuestion("Do you want to check connection", Environment.UserInteractive))
            {
                if (!CheckConnect(settings))
                {
                    return false;
                }

                _console.WriteLine("Connection was successful.", TraceHighlight.Success, 1);

                // Saving to the user config is offered only for credentials that were typed in,
                // not for ones already loaded from that file.
                if (!settings.CredentialsResolvedFromUserConfig)
                {
                    var credentialType = settings.IsPat ? "PAT" : "user name";
                    _console.WriteLine($"You can save the {credentialType} to a user-specific configuration file so that the credentials are not included to the project configuration. The user-config file is located at '{SpecSyncConfigurationLoader.UserConfigFilePath}'.");
                    settings.SaveCredentialsToUserConfig = _console.YesNoQuestion("Do you want to save the " + credentialType + " to the user-config file", false);
                }
            }

            if (settings.Product == SpecSyncProduct.Jira)
            {
                _console.WriteLine("");
                _console.WriteLine("SpecSync synchronizes the BDD scenarios to Test Cases. Test Cases and their steps can be represented in different ways, depending on how your Jira project is customized for Test Case Management (TCM). SpecSync supports different TCM customization styles that you need to choose from. If your TCM solution is not in the list, please contact us at support@vendor.example so that we can help.", TraceHighlight.Professional);
                _console.WriteLine("Available Test Case Management customization solutions:", TraceHighlight.Professional);
                _console.WriteBulletPoint("'JiraTcmCustomization' - This solution works with any Jira projects. You need to add a custom issue type to store the Test Cases (e.g. 'Test Case') and a custom field in the issue type to store the Test Case steps as formatted text (e.g. 'Test Case Steps'). Optionally you can also define a custom field for storing the scenario in Gherkin format as well.", TraceHighlight.Professional, 1);
                _console.WriteBulletPoint("'ZephyrScale' - Configure SpecSync to work with Jira projects using the Zephyr Scale extension app (formerly Test Management for Jira, TM4J).", TraceHighlight.Professional, 1);
                _console.WriteBulletPoint("'Xray' - Coming soon. Configure SpecSync to work with Jira projects using the Xray extension app. Contact us at support@vendor.example for planned availability.", TraceHighlight.Professional, 1);
                _console.WriteBulletPoint("'ZephyrSquad' - Coming soon. Configure SpecSync to work with Jira projects using the Zephyr Squad extension app (formerly Zephyr for Jira). Contact us at support@vendor.example for planned availability.", TraceHighlight.Professional, 1);
                _console.WriteLine("For trying out SpecSync for Jira, you can choose 'JiraTcmCustomization' as TCM solution, 'Bug' (or any other existing issue type) as Test Case issue type and 'Description' as Steps field name. You can change these setting later in the configuration file.", TraceHighlight.Warning);
                // The issue type and steps field are asked only for the JiraTcmCustomization
                // choice. For the other choices they stay null and GetConfigFileContent does not
                // write them.
                settings.JiraTcmSolution = _console.ChooseFromEnumQuestion("TCM Solution", JiraTcmSolution.JiraTcmCustomization);
                if (settings.JiraTcmSolution == JiraTcmSolution.JiraTcmCustomization)
                {
                    settings.JiraTestCaseIssueTypeName = _console.ReadValue("Test Case issue type name", "Test Case");
                    settings.JiraCustomStepsFieldName = _console.ReadValue("Steps field name", "Test Case Steps");
                }
            }

            // The writer is only built in memory here. Its content is printed for review and
            // reaches disk only in SaveFile, after the user confirms.
            var configFileWriter = GetConfigFileContent(settings);
            _console.WriteLine("");
            _console.WriteLine("About to write to " + settings.ConfigFilePath + ":");
            _console.WriteLine("");
            _console.WriteLine(configFileWriter.FileContent, TraceHighlight.Professional);

            if (settings.SaveCredentialsToUserConfig)
            {
                _console.WriteLine("");
                _console.WriteLine("About to add credentials to " + SpecSyncConfigurationLoader.UserConfigFilePath);
                _console.WriteLine("");
            }

            if (!_console.YesNoQuestion("Is this ok", true))
            {
                return false;
            }

            if (!SaveFile(configFileWriter))
            {
                return false;
            }

            // This runs only after the main file has been saved. A failure here is reported inside
            // AddCredentialsToUserConfig and does not change the true result.
            if (settings.SaveCredentialsToUserConfig)
            {
                AddCredentialsToUserConfig(settings);
            }

            _console.WriteLine("Config file saved.", TraceHighlight.Success);
            return true;
        }

        /// <summary>
        /// For Jira the result is one combined string (server URL + "/" + key), which
        /// GetConfigFileContent later splits again with ParseTfsProjectUrl.
        /// </summary>
        private string ReadProjectUrl(ConfigInitSettings settings)
        {
            switch (settings.Product)
            {
                case SpecSyncProduct.AzureDevOps:
                    return _console.ReadValue("Azure DevOps project URL", settings.ProjectUrl, CheckProjectUrl).TrimEnd('/');
                case SpecSyncProduct.Jira:
                    string serverUrl = null;
                    string project = null;
                    // An existing URL is split so that its server part and project key can be
                    // offered as prompt defaults.
                    if (settings.ProjectUrl != null)
                    {
                        SharedSpecSyncServices.ParseTfsProjectUrl(settings.ProjectUrl, out serverUrl, out project);
                    }

                    serverUrl = _console.ReadValue("Jira Server base URL (e.g. https://yourcompany.atlassian.net/, http://myjiraserver:9090/)", serverUrl, CheckJiraServerUrl);
                    project = _console.ReadValue("Jira project key", project, CheckJiraProjectKey);
                    return serverUrl.TrimEnd('/') + "/" + project;
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Any save error is shown as its message and turned into false, which makes InitInternal
        /// stop.
        /// </summary>
        private bool SaveFile(SpecSyncConfigFileWriter configFileWriter)
        {
            try
            {
                configFileWriter.Save();
                return true;
            }
            catch (Exception exception)
            {
                _console.WriteLine(exception.Message, TraceHighlight.Error, 1);
                return false;
            }
        }

        /// <summary>
        /// Only the project URL and the user name are written here, not the password. Errors are
        /// printed and then ignored.
        /// </summary>
        private void AddCredentialsToUserConfig(ConfigInitSettings settings)
        {
            try
            {
                var userConfigWriter = SpecSyncConfigFileWriter.LoadOrCreate(SpecSyncConfigurationLoader.UserConfigFilePath, settings.Product, null, true);
                // The "[]" path and the "[^1]" path are meant to touch the same knownRemotes
                // entry, so these two calls must stay in this order.
                userConfigWriter.SetConfigValue("knownRemotes[]/projectUrl", settings.ProjectUrl);
                userConfigWriter.SetConfigValue("knownRemotes[^1]/user", settings.UserName);
                userConfigWriter.Save();
            }
            catch (Exception exception)
            {
                _console.WriteLine("Unable to add credentials to user-config file: " + exception.Message, TraceHighlight.Error);
            }
        }

        private void Welcome(ConfigInitSettings settings)
        {
            _console.WriteLine("Welcome to the SpecSync configuration wizard!", TraceHighlight.Success);
            _console.WriteLine("");
            _console.WriteLine("The wizard will help to generate an initial version of the SpecSync configuration file with the most important settings. You can change or extend the settings by modifying the generated configuration file. You can review all configuration setting at https://links.example/specsync-config.");
            _console.WriteLine("");
            _console.WriteLine("The configuration will be saved to:");
            _console.WriteLine(settings.ConfigFilePath, TraceHighlight.Professional, 1);
            _console.WriteLine("");
            _console.WriteLine("Press ^C at any time to cancel.");
        }

        /// <summary>
        /// Builds a temporary configuration that is never saved, fills in credentials from the user
        /// config or from prompts, and tries to open a remote connection. A connection error is
        /// printed and returns false. As a side effect it sets UserName, IsPat and
        /// CredentialsResolvedFromUserConfig on the settings.
        /// </summary>
        private bool CheckConnect(ConfigInitSettings settings)
        {
            var config = new SpecSyncConfiguration();
            config.Product = Program.GetProduct();
            // A Jira section is created up front so that later steps have one to read, even for a
            // project that is not Jira.
            if (config.Jira == null)
            {
                config.Jira = new JiraConfiguration();
            }
            var syncSettings = new SyncSettings()
            {
                Product = config.Product,
                Configuration = config
            };
            var configurationTask = new CheckConfigurationTask(syncSettings, config, _passwordHelper);
            // When a user config exists, it is loaded first and then the URL typed in the wizard
            // overrides its project URL before the remote configuration is resolved. Without the
            // file, only the URL is set.
            if (File.Exists(SpecSyncConfigurationLoader.UserConfigFilePath))
            {
                new SpecSyncConfigurationLoader().LoadSingle(SpecSyncConfigurationLoader.UserConfigFilePath, config);
                config.Remote.ProjectUrl = settings.ProjectUrl;
                configurationTask.ResolveRemoteConfiguration(null);
            }
            else
            {
                config.Remote.ProjectUrl = settings.ProjectUrl;
            }

            // A non-null user at this point is taken to mean that the user config supplied
            // credentials for this project URL.
            settings.CredentialsResolvedFromUserConfig = config.Remote.User != null;
            if (settings.CredentialsResolvedFromUserConfig)
            {
                _console.WriteLine("Loading credentials from user-config...");
                settings.UserName = config.Remote.User;
            }
            else
            {
                string loginPromptNoun = "User name";
                switch (settings.Product)
                {
                    case SpecSyncProduct.AzureDevOps:
                        loginPromptNoun = "Azure DevOps personal access token (PAT) or user name";
                        break;
                    case SpecSyncProduct.Jira:
                        loginPromptNoun = "Jira user name or user email address";
                        break;
                }

                settings.UserName = _console.ReadValue(loginPromptNoun);
                config.Remote.User = settings.UserName;
            }

            // Whether the value is treated as a PAT is decided by the configuration task from the
            // user value set above, so it has to run after UserName is filled.
            settings.IsPat = configurationTask.GetIsPATAuthentication(config);

            // The password is asked only when none is set yet, the login is not a PAT and the
            // console is interactive. A non-interactive console goes on without a password.
            if (config.Remote.Password == null && !settings.IsPat && _console.UserInteractive)
            {
                string passwordPromptNoun = "Password";
                switch (settings.Product)
                {
                    case SpecSyncProduct.AzureDevOps:
                        break;
                    case SpecSyncProduct.Jira:
                        passwordPromptNoun = "API token or password";
                        break;
                }
                config.Remote.Password = _passwordHelper.ReadPassword(passwordPromptNoun + " for user '" + settings.UserName + "'");
            }

            // Remote settings are resolved only after the user, password and URL are all set, just
            // before the connection attempt.
            configurationTask.ResolveRemoteSettings(null);

            try
            {
                // Only SpecSyncException is turned into a false result; other exceptions propagate
                // to the caller.
                CreateConnector(syncSettings);
            }
            catch (SpecSyncException exception)
            {
                _console.WriteLine(exception.Message, TraceHighlight.Error, 1);
                return false;
            }

            return true;
        }

        private static void CreateConnector(SyncSettings syncSettings)
        {
            CreateConnectorFactory(syncSettings).OpenRemoteConnection();
        }

        /// <summary>
        /// Sets up a container of its own for this one check. The tracer and the sync settings are
        /// registered both as concrete types and as interfaces, so either type resolves to the same
        /// instance. Product-specific registrations are added before the factory is resolved.
        /// </summary>
        private static IRemoteConnectionFactory CreateConnectorFactory(SyncSettings syncSettings)
        {
            var specSyncTracer = new SpecSyncTracer(syncSettings, new TaskTimer(), new ConsoleTraceListener(null), null);
            var container = new ObjectContainer(null);
            container.RegisterInstanceAs(specSyncTracer);
            container.RegisterInstanceAs((ISpecSyncTracer)specSyncTracer);
            container.RegisterInstanceAs(syncSettings);
            container.RegisterInstanceAs((ISyncSettings)syncSettings);
            container.RegisterTypeAs<TestCaseSyncHashCalculator, ITestCaseSyncHashCalculator>();

            Program.ConfigureContainerForProduct(container, syncSettings.Product);

            return container.Resolve<IRemoteConnectionFactory>();
        }

        /// <summary>
        /// Holds the mutable wizard state that is shared between the steps of InitInternal and the
        /// helpers it calls.
        /// </summary>
        private class ConfigInitSettings
        {
            public string ProjectUrl { get; set; }

            public string UserName { get; set; }

            public bool IsPat { get; set; }

            public bool SaveUserName { get { return false; } }

            public string ConfigFilePath { get; set; }

            public bool CredentialsResolvedFromUserConfig { get; set; }

            public bool SaveCredentialsToUserConfig { get; set;}

            /// <summary>
            /// Fixed when the object is constructed, from Program.GetProduct, and decides which
            /// prompts and config keys are used.
            /// </summary>
            public SpecSyncProduct Product { get; }

            public JiraTcmSolution JiraTcmSolution { get; set; }

            public string JiraTestCaseIssueTypeName { get; set; }

            public string JiraCustomStepsFieldName { get; set; }

            public ConfigInitSettings()
            {
                Product = Program.GetProduct();
            }
        }

        private string CheckProjectUrl(string value)
        {
            return !Regex.IsMatch(value, @"^https?:\/\/[^\s:\/?]+(\:\d+)?(\/[^?\/]+){1,3}\/?$") 
                ? "Invalid project URL. Please specify the project URL that you use to access the project in your browser. See more information about project URL at https://links.example/specsync-projurl."
                : null;
        }


        private string CheckJiraServerUrl(string value)
        {
            return !Regex.IsMatch(value, @"^https?:\/\/[^\s:\/?]+(\:\d+)?(\/[^?\/]+){0,2}\/?$") 
                ? "Invalid server URL. Please specify the Jira server base URL that you use to access the Jira. E.g. https://yourcompany.atlassian.net/, http://myjiraserver:9090/"
                : null;
        }

        /// <summary>
        /// Word characters only: "PRJ01" passes, while "PRJ-1" and the empty string fail.
        /// </summary>
        private string CheckJiraProjectKey(string value)
        {
            return !Regex.IsMatch(value, @"^\w+$")
                ? "Invalid Jira project key. Please specify the Jira project key that you can see in the URL when you access the project, e.g. PRJ01"
                : null;
        }

        /// <summary>
        /// Creates the writer for the project config file and sets keys by product. A product other
        /// than Azure DevOps or Jira gets no remote keys.
        /// </summary>
        private SpecSyncConfigFileWriter GetConfigFileContent(ConfigInitSettings settings)
        {
            var configFileWriter = SpecSyncConfigFileWriter.Create(settings.ConfigFilePath, settings.Product, null, false);

            switch (settings.Product)
            {
                case SpecSyncProduct.AzureDevOps:
                    configFileWriter.SetConfigValue("remote/projectUrl", settings.ProjectUrl);
                    break;
                case SpecSyncProduct.Jira:
                    // Splits the combined URL from ReadProjectUrl back into the separate serverUrl
                    // and project keys that the Jira config expects.
                    SharedSpecSyncServices.ParseTfsProjectUrl(settings.ProjectUrl, out var serverUrl, out var project);
                    configFileWriter.SetConfigValue("remote/serverUrl", serverUrl);
                    configFileWriter.SetConfigValue("remote/project", project);
                    // The enum is stored by its name, for example "JiraTcmCustomization".
                    configFileWriter.SetConfigValue("jira/tcmSolution", settings.JiraTcmSolution.ToString());
                    if (settings.JiraTcmSolution == JiraTcmSolution.JiraTcmCustomization)
                    {
                        configFileWriter.SetConfigValue("jira/testCaseIssueType/name", settings.JiraTestCaseIssueTypeName);
                        configFileWriter.SetConfigValue("jira/customStepsField/field/name", settings.JiraCustomStepsFieldName);
                    }
                    break;
            }

            if (settings.SaveUserName)
            {
                configFileWriter.SetConfigValue("remote/user", settings.UserName);
            }

            return configFileWriter;
        }
    }
}
