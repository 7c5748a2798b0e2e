using SpecSync.Utils;

namespace SpecSync.Tracing;

#nullable enable

/// <summary>
/// The user's console for questions and answers (the init wizard, credential prompts).
/// </summary>
public interface IConsole
{
    bool UserInteractive { get; }
    bool IsInputRedirected { get; }
    void WriteLine(string text, TraceHighlight? highlight = null, int indent = 0);
    void WriteBulletPoint(string text, TraceHighlight? highlight = null, int indent = 0, bool emptyLineAfter = false);
    /// <summary>Reads a line; end of input throws <see cref="UserInputCancelledException"/>.</summary>
    string ReadLine();
    ConsoleKeyInfo ReadKey();
    string ReadValue(string label, string? defaultValue = null, Func<string, string?>? validator = null);
    bool YesNoQuestion(string question, bool defaultValue);
    T ChooseFromEnumQuestion<T>(string label, T defaultValue) where T : struct, Enum;
}

public class InteractiveConsole : IConsole
{
    public bool UserInteractive => Environment.UserInteractive;
    public bool IsInputRedirected => Console.IsInputRedirected;

    public void WriteLine(string text, TraceHighlight? highlight = null, int indent = 0)
    {
        // The using restores the color even when the write throws.
        using (new ConsoleColorizer(ConsoleColorizer.GetColor(highlight)))
            Console.WriteLine(new string(' ', indent * 2) + text);
    }

    public void WriteBulletPoint(string text, TraceHighlight? highlight = null, int indent = 0, bool emptyLineAfter = false)
    {
        WriteLine("* " + text, highlight, indent);
        if (emptyLineAfter)
            Console.WriteLine();
    }

    /// <summary>
    /// End of input throws, so the asking loops below cannot spin forever on null.
    /// </summary>
    public string ReadLine() => Console.ReadLine() ?? throw new UserInputCancelledException();

    /// <summary>
    /// true keeps the key from being echoed, which lets the password be masked.
    /// </summary>
    public ConsoleKeyInfo ReadKey() => Console.ReadKey(true);

    /// <summary>
    /// Asks until the answer passes the validator; an empty answer takes the default when there
    /// is one.
    /// </summary>
    public string ReadValue(string label, string? defaultValue = null, Func<string, string?>? validator = null)
    {
        while (true)
        {
            Console.Write(defaultValue == null ? $"{label}: " : $"{label} [{defaultValue}]: ");
            var value = ReadLine().Trim();
            if (value.Length == 0 && defaultValue != null)
                value = defaultValue;
            // An empty answer without a default asks again.
            if (value.Length == 0)
                continue;
            // The validator returns null for a valid value, or the message to show.
            var error = validator?.Invoke(value);
            if (error == null)
                return value;
            WriteLine(error, TraceHighlight.Failed, 1);
        }
    }

    public bool YesNoQuestion(string question, bool defaultValue)
    {
        while (true)
        {
            Console.Write($"{question}? ({(defaultValue ? "Y/n" : "y/N")}) ");
            var answer = ReadLine().Trim().ToLowerInvariant();
            if (answer.Length == 0)
                return defaultValue;
            if (answer is "y" or "yes")
                return true;
            if (answer is "n" or "no")
                return false;
        }
    }

    public T ChooseFromEnumQuestion<T>(string label, T defaultValue) where T : struct, Enum
    {
        var names = Enum.GetNames<T>();
        // Parsing ignores case, matching the validator's case-insensitive check.
        return Enum.Parse<T>(ReadValue($"{label} ({string.Join(", ", names)})", defaultValue.ToString(),
            value => names.Contains(value, StringComparer.OrdinalIgnoreCase) ? null : $"Choose one of: {string.Join(", ", names)}"), true);
    }
}
