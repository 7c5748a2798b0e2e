/*
 * Options for the re-link verb: an optional clone operation ID and an optional CSV file of extra
 * work item clones. Placeholder defaults become null in the getters; the ID is parsed to an int
 * and the file path is made absolute.
 */
using System.Linq;
using System.IO;

using CommandLine;
using CommandLine.Text;

using ConsoleUtils;
using SpecSync.AzureDevOps.Configuration;

namespace SpecSync.AzureDevOps.CLI.Options
{
    [Verb("re-link", HelpText = "Re-link scenarios (local test cases) to cloned Test Cases in Azure DevOps.")]
    public class ReLinkOptions : ConnectOptions
    {
        public const string DETECT_FROM_TEST_CASES = "[detect from Test Cases]";
        public const string NO_ADDITIONAL_CLONES = "[no additional Work Item clones provided]";

        [Option("cloneOpId", Required = false, Default = DETECT_FROM_TEST_CASES, HelpText = "The Id (e.g. '11') of the Clone Operation the scenarios should be re-linked for.")]
        public string CloneOpId { get; set; }

        [Option("workItemClonesFile", Required = false, Default = NO_ADDITIONAL_CLONES, HelpText = "A path of a CSV file that contains additional Work Item clones to be processed in link tags. The file must have a 'source' and a 'target' column.")]
        public string WorkItemClonesFile { get; set; }

        public int? GetCloneOpId()
        {
            // Blank input counts as omitted. '11' gives 11, while '11a' throws
            // SpecSyncConfigurationException instead of being ignored.
            if (CloneOpId == DETECT_FROM_TEST_CASES || string.IsNullOrWhiteSpace(CloneOpId))
                return null;

            if (!int.TryParse(CloneOpId, out int result))
                throw new SpecSyncConfigurationException($"Invalid Clone Operation Id '{CloneOpId}'. Clone Operation Id must be a number.");

            return result;
        }

        public string GetWorkItemClonesFile()
        {
            if (WorkItemClonesFile == NO_ADDITIONAL_CLONES)
                return null;
            // Resolved against the current directory; the file is not opened or checked for
            // existence here.
            return Path.GetFullPath(WorkItemClonesFile);
        }
    }
}
