/*
 * Extends the library option with deprecated aliases and with help text built from a description,
 * a default value descriptor and a see-also link. Deprecated aliases are registered as ordinary
 * aliases so they still parse. They are also kept in DeprecatedAliases, so alias checks can warn
 * when one is used.
 */
using System.CommandLine;
using SpecSync.IO;

namespace SpecSync.CLI.Infrastructure
{
    public class ConsoleOption<T> : Option<T>
    {
        public string[] DeprecatedAliases { get; }

        public ConsoleOption(string name, string description, string? helpName = null, string? alias = null, string? defaultValueDescriptor = null, string? seeAlsoLink = null, bool isHidden = false, string[]? deprecatedAliases = null)
            : base(name, GetAliases(alias, deprecatedAliases))
        {
            DeprecatedAliases = deprecatedAliases ?? [];
            Description = ConsoleCommandExtensions.GetDescription(description, defaultValueDescriptor, seeAlsoLink);
            if (helpName != null)
                HelpName = helpName;
            if (isHidden)
                Hidden = true;
        }

        /// <summary>
        /// The short alias, when given, comes first, followed by the deprecated ones; with neither,
        /// the option has only its name.
        /// </summary>
        private static string[] GetAliases(string? alias, string[]? deprecatedAliases)
        {
            if (alias != null)
                return [alias, .. deprecatedAliases ?? []];
            return deprecatedAliases ?? [];
        }
    }
}
