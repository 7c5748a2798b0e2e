/*
 * Describes the init command, which takes a project URL, a target configuration file path and an
 * optional certificate thumbprint on top of the general console flags. It derives from
 * ConsoleCommand directly, so none of the credential or dry-run options of connecting commands are
 * available. For the same reason it declares its own thumbprint option. Getters return null when
 * an option was omitted.
 */
using System.Collections.Generic;
using SpecSync.IO;

namespace SpecSync.CLI.Commands;

#nullable enable
using System.CommandLine;
using SpecSync.CLI.Infrastructure;

public class InitCommand : ConsoleCommand
{
    public ConsoleOption<string?> ProjectUrl = new("--projectUrl", "The project URL of the Azure DevOps project.",
        helpName: "PROJECT_URL", alias: "-p", defaultValueDescriptor: "interactive prompt");
    /// <summary>
    /// PathOption rejects values with characters that are illegal in a file path while parsing.
    /// </summary>
    public PathOption ConfigFilePath = new("--config", "The full path or the folder of the configuration file being created.",
        helpName: "CONFIG_FILE", alias: "-c", defaultValueDescriptor: "'specsync.json' file in the current folder");
    public ConsoleOption<string?> IgnoreCertificateErrorsForThumbprint = new("--ignoreCertificateErrorsForThumbprint",
        "The thumbprint of the server certificate that should be treated as trusted. It is recommended to install trusted certificates on the operating system instead of using this setting.",
        helpName: "THUMBPRINT", defaultValueDescriptor: "SSL is verified by the OS", seeAlsoLink: "https://docs.example/specsync-cert-error");

    public InitCommand() : base("init", "Initializes SpecSync configuration")
    {
    }

    public override void AddCommandOptions(IFileSystem fileSystem)
    {
        Add(ProjectUrl);
        Add(ConfigFilePath);
        Add(IgnoreCertificateErrorsForThumbprint);
        base.AddCommandOptions(fileSystem);
    }

    public string? GetProjectUrl(CliContext context)
    {
        return ProjectUrl.GetValueOrDefault(context);
    }

    /// <summary>
    /// Returns the value as typed; it is not made absolute here.
    /// </summary>
    public string? GetConfigFilePath(CliContext context)
    {
        return ConfigFilePath.GetValueOrDefault(context);
    }

    public string? GetIgnoreCertificateErrorsForThumbprint(CliContext context)
    {
        return IgnoreCertificateErrorsForThumbprint.GetValueOrDefault(context);
    }
}
