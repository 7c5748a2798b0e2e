/*
 * Defines the credential, certificate and dry-run options shared by commands that connect to the
 * server. Each string option defaults to a sentinel text that its Get method turns into null,
 * meaning no value was given on the command line.
 */
namespace SpecSync.CLI.Options
{
    using CommandLine;

    public abstract class ConnectOptions : SpecSyncOptions
    {
        const string INTERACTIVE_PROMPT = "[use from config file or interactive prompt]";
        const string TO_BE_ENTERED = "[use from config file or interactive prompt]";
        const string SSL_VERIFIED_BY_OS = "[SSL is verified by the OS]";

        [Option("user", Required = false, Default = INTERACTIVE_PROMPT, HelpText = "The Azure DevOps user name or '?' to force interactive prompt.")]
        public string UserName { get; set; } = null!;

        [Option("password", Required = false, Default = INTERACTIVE_PROMPT, HelpText = "The password for the Azure DevOps user.")]
        public string Password { get; set; } = null!;

        [Option("ignoreCertificateErrorsForThumbprint", Required = false, Hidden = false, Default = SSL_VERIFIED_BY_OS, HelpText = "The thumbprint of the server certificate that should be treated as trusted. It is recommended to install trusted certificates on the operating system instead of using this setting. See https://links.example/cert-error for details.")]
        public string? IgnoreCertificateErrorsForThumbprint { get; set; } = null!;

        [Option("dryRun", Required = false, Default = false, HelpText = "If specified, the command will be performed, but no actual change is made either to Azure DevOps or to the local test files (feature files).")]
        public bool DryRun { get; set; }

        /// <summary>
        /// A user name of "?" is not the sentinel, so it is returned as is for callers to act on.
        /// </summary>
        public string? GetUser() => UserName == INTERACTIVE_PROMPT ? null : UserName;
        public string? GetPassword() => Password == INTERACTIVE_PROMPT ? null : Password;
        /// <summary>
        /// Returns null when the option was omitted, and otherwise the thumbprint with surrounding
        /// whitespace trimmed.
        /// </summary>
        public string? GetIgnoreCertificateErrorsForThumbprint() => IgnoreCertificateErrorsForThumbprint == SSL_VERIFIED_BY_OS ? null : IgnoreCertificateErrorsForThumbprint?.Trim();
    }
}
