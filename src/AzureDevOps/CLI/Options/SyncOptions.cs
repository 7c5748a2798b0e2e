/*
 * Options for the sync verbs; push and pull derive from this class. It adds flags for suppressing
 * local changes and forcing updates, plus tag and source-file filters. The filter getters return
 * null for their placeholder defaults and otherwise pass the expression through unparsed. The
 * obsolete --buildServerMode flag is folded into GetDisableLocalChanges.
 */
using System;
using System.Linq;

using CommandLine;
using CommandLine.Text;

namespace SpecSync.AzureDevOps.CLI.Options
{
    public abstract class SyncOptions : ConnectOptions
    {
        private const string ALL_SCENARIOS = "[not filtered by tags]";
        private const string NOT_FILTERED_BY_SOURCE_FILE = "[not filtered by source file]";

        /// <summary>
        /// Hidden from help, but still accepted and treated as --disableLocalChanges.
        /// </summary>
        [Option("buildServerMode", Required = false, Default = false, HelpText = "Obsolete, please use --disableLocalChanges instead", Hidden = true)]
        public bool BuildServerMode { get; set; }

        [Option("disableLocalChanges", Required = false, Default = false, HelpText = "If specified, only those changes will be performed that do not need any change in the local feature file. Linking new scenarios or pulling changes from Azure DevOps are skipped.")]
        public bool DisableLocalChanges { get; set; }

        [Option("tagFilter", Required = false, Default = ALL_SCENARIOS, HelpText = "A tag expression (https://links.example/tagexpressions) of scenarios that should be included in the current synchronization (e.g. '@current_sprint and @done').")]
        public string TagFilter { get; set; }

        [Option("sourceFileFilter", Required = false, Default = NOT_FILTERED_BY_SOURCE_FILE, HelpText = "An expression of source file patterns that should be included in the current synchronization (e.g. 'Folder1/**/*.feature').")]
        public string SourceFileFilter { get; set; }

        [Option("force", Required = false, Default = false, HelpText = "If specified, SpecSync update test cases even if there is no local change and the test case was not modified remotely.")]
        public bool Force { get; set; }

        public bool GetDisableLocalChanges()
        {
            // The notice prints on every call while the old flag is set.
            if (BuildServerMode)
            {
                Console.WriteLine("The --buildServerMode setting is obsolete and going to be removed in a future version, please use --disableLocalChanges instead.");
            }
            // Either flag enables the mode: the result is true if --buildServerMode or
            // --disableLocalChanges was passed, and false only when both are absent.
            return BuildServerMode || DisableLocalChanges;
        }

        public string GetTagFilter()
        {
            // Null means no tag filtering. The expression, e.g. '@current_sprint and @done', is
            // not validated here.
            if (TagFilter == ALL_SCENARIOS)
                return null; 
            return TagFilter;
        }

        public string GetSourceFileFilter()
        {
            // Same rule for source file patterns.
            if (SourceFileFilter == NOT_FILTERED_BY_SOURCE_FILE)
                return null; 
            return SourceFileFilter;
        }
    }
}
