using System.CommandLine;
using System.CommandLine.Completions;
using SpecSync.CLI.Infrastructure;
using SpecSync.IO;
using SpecSync.Licensing;

namespace SpecSync.CLI.Commands;

/// <summary>
/// Represents a command with SpecSync configuration.
/// </summary>
public abstract class SpecSyncCommand : ConsoleCommand
{
    /// <summary>
    /// The path of the configuration file
    /// </summary>
    public readonly Argument<string> ConfigFilePath = new("CONFIG_FILE")
    {
        Description = "The path of the SpecSync for Azure DevOps configuration file, absolute path or relative to the current folder, e.g. 'MyProject.Specs\\specsync4tfs.json'."
            .GetDescription("specsync.json"),
        Arity = ArgumentArity.ZeroOrOne
    };

    /// <summary>
    /// The path of the license file
    /// </summary>
    public readonly PathOption LicenseFilePath = new(
        "--license",
        "The license key or the path to the license file (can be relative to the project folder).",
        "LICENSE_FILE",
        defaultValueDescriptor: "use from config file or 'specsync.lic'");

    /// <summary>
    /// The flag to disable statistics
    /// </summary>
    public readonly FlagOption DisableStats = new(
        "--disableStats",
        "If specified, SpecSync will not collect anonymous error diagnostics and statistics.");

    /// <summary>
    /// The path of the log file
    /// </summary>
    public readonly PathOption LogFile = new(
        "--log",
        "If specified, the output will also be saved to a log file.",
        "LOG_FILE",
        defaultValueDescriptor: "no log file written");

    /// <summary>
    /// Can be used to override configuration file settings.
    /// </summary>
    public readonly DelimitedOption ConfigOverrides = new(
        "--configOverride",
        ';',
        "Can be used to override configuration file settings.",
        "CONFIG_UPDATE",
        seeAlsoLink: "https://help.example/specsync-configoverride");

    /// <summary>
    /// Initializes a new instance of the <see cref="SpecSyncCommand"/> class.
    /// </summary>
    /// <param name="name">The command's name.</param>
    /// <param name="description">The description.</param>
    protected SpecSyncCommand(string name, string description) : base(name, description)
    {
    }

    /// <inheritdoc />
    public override void AddCommandOptions(IFileSystem fileSystem)
    {
        // Completions are computed lazily per request from the current directory, so the file
        // system is captured here rather than listing files once at startup.
        ConfigFilePath.CompletionSources.Add(context => GetConfigFileCompletions(context, fileSystem));
        ConfigFilePath.AcceptLegalFilePathsOnly();

        // made an argument optional so can be validated here
        ConfigFilePath.Validators.Add(result =>
        {
            // Because the argument is zero-or-one, an unknown option such as "--foo" can be bound
            // here as the config path instead of failing; this check rejects any value beginning
            // with a dash.
            var path = result.GetValueOrDefault<string>();
            if (path is not null && path.StartsWith("-"))
            {
                // The message matches a normal unknown-token error, so a mistyped option is
                // reported as unrecognized rather than as a missing file.
                result.AddError($"Unrecognized command or argument '{path}'.");
            }
        });

        // Options are registered before the base call, so these appear ahead of the inherited ones
        // in help output.
        Add(ConfigFilePath);
        Add(LicenseFilePath);
        Add(DisableStats);
        Add(LogFile);
        Add(ConfigOverrides);
        base.AddCommandOptions(fileSystem);
    }

    /// <summary>
    /// Gets the <c>.json</c> files in the current directory that match the input text.
    /// </summary>
    /// <param name="arg">The word and cursor position.</param>
    /// <param name="fileSystem">The file system</param>
    /// <returns>The matching files.</returns>
    private IEnumerable<string> GetConfigFileCompletions(
        CompletionContext arg,
        IFileSystem fileSystem)
    {
        // Only text completion requests get suggestions; other completion contexts yield an empty
        // list. Matching is case-insensitive on file name only, so "Spec" offers "specsync.json"
        // but never files in subfolders.
        return arg is not TextCompletionContext
            ? []
            : fileSystem.Directory.EnumerateFiles(
                    fileSystem.Directory.GetCurrentDirectory(),
                    "*.json",
                    SearchOption.TopDirectoryOnly)
                .Select(Path.GetFileName)
                .Where(f => f.StartsWith(arg.WordToComplete, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Gets the path of the configuration file.
    /// </summary>
    /// <param name="context">The CLI context.</param>
    /// <returns>The path of the configuration file.</returns>
    public string? GetConfigFilePath(CliContext context)
    {
        // A null value means no config argument was given and is passed on as null so the caller
        // can apply its default.
        var configFileArgument = ConfigFilePath.GetValue(context);

        // Relative paths are resolved against the current directory at call time, e.g.
        // "proj\specsync.json" becomes the absolute path under the working folder.
        return configFileArgument == null
            ? null
            : context.FileSystem.Path.GetFullPath(configFileArgument);
    }

    /// <summary>
    /// Gets the path of the license file.
    /// </summary>
    /// <param name="context">The CLI context.</param>
    /// <returns>The path of the license file.</returns>
    public string? GetLicensePath(CliContext context)
    {
        // The same option carries either a key or a path; this returns a value only when it is not
        // a key, so exactly one of this and GetLicenseKey is non-null when the option is given.
        var licenseFilePath = LicenseFilePath.GetValue(context);
        // The omission check comes first, so IsLicenseKey is not reached when the option is
        // absent; a path is resolved to full form only when it is not a key.
        return LicenseFilePath.IsOmitted(context) || LicenseReader.IsLicenseKey(licenseFilePath)
            ? null
            : context.FileSystem.Path.GetFullPath(licenseFilePath);
    }

    /// <summary>
    /// Gets the actual license key.
    /// </summary>
    /// <param name="context">The CLI context.</param>
    /// <returns>The actual license key.</returns>
    public string? GetLicenseKey(CliContext context)
    {
        // Mirror of GetLicensePath: the raw text is returned unchanged only when it is recognized
        // as a license key.
        var licenseFilePath = LicenseFilePath.GetValue(context);
        return LicenseFilePath.IsOmitted(context) || !LicenseReader.IsLicenseKey(licenseFilePath)
            ? null
            : licenseFilePath;
    }

    /// <summary>
    /// Gets a flag indicating whethers statistics should be disabled.
    /// </summary>
    /// <param name="context">The CLI context.</param>
    /// <returns>The disable stats flag.</returns>
    public bool? GetDisableStats(CliContext context) => DisableStats.GetValueOrNull(context);

    /// <summary>
    /// Gets the path of the optional log file.
    /// </summary>
    /// <param name="context">The CLI context.</param>
    /// <returns>The log file path.</returns>
    public string? GetLogFile(CliContext context) => LogFile.GetValueFullPathOrDefault(context);

    /// <summary>
    /// Gets the optional configuration updates.
    /// </summary>
    /// <param name="context">The CLI context.</param>
    /// <returns>The configuration updates.</returns>
    public string[]? GetConfigOverrides(CliContext context) => ConfigOverrides.GetValueOrDefault<string[]?>(context);
}
