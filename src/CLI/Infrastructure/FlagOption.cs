/*
 * Boolean switch built on ConsoleOption whose help text shows the default as 'not specified'.
 */
using System.CommandLine;
using SpecSync.IO;

namespace SpecSync.CLI.Infrastructure
{
    public class FlagOption : ConsoleOption<bool>
    {
        public FlagOption(string name, string description, string? alias = null, string? seeAlsoLink = null, bool isHidden = false,
	        string[]? deprecatedAliases = null) :
            base(name, description, alias: alias, defaultValueDescriptor: "not specified", seeAlsoLink: seeAlsoLink, isHidden: isHidden, deprecatedAliases: deprecatedAliases)
        {
            // Zero arity means the flag takes no argument, so its presence alone makes it true.
            Arity = ArgumentArity.Zero;
        }
    }
}
