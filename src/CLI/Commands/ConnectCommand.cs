/*
 * Defines the shared options for commands that talk to Azure DevOps: a user name, a password, a
 * trusted certificate thumbprint and a dry-run flag. Derived commands call AddCommandOptions to
 * register these ahead of the inherited console options. They read the values back through the
 * getters, each of which yields null when the option was not typed on the command line.
 */
using SpecSync.IO;

namespace SpecSync.CLI.Commands;

#nullable enable
using System.Collections.Generic;
using System.CommandLine;
using SpecSync.CLI.Infrastructure;

public abstract class ConnectCommand : SpecSyncCommand
{
    public ConsoleOption<string?> UserName = new("--user", "The Azure DevOps user name or '?' to force interactive prompt.",
        helpName: "USER_NAME", null, "use from config file or interactive prompt");
    public ConsoleOption<string?> Password = new("--password", "The password for the Azure DevOps user.",
        helpName: "PASSWORD", null, "use from config file or interactive prompt");
    public ConsoleOption<string?> IgnoreCertificateErrorsForThumbprint = new("--ignoreCertificateErrorsForThumbprint",
        "The thumbprint of the server certificate that should be treated as trusted. It is recommended to install trusted certificates on the operating system instead of using this setting.",
        helpName: "T", null, "SSL is verified by the OS", "https://docs.example/specsync-cert-error");

    public FlagOption DryRun = new("--dryRun", "If specified, the command will be performed, but no actual change is made either to Azure DevOps or to the local test files (feature files).");

    protected ConnectCommand(string name, string description)
        : base(name, ConsoleCommandExtensions.GetDescription(description))
    {
    }

    /// <summary>
    /// Registers this class's options first and the inherited ones after. A subclass that overrides
    /// this must still call base, or the console options are never added.
    /// </summary>
    public override void AddCommandOptions(IFileSystem fileSystem)
    {
        Add(UserName);
        Add(Password);
        Add(IgnoreCertificateErrorsForThumbprint);
        Add(DryRun);
        base.AddCommandOptions(fileSystem);
    }

    public string? GetUser(CliContext context)
    {
        return UserName.GetValueOrDefault(context);
    }

    public string? GetPassword(CliContext context)
    {
        return Password.GetValueOrDefault(context);
    }

    public string? GetIgnoreCertificateErrorsForThumbprint(CliContext context)
    {
        return IgnoreCertificateErrorsForThumbprint.GetValueOrDefault(context);
    }

    /// <summary>
    /// Returns null rather than false when the flag is absent, so callers can tell an omitted flag
    /// apart from one given explicitly.
    /// </summary>
    public bool? GetDryRun(CliContext context)
    {
        return DryRun.GetValueOrNull(context);
    }
}
