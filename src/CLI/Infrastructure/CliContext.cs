/*
 * Bundles the parse result of one invocation with the file system abstraction, so option getters
 * and path resolution share both.
 */
using System.CommandLine;
using SpecSync.IO;
using SpecSync.Utils;

namespace SpecSync.CLI.Infrastructure
{
    public class CliContext
    {
        public CliContext(ParseResult parseResult, IFileSystem fileSystem)
        {
            ParseResult = parseResult;
            FileSystem = fileSystem;
        }

        public ParseResult ParseResult { get; }
        public IFileSystem FileSystem { get; }
    }
}
