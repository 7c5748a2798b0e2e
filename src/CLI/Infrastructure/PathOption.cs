/*
 * String option for file or folder paths. Values with characters that are illegal in a path are
 * rejected during parsing, before any command action runs.
 */
using System.CommandLine;
using SpecSync.IO;

namespace SpecSync.CLI.Infrastructure
{
    public class PathOption : ConsoleOption<string?>
    {
        public PathOption(string name, string description, string? helpName = null, string? alias = null, string? defaultValueDescriptor = null, string? seeAlsoLink = null, bool isHidden = false, string[]? deprecatedAliases = null)
            : base(name, description, helpName, alias, defaultValueDescriptor, seeAlsoLink, isHidden, deprecatedAliases)
        {
            this.AcceptLegalFilePathsOnly();
        }
    }
}
