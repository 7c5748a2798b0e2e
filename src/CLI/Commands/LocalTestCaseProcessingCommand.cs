/*
 * Adds local test case selection to connecting commands: a condition filter and a source file
 * pattern filter. Both are registered ahead of the connection and console options, and both
 * getters yield null when the option was omitted. The option checks extend the base ones, so a run
 * that uses both deprecated aliases gets a warning for --diagCategories and another for
 * --tagFilter.
 */
using System.Collections.Generic;
using SpecSync.Configuration;
using SpecSync.IO;

namespace SpecSync.CLI.Commands;

#nullable enable
using System.CommandLine;
using SpecSync.CLI.Infrastructure;

public abstract class LocalTestCaseProcessingCommand : ConnectCommand
{
    /// <summary>
    /// --tagFilter is still registered as an alias, so old command lines keep parsing; CheckOptions
    /// only warns about it.
    /// </summary>
    public ConsoleOption<string?> Filter = new("--filter", "A local test case condition of local test cases that should be included in the current operation (e.g. '@current_sprint and @done' or '$name = \"My scenario\"').",
        helpName: "CONDITION", alias: null, defaultValueDescriptor: "not filtered", seeAlsoLink: "https://docs.example/specsync-conditions", deprecatedAliases: ["--tagFilter"]);
    public ConsoleOption<string?> SourceFileFilter = new("--sourceFileFilter", "An expression of source file patterns that should be included in the current operation (e.g. 'Folder1/**/*.feature').",
        helpName: "CONDITION", alias: null, defaultValueDescriptor: "not filtered by source file", null);

    protected LocalTestCaseProcessingCommand(string name, string description) : base(name, description)
    {
    }

    public override void AddCommandOptions(IFileSystem fileSystem)
    {
        Add(Filter);
        Add(SourceFileFilter);
        base.AddCommandOptions(fileSystem);
    }

    public string? GetFilter(CliContext context)
    {
        return Filter.GetValueOrDefault(context);
    }

    public string? GetSourceFileFilter(CliContext context)
    {
        return SourceFileFilter.GetValueOrDefault(context);
    }

    public override void CheckOptions(List<ConfigurationWarning> warnings, CliContext context)
    {
        // Runs the base checks first, so their warnings come before this one in the list.
        base.CheckOptions(warnings, context);
        if (Filter.IsDeprecatedAliasSpecified(context, out var deprecatedAlias))
        {
            warnings.Add(new(ConfigurationWarningCode.DeprecatedTagFilterOption, $"The '{deprecatedAlias}' setting has been deprecated and will be removed in v6. Please use '--filter' instead."));
        }
    }
}
