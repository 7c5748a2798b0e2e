/*
 * Base for every console command. It declares the general output and exit-code flags, registers
 * them, and exposes typed getters over a CliContext. Getters for optional flags return null when
 * the flag was not typed. A force-exit-code override can be set after construction; CliHandlerBase
 * sets it after a failed command so that build server control does not turn the failure into exit
 * code 0. CheckOptions appends warnings for deprecated aliases to a list the caller supplies.
 */
using System.Collections.Generic;
using System.CommandLine;
using SpecSync.CLI.Infrastructure;
using SpecSync.Configuration;
using SpecSync.IO;

namespace SpecSync.CLI.Commands;

#nullable enable

public abstract class ConsoleCommand : Command
{
    public FlagOption Verbose = new("--verbose", "If specified, diagnostic information will be added to the output.", "-v");
    public FlagOption ZeroExitCodeForWarnings = new("--zeroExitCodeForWarnings", "If specified, the command line tool will terminate with 0 exit code even in case of warnings.");
    public FlagOption ForceExitCode = new("--forceExitCode", "If specified, the command line tool will terminate with non zero exit code for errors and warnings when executed on Azure DevOps pipeline.");
    public FlagOption TreatWarningsAsErrors = new("--treatWarningsAsErrors", "If specified, the warnings will be treated as errors.");
    public DelimitedOption DiagCategories = new("--diag", ',', "Enable special diagnostic categories to be logged.", "DIAG_CATEGORY", defaultValueDescriptor: "no category", isHidden: true, deprecatedAliases: ["--diagCategories"]);
    public FlagOption LaunchDebugger = new("--debug", "If specified, the command line tool will start with the debugger attached.", isHidden: true);

    /// <summary>
    /// Null until SetGlobalForceExitCode is called. Once set, it takes precedence over whatever
    /// --forceExitCode was given.
    /// </summary>
    private bool? _globalForceExitCode = null;

    protected ConsoleCommand(string name, string description) : base(name, description)
    {
    }

    public virtual void AddCommandOptions(IFileSystem fileSystem)
    {
        Add(Verbose);
        Add(ZeroExitCodeForWarnings);
        Add(ForceExitCode);
        Add(TreatWarningsAsErrors);
        Add(DiagCategories);
        Add(LaunchDebugger);
    }

    public bool GetVerbose(CliContext context)
    {
        return Verbose.GetValue(context);
    }

    public bool? GetForceExitCode(CliContext context)
    {
        return _globalForceExitCode ?? ForceExitCode.GetValueOrNull(context);
    }

    public bool? GetZeroExitCodeForWarnings(CliContext context)
    {
        return ZeroExitCodeForWarnings.GetValueOrNull(context);
    }

    public bool? GetTreatWarningsAsErrors(CliContext context)
    {
        return TreatWarningsAsErrors.GetValueOrNull(context);
    }

    /// <summary>
    /// Values arrive already split on ',' with blank entries removed by DelimitedOption. Null when
    /// neither --diag nor its old alias was given.
    /// </summary>
    public List<string>? GetDiagCategories(CliContext context)
    {
        return DiagCategories.GetValueOrDefaultList(context);
    }

    public void SetGlobalForceExitCode(bool value)
    {
        _globalForceExitCode = value;
    }

    public virtual void CheckOptions(List<ConfigurationWarning> warnings, CliContext context)
    {
        // Fires only when the old spelling was typed; --diag itself produces no warning.
        if (DiagCategories.IsDeprecatedAliasSpecified(context, out var deprecatedAlias))
        {
            warnings.Add(new(ConfigurationWarningCode.DeprecatedDiagCategoriesOption, $"The '{deprecatedAlias}' setting has been deprecated and will be removed in v6. Please use '--diag' instead."));
        }
    }
}
