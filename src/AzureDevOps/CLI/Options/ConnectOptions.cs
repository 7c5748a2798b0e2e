/*
 * Command-line options shared by verbs that connect to Azure DevOps: credentials, a certificate
 * thumbprint and a dry-run flag. Each text option defaults to a bracketed placeholder that the
 * help screen shows, and its getter turns that placeholder back into null so callers can tell an
 * omitted option from a given one.
 */
using System;
using System.Linq;

using CommandLine;
using CommandLine.Text;

using ConsoleUtils;
using SpecSync.AzureDevOps.Configuration;

namespace SpecSync.AzureDevOps.CLI.Options
{
    public abstract class ConnectOptions : SpecSyncOptions
    {
        /// <summary>
        /// INTERACTIVE_PROMPT and TO_BE_ENTERED hold the same text, so GetUser's comparison against
        /// INTERACTIVE_PROMPT still matches the TO_BE_ENTERED default of --user.
        /// </summary>
        private const string INTERACTIVE_PROMPT = "[use from config file or interactive prompt]";
        private const string TO_BE_ENTERED = "[use from config file or interactive prompt]";
        private const string SSL_VERIFIED_BY_OS = "[SSL is verified by the OS]";

        [Option("user", Required = false, Default = TO_BE_ENTERED, HelpText = "The Azure DevOps user name.")]
        public string UserName { get; set; }

        [Option("password", Required = false, Default = TO_BE_ENTERED, HelpText = "The password for the Azure DevOps user.")]
        public string Password { get; set; }

        [Option("ignoreCertificateErrorsForThumbprint", Required = false, Hidden = false, Default = SSL_VERIFIED_BY_OS, HelpText = "The thumbprint of the server certificate that should be treated as trusted. It is recommended to install trusted certificates on the operating system instead of using this setting. See https://links.example/specsync-cert-error for details.")]
        public string IgnoreCertificateErrorsForThumbprint { get; set; }

        [Option("dryRun", Required = false, Default = false, HelpText = "If specified, the command will be performed, but no actual change is made either to Azure DevOps or to the local test files (feature files).")]
        public bool DryRun { get; set; }

        /// <summary>
        /// Returns null when --user was omitted, otherwise the value unchanged and not trimmed,
        /// unlike the thumbprint.
        /// </summary>
        public string GetUser()
        {
            if (UserName == INTERACTIVE_PROMPT)
                return null;
            return UserName;
        }

        public string GetPassword()
        {
            if (Password == TO_BE_ENTERED)
                return null;
            return Password;
        }

        public string GetIgnoreCertificateErrorsForThumbprint()
        {
            if (IgnoreCertificateErrorsForThumbprint == SSL_VERIFIED_BY_OS)
                return null;
            // A given thumbprint is trimmed, so ' AB12 ' reaches callers as 'AB12'.
            return IgnoreCertificateErrorsForThumbprint?.Trim();
        }
    }
}
