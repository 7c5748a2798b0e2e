using System.CommandLine;
using SpecSync.CLI.Infrastructure;
using SpecSync.IO;

namespace SpecSync.CLI.Commands;

/// <summary>
/// Represents the upgrade command.
/// </summary>
public class UpgradeCommand : ConsoleCommand
{
    /// <summary>
    /// The path of the configuration file.
    /// </summary>
    public readonly PathOption ConfigFilePath =
        new PathOption(
            "--config",
            "The full path or the folder of the configuration file to process.",
            "CONFIG_FILE",
            "-c",
            "'specsync.json' file in the current folder");

    /// <summary>
    /// Initializes a new instance of the <see cref="UpgradeCommand"/> class.
    /// </summary>
    public UpgradeCommand() : base("upgrade", "Upgrades SpecSync configuration")
    {
    }

    /// <inheritdoc />
    public override void AddCommandOptions(IFileSystem fileSystem)
    {
        // Here the config file is an option with the "-c" alias, unlike the positional argument on
        // SpecSyncCommand; when omitted, the help text names 'specsync.json' in the current folder
        // as the default.
        Add(ConfigFilePath);
        // The base call must still run so the common console options are registered as well.
        base.AddCommandOptions(fileSystem);
    }

    /// <summary>
    /// Gets the path of the configuration file.
    /// </summary>
    /// <param name="context">The CLI context.</param>
    /// <returns>The path of the configuration file to process.</returns>
    public string? GetConfigFilePath(CliContext context) => ConfigFilePath.GetValueOrDefault<string?>(context);
}
