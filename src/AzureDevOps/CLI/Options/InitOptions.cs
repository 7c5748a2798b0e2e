/*
 * Options for the init verb: an optional project URL and an optional path or folder for the
 * configuration file to create. Both default to bracketed placeholders describing the fallback,
 * and the getters map a placeholder to null.
 */
using CommandLine;
using CommandLine.Text;

using ConsoleUtils;

namespace SpecSync.AzureDevOps.CLI.Options
{
    [Verb("init", HelpText = "Initializes SpecSync configuration")]
    public class InitOptions : ConsoleUtils.ConsoleOptions
    {
        private const string INTERACTIVE_PROMPT = "[interactive prompt]";
        private const string SPECSYNC_JSON = "['specsync.json' file in the current folder]";

        [Option('p', "projectUrl", Required = false, Default = INTERACTIVE_PROMPT, HelpText = "The project URL of the Azure DevOps project.")]
        public string ProjectUrl { get; set; }

        [Option('c', "config", Required = false, Default = SPECSYNC_JSON, HelpText = "The full path or the folder of the configuration file being created.")]
        public string ConfigFilePath { get; set; }

        public string GetConfigFilePath()
        {
            if (ConfigFilePath == SPECSYNC_JSON)
                return null;
            // Unlike SpecSyncOptions.GetConfigFilePath, the value is returned as typed and is not
            // made absolute.
            return ConfigFilePath;
        }

        public string GetProjectUrl()
        {
            if (ProjectUrl == INTERACTIVE_PROMPT)
                return null;
            return ProjectUrl;
        }
    }
}
