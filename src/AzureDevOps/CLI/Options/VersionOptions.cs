/*
 * Options for the version verb, adding to the base options a --bare flag that asks for the version
 * number only, with no configuration or license check.
 */
using CommandLine;
using CommandLine.Text;

using ConsoleUtils;

namespace SpecSync.AzureDevOps.CLI.Options
{
    [Verb("version", HelpText = "Display version and license information.")]
    public class VersionOptions : SpecSyncOptions, IVersionOptions
    {
        [Option('b', "bare", Required = false, Default = false, HelpText = "If specified, only the bare version number is displayed and no configuration and license check is performed.")]
        public bool BareOutput { get; set; }
    }
}
