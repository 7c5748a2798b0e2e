/*
 * Declares the info command, which has only the inherited options.
 */
namespace SpecSync.CLI.Commands;

#nullable enable

public class InfoCommand : SpecSyncCommand
{
    public InfoCommand() : base("info", "Display configuration and license information.")
    {
    }
}
