/*
 * Options for the push verb: the inherited sync options plus a link-only flag, exposed unchanged
 * through GetLinkOnlyMode. The static Examples property supplies usage samples for the generated
 * help.
 */
using System.Collections.Generic;
using System.IO;

using CommandLine;
using CommandLine.Text;

using ConsoleUtils;

namespace SpecSync.AzureDevOps.CLI.Options
{
    [Verb("push", HelpText = "Push changes of the scenarios on the local repository to the Azure DevOps server. This by default includes linking of new scenarios to new test cases (link) and updating test cases of linked scenarios (update).")]
    public class PushOptions : SyncOptions
    {
        [Usage(ApplicationAlias = "> SpecSync4AzureDevOps")]
        public static IEnumerable<Example> Examples
        {
            get
            {
                // Three samples: the default config lookup, a config file path built with
                // Path.Combine so the separator matches the OS, and a build-server run with
                // DisableLocalChanges set.
                yield return new Example("Synchronize local changes to Azure DevOps ('specsync.json' config file is in the current folder)", new PushOptions());
                yield return new Example("Synchronize local changes to Azure DevOps with custom config file", new PushOptions() { ConfigFilePath = Path.Combine("MyProject.Specs", "specsync-group-a.json") });
                yield return new Example("Synchronize local changes to Azure DevOps on build server", new PushOptions() { ConfigFilePath = "specsync.json", DisableLocalChanges = true });
            }
        }

        [Option("linkOnly", Required = false, Default = false, HelpText = "If specified, the command will link new scenarios to new Test Cases only and the existing Test Cases will not be updated.")]
        public bool LinkOnlyMode { get; set; }

        /// <summary>
        /// False unless --linkOnly was passed, because the option's default is false.
        /// </summary>
        public bool GetLinkOnlyMode()
        {
            return LinkOnlyMode;
        }
    }
}
