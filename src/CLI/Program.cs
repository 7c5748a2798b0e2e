using System.Threading.Tasks;
using BoDi;
using SpecSync.CLI;
using SpecSync.IO;

namespace SpecSync.CLI;

internal class Program
{
    /// <summary>
    /// Entry point that runs CliHandler on the real file system and returns its result as the exit
    /// code.
    /// </summary>
    private static async Task<int> Main(string[] args) => await new CliHandler(FileSystem.Instance).Run(args);
}
