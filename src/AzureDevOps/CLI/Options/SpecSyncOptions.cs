/*
 * Base options for the SpecSync verbs: a positional config file path, a license path, a base
 * folder, a statistics opt-out, a log file and configuration overrides. Text options default to
 * bracketed placeholders. Each getter returns null for a placeholder, and for a given value
 * returns an absolute path resolved against the current directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using CommandLine;
using CommandLine.Text;

using ConsoleUtils;

namespace SpecSync.AzureDevOps.CLI.Options
{
    public abstract class SpecSyncOptions : ConsoleUtils.ConsoleOptions
    {
        private const string FOLDER_OF_CONFIG_FILE = "[folder of the configuration file]";
        private const string DETECT_CURRENT_FOLDER = "[detect from current folder]";
        private const string SPECSYNC_LIC = "[use from config file or 'specsync.lic']";
        private const string NO_LOG_FILE = "[no log file written]";

        /// <summary>
        /// Positional argument 0, so the path can be given without an option name, e.g.
        /// 'specsync.json'.
        /// </summary>
        [Value(0, Required = false, MetaName = "config-file-path", Default = DETECT_CURRENT_FOLDER, HelpText = "The path of the SpecSync for Azure DevOps configuration file, absolute path or relative to the current folder, e.g. 'MyProject.Specs\\specsync4tfs.json'.")]
        public string ConfigFilePath { get; set; }

        [Option("license", Required = false, Default = SPECSYNC_LIC, HelpText = "The path to the license file, can be relative to the project folder.")]
        public string LicenseFilePath { get; set; }

        /// <summary>
        /// Hidden from help output, but still parsed when passed.
        /// </summary>
        [Option("baseFolder", Hidden = true, Required = false, Default = FOLDER_OF_CONFIG_FILE, HelpText = "The base folder where SpecSync searches for project, feature and license files by default.")]
        public string BaseFolder { get; set; }

        [Option("disableStats", Required = false, Default = false, HelpText = "If specified, SpecSync will not collect anonymous error diagnostics and statistics.")]
        public bool DisableStats { get; set; }

        [Option("log", Required = false, Default = NO_LOG_FILE, HelpText = "If specified, the output will also be saved to a log file.")]
        public string LogFile { get; set; }

        /// <summary>
        /// The parser splits a value at ';', so one occurrence can carry several overrides.
        /// </summary>
        [Option("configOverride", Separator = ';', HelpText = "Can be used to override configuration file settings. This option can be used multiple times. See https://links.example/specsync-configoverride for details.")]
        public IEnumerable<string> ConfigOverrides { get; set; }

        /// <summary>
        /// Relative paths such as 'MyProject.Specs\specsync.json' become absolute using the current
        /// directory at the time of the call, so calling this after the working directory changes
        /// gives a different result.
        /// </summary>
        public string GetConfigFilePath()
        {
            if(ConfigFilePath == DETECT_CURRENT_FOLDER)
                return null;
            return Path.GetFullPath(ConfigFilePath);
        }

        public string GetLicensePath()
        {
            if (LicenseFilePath == SPECSYNC_LIC)
                return null;
            return Path.GetFullPath(LicenseFilePath);
        }

        public string GetBaseFolder()
        {
            if (BaseFolder == FOLDER_OF_CONFIG_FILE)
                return null;
            // The obsolescence notice is printed on every call that finds a value, so reading this
            // more than once repeats it.
            Console.WriteLine("The --baseFolder setting is obsolete and going to be removed in a future version, please set the working directory before running SpecSync instead.");
            return Path.GetFullPath(BaseFolder);
        }

        public string GetLogFile()
        {
            if (LogFile == NO_LOG_FILE)
                return null;
            return Path.GetFullPath(LogFile);
        }
    }
}
