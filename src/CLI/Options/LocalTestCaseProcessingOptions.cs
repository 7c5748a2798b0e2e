/*
 * Adds scenario selection options to connected commands: --filter, its older alias --tagFilter,
 * and a source file pattern filter. Each returns null from its getter when not given.
 */
namespace SpecSync.CLI.Options
{
    using SpecSync.Configuration;
    using CommandLine;
    using SpecSync;

    public abstract class LocalTestCaseProcessingOptions : ConnectOptions
    {
        const string NOT_FILTERED = "[not filtered]";
        const string NOT_FILTERED_BY_SOURCE_FILE = "[not filtered by source file]";

        [Option("filter", Required = false, Default = NOT_FILTERED, HelpText = "A local test case condition (https://links.example/conditions) of scenarios that should be included in the current operation (e.g. '@current_sprint and @done' or '$name = \"My scenario\"').")]
        public string Filter { get; set; } = null!;

        [Option("tagFilter", Required = false, Default = NOT_FILTERED, HelpText = "An alias for --filter for backwards compatibility.")]
        public string TagFilter { get; set; } = null!;

        [Option("sourceFileFilter", Required = false, Default = NOT_FILTERED_BY_SOURCE_FILE, HelpText = "An expression of source file patterns that should be included in the current operation (e.g. 'Folder1/**/*.feature').")]
        public string SourceFileFilter { get; set; } = null!;

        /// <summary>
        /// Throws if both --filter and --tagFilter were given; otherwise returns whichever was
        /// given, or null for neither. When thrown inside a command action, RunAction reports the
        /// exception as Error_Configuration.
        /// </summary>
        public string? GetFilter()
        {
            if (TagFilter != NOT_FILTERED && Filter != NOT_FILTERED)
            {
                throw new SpecSyncConfigurationException(ConfigErrorCode.OptionsConflict, $"The options --tagFilter and --filter cannot be used together. Please use only one of them.");
            }
            if (Filter != NOT_FILTERED)
            {
                return Filter;
            }
            return TagFilter == NOT_FILTERED ? null : TagFilter;
        }
        /// <summary>
        /// Null when --sourceFileFilter was omitted; otherwise the pattern expression is returned
        /// untouched.
        /// </summary>
        public string? GetSourceFileFilter() => SourceFileFilter == NOT_FILTERED_BY_SOURCE_FILE ? null : SourceFileFilter;
    }
}
