using System.Text;
using SpecSync.Tracing;

namespace SpecSync.Utils;

#nullable enable

public interface IPasswordHelper
{
    string ReadPassword(string label);
}

/// <summary>
/// Reads a password masked on a terminal, or as a plain line when the input is redirected.
/// </summary>
public class ConsolePasswordHelper : IPasswordHelper
{
    private readonly IConsole _console;

    public ConsolePasswordHelper(IConsole console)
    {
        _console = console;
    }

    public string ReadPassword(string label)
    {
        Console.Write($"{label}: ");
        // Redirected input has no keys to read, so a plain line is read, unmasked.
        if (_console.IsInputRedirected)
            return _console.ReadLine();

        var password = new StringBuilder();
        while (true)
        {
            var key = _console.ReadKey();
            if (key.Key == ConsoleKey.Enter)
                break;
            // Backspace on an empty password does nothing; "\b \b" erases the last asterisk.
            if (key.Key == ConsoleKey.Backspace)
            {
                if (password.Length > 0)
                {
                    password.Length--;
                    Console.Write("\b \b");
                }
            }
            else if (!char.IsControl(key.KeyChar))
            {
                password.Append(key.KeyChar);
                Console.Write('*');
            }
        }
        Console.WriteLine();
        return password.ToString();
    }
}
