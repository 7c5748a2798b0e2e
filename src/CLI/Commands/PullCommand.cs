/*
 * Adds a create-only flag to the pull command and registers it ahead of the options that the
 * shared sync command base adds.
 */
using SpecSync.CLI.Infrastructure;
using SpecSync.IO;

namespace SpecSync.CLI.Commands;

public class PullCommand : SyncCommand
{
	public FlagOption CreateOnlyMode = new(
		"--createOnly",
		"If specified, the command will create new scenarios for the unlinked Test Cases only and the existing scenarios will not be modified. This setting automatically enables the 'enableCreatingNewLocalTestCases' pull setting.");

	public PullCommand() : base("pull", "Pull changes from Azure DevOps server to the local repository. This by default includes creation of new scenarios from unlinked test cases (create) and changing scenarios of linked test cases (change).")
	{
	}

	public override void AddCommandOptions(IFileSystem fileSystem)
	{
		Add(CreateOnlyMode);

		base.AddCommandOptions(fileSystem);
	}

	/// <summary>
	/// The value is read from the parsed context on each call rather than being stored on the
	/// command, and is returned as a nullable bool.
	/// </summary>
	public bool? GetCreateOnlyMode(CliContext context) => CreateOnlyMode.GetValueOrNull(context);
}
