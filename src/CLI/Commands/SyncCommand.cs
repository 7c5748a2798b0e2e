using System.CommandLine;
using SpecSync.CLI.Infrastructure;
using SpecSync.IO;

namespace SpecSync.CLI.Commands;

/// <summary>
/// Represents a command that performs a sync.
/// </summary>
public abstract class SyncCommand : LocalTestCaseProcessingCommand
{
    /// <summary>
    /// If specified, only those changes will be performed that do not need any change in the local feature file.
    /// Linking new scenarios or pulling changes from Azure DevOps are skipped.
    /// </summary>
    public readonly FlagOption DisableLocalChanges = new(
        "--disableLocalChanges",
        "If specified, only those changes will be performed that do not need any change in the local feature file. Linking new scenarios or pulling changes from Azure DevOps are skipped.");

    /// <summary>
    /// If specified, test cases will be updated even if there is no local change
    /// and the test case was not modified remotely.
    /// </summary>
    public readonly FlagOption Force = new(
        "--force",
        "If specified, SpecSync update test cases even if there is no local change and the test case was not modified remotely.");

    /// <summary>
    /// Initializes a new instance of the <see cref="SyncCommand"/> class.
    /// </summary>
    /// <param name="name">The command's name.</param>
    /// <param name="description">The description.</param>
    protected SyncCommand(string name, string description) : base(name, description)
    {
    }

    /// <inheritdoc />
    public override void AddCommandOptions(IFileSystem fileSystem)
    {
        // Sync flags are added before the inherited options, keeping them first in help for every
        // sync command.
        Add(DisableLocalChanges);
        // Force is a flag; its getter returns null when omitted, so callers can tell "not
        // specified" apart from false and fall back to configuration.
        Add(Force);
        // The base call registers the shared local-processing and configuration options; skipping
        // it would leave those options out of every sync command.
        base.AddCommandOptions(fileSystem);
    }

    /// <summary>
    /// Gets a flag indicating whether changes to the local feature files should be skipped.
    /// </summary>
    /// <param name="context">The CLI context.</param>
    /// <returns>The disable local changes flag.</returns>
    public bool? GetDisableLocalChanges(CliContext context) =>
        DisableLocalChanges.GetValueOrNull(context);

    /// <summary>
    /// Gets a flag indicating whether test cases should be updated even if there is no change.
    /// </summary>
    /// <param name="context">The CLI context.</param>
    /// <returns>The force flag.</returns>
    public bool? GetForce(CliContext context) => Force.GetValueOrNull(context);
}
