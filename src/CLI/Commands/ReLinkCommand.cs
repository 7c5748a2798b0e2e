/*
 * Defines the re-link command, adding a clone operation ID and a path to a clone-mapping CSV file
 * on top of the options of its base command. Both are registered before the base options and read
 * back by the getters.
 */
using SpecSync.CLI.Infrastructure;
using SpecSync.IO;

namespace SpecSync.CLI.Commands;

public class ReLinkCommand : ConnectCommand
{
	public ConsoleOption<int> CloneOpId = new(
		"--cloneOpId", "The Id (e.g. '11') of the Clone Operation the scenarios should be re-linked for.", "CLONE_OP_ID",
		defaultValueDescriptor: "detect from Test Cases");

	public PathOption WorkItemClonesFile = new(
		"--workItemClonesFile",
		"A path of a CSV file that contains additional Work Item clones to be processed in link tags. The file must have a 'source' and a 'target' column.", "CSV_FILE",
		defaultValueDescriptor: "no additional Work Item clones provided");

	public ReLinkCommand() : base("re-link", "Re-link scenarios (local test cases) to cloned Test Cases in Azure DevOps.")
	{
	}

	public override void AddCommandOptions(IFileSystem fileSystem)
	{
		Add(CloneOpId);
		Add(WorkItemClonesFile);

		base.AddCommandOptions(fileSystem);
	}

	/// <summary>
	/// The int is widened to int? so the null default stands apart from any real ID: '--cloneOpId
	/// 11' gives 11, and an omitted option gives null.
	/// </summary>
	public int? GetCloneOpId(CliContext context) => CloneOpId.GetValueOrDefault(context, null, i => (int?)i);

	/// <summary>
	/// Returns the given path in full-path form, or the default when the option is omitted.
	/// </summary>
	public string GetWorkItemClonesFile(CliContext context) =>
		WorkItemClonesFile.GetValueFullPathOrDefault(context);
}
