/*
 * Option that accepts several string values, either by repeating the option or by joining values
 * with a delimiter in one token; its help text is extended to say so.
 */
using System.CommandLine;
using System.CommandLine.Parsing;
using SpecSync.Utils;
using System.Linq;
using SpecSync.IO;

namespace SpecSync.CLI.Infrastructure
{
    public class DelimitedOption : ConsoleOption<string[]>
    {
        public DelimitedOption(string name, char delimiter, string description, string? helpName = null, string? alias = null,
            string? defaultValueDescriptor = null, string? seeAlsoLink = null, bool isHidden = false, string[]? deprecatedAliases = null)
            : base(name, GetDescription(description, delimiter), helpName, alias, defaultValueDescriptor, seeAlsoLink, isHidden, deprecatedAliases)
        {
            // Any number of values is allowed, but each occurrence takes one token, so in '--diag
            // a b' the b is not collected by this option.
            Arity = ArgumentArity.ZeroOrMore;
            AllowMultipleArgumentsPerToken = false;
            this.CustomParser = result => ParseArguments(result, delimiter);
        }

        private static string GetDescription(string description, char delimiter)
        {
            return $"{description} This option can be used multiple times or as one option separated by '{delimiter}'.";
        }

        private static string[] ParseArguments(ArgumentResult result, char delimiter)
        {
           // Each token is split on the delimiter, and pieces that are null, empty or whitespace
           // are dropped. Repeated and joined forms therefore yield one flat array.
           return result.Tokens.SelectMany(t => Splitter.Split(t.Value, delimiter)).Where(v => !string.IsNullOrWhiteSpace(v)).ToArray();
        }
    }
}
