/*
 * Options of the init verb: project URL, configuration file location and certificate thumbprint.
 * Each defaults to a sentinel text that the matching Get method maps to null, so callers can tell
 * an omitted option from a given one.
 */
namespace SpecSync.CLI.Options
{
    using CommandLine;

    [Verb("init", HelpText = "Initializes SpecSync configuration")]
    public class InitOptions : ConsoleUtils.ConsoleOptions
    {
        const string INTERACTIVE_PROMPT = "[interactive prompt]";
        const string SPECSYNC_JSON = "['specsync.json' file in the current folder]";
        const string SSL_VERIFIED_BY_OS = "[SSL is verified by the OS]";

        [Option('p', "projectUrl", Required = false, Default = INTERACTIVE_PROMPT, HelpText = "The project URL of the Azure DevOps project.")]
        public string ProjectUrl { get; set; } = null!;

        [Option('c', "config", Required = false, Default = SPECSYNC_JSON, HelpText = "The full path or the folder of the configuration file being created.")]
        public string ConfigFilePath { get; set; } = null!;

        [Option("ignoreCertificateErrorsForThumbprint", Required = false, Hidden = false, Default = SSL_VERIFIED_BY_OS, HelpText = "The thumbprint of the server certificate that should be treated as trusted. It is recommended to install trusted certificates on the operating system instead of using this setting. See https://links.example/cert-error for details.")]
        public string IgnoreCertificateErrorsForThumbprint { get; set; } = null!;

        /// <summary>
        /// Null when --config was omitted; a given value may be either a full file path or a
        /// folder.
        /// </summary>
        public string? GetConfigFilePath() => ConfigFilePath == SPECSYNC_JSON ? null : ConfigFilePath;
        public string? GetProjectUrl() => ProjectUrl == INTERACTIVE_PROMPT ? null : ProjectUrl;
        /// <summary>
        /// Null when the option was omitted; otherwise the thumbprint is trimmed of surrounding
        /// whitespace.
        /// </summary>
        public string? GetIgnoreCertificateErrorsForThumbprint() => IgnoreCertificateErrorsForThumbprint == SSL_VERIFIED_BY_OS ? null : IgnoreCertificateErrorsForThumbprint?.Trim();
    }
}
