using System.Collections.ObjectModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using CommandLine;
using SpecSync.AzureDevOps.Configuration;
using SpecSync.AzureDevOps.Tracing;
using SpecSync.AzureDevOps.Utils;

namespace SpecSync.AzureDevOps.CLI;

public static class ConsoleUtils
{
    public static void PrintToolHeader(ConsoleOptions? consoleOptions, bool bare)
    {
        // Uses the entry assembly so the header describes the running tool; falls back to this
        // assembly when there is no entry assembly.
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        string? product = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
        string? version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";
        var releaseDate = GetReleaseDate(ref copyright);
        string? releaseDateStr = releaseDate == null ? "" : $" ({releaseDate:d})";

        if (consoleOptions != null)
            consoleOptions.ReleaseDate = releaseDate;

        // Bare mode writes only the informational version, with no product name, date or
        // colouring.
        if (bare)
        {
            Console.WriteLine(version);
            return;
        }

        using (new ConsoleColorizer(ConsoleColor.White))
        {
            Console.WriteLine(product + " v" + version + releaseDateStr);
            Console.WriteLine(copyright);
            Console.WriteLine();
        }
    }

    private static DateTime? GetReleaseDate(ref string copyright)
    {
        var dateMatch = Regex.Match(copyright, @"\((?<date>\d{4}\-\d{2}\-\d{2})\)");
        if (!dateMatch.Success)
            return null;

        if (!DateTime.TryParseExact(dateMatch.Groups["date"].Value, "yyyy-MM-dd",
            null, DateTimeStyles.None, out var releaseDate))
            return null;
            
        copyright = copyright.Replace(dateMatch.Value, "").Trim();
        return releaseDate;
    }


    /// <summary>
    /// Walks the InnerException chain and writes each message on its own line, indented by four
    /// spaces. A null argument gives an empty string.
    /// </summary>
    public static string GetErrorMessageChain(Exception? ex)
    {
        var sb = new StringBuilder();
        while (ex != null)
        {
            sb.Append("    ");
            sb.AppendLine(ex.Message);
            ex = ex.InnerException;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Lets commands with different option types sit in one array: ConsoleMain matches OptionsType
    /// against the parsed object's type and then calls Action.
    /// </summary>
    public interface IConsoleCommand
    {
        Type OptionsType { get; }
        Func<ConsoleOptions, CommandResult> Action { get; }
    }

    public class ConsoleCommand<TOptions> : IConsoleCommand where TOptions : ConsoleOptions
    {
        private readonly Func<TOptions, CommandResult> _action;
        public Type OptionsType => typeof(TOptions);

        /// <summary>
        /// The cast cannot fail when called from ConsoleMain, because the command is chosen by
        /// comparing OptionsType with the exact runtime type of the parsed options.
        /// </summary>
        public Func<ConsoleOptions, CommandResult> Action =>
            options => _action((TOptions) options);

        public ConsoleCommand(Func<TOptions, CommandResult> action)
        {
            _action = action;
        }
    }

    public abstract class ConsoleOptions
    {
        /// <summary>
        /// Sentinel default, so an omitted --diagCategories can be told apart from any value the
        /// user gives.
        /// </summary>
        private const string DEFAULT_DIAG_CATEGORIES = "[default diag categories]";

        [Option('v', "verbose", Required = false, Default = false, HelpText =
            "If specified, diagnostic information will be added to the output.")]
        public bool Verbose { get; set; }

        [Option("diag", Hidden = true, Required = false, Default = false, HelpText =
            "If specified, diagnostic information will be added to the output.")]
        public bool ObsoleteDiagOutput { get; set; }

        [Option("diagCategories", Hidden = true, Required = false, Default = DEFAULT_DIAG_CATEGORIES,
            HelpText = "Enable special diagnostic categories to be logged.")]
        public string DiagCategories { get; set; } = null!;

        [Option("debug", Hidden = true, Required = false, Default = false, HelpText =
            "If specified, the command line tool will start with the debugger attached.")]
        public bool LaunchDebugger { get; set; }

        [Option("zeroExitCodeForWarnings", Required = false, Default = false, HelpText =
            "If specified, the command line tool will terminate with 0 exit code even in case of warnings.")]
        public bool ZeroExitCodeForWarnings { get; set; }

        /// <summary>
        /// Verbose output is on when either the current flag or the hidden older --diag flag is
        /// given.
        /// </summary>
        public bool GetVerbose()
        {
            return Verbose || ObsoleteDiagOutput;
        }

        /// <summary>
        /// Returns null when the option was not given, so callers keep their configured categories.
        /// Otherwise it splits on commas and trims spaces and quotes from each item. For example,
        /// "'a', b ,," gives ["a", "b"].
        /// </summary>
        public List<string>? GetDiagCategories()
        {
            if (DiagCategories == DEFAULT_DIAG_CATEGORIES)
                return null;
            return DiagCategories
                .Split(',')
                .Select(f => f.Trim(' ', '\'', '"'))
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .ToList();
        }

        /// <summary>
        /// Not a command-line option; PrintToolHeader fills it during RunAction.
        /// </summary>
        public DateTime? ReleaseDate { get; set; }
    }

    public interface IVersionOptions
    {
        bool BareOutput { get; }
    }

    [Verb("version", HelpText = "Display version information.")]
    public class VersionOptions : ConsoleOptions, IVersionOptions
    {
        [Option('b', "bare", Required = false, Default = false, HelpText =
            "If specified, only the bare version number is displayed.")]
        public bool BareOutput { get; set; }
    }

    /// <summary>
    /// Default action for the added version verb; it does nothing because RunAction has already
    /// printed the header.
    /// </summary>
    private static CommandResult VersionAction(VersionOptions options) => CommandResult.Success;

    public static int ConsoleMain(string[] consoleArgs, params IConsoleCommand[] commands) =>
        ConsoleMain(consoleArgs, Array.Empty<string>(), commands);

    /// <summary>
    /// Arguments named in multipleOptionNames may be repeated; their values are joined before
    /// parsing. The returned value is the process exit code.
    /// </summary>
    public static int ConsoleMain(string[] consoleArgs, string[] multipleOptionNames, params IConsoleCommand[] commands)
    {
        // Runs before parsing so that environment data is already set for any command.
        InitializeAppEnvironment();

        Console.OutputEncoding = Encoding.UTF8;

        // Adds the built-in version verb only when none of the given commands has an option type
        // that implements IVersionOptions.
        var commandsWithVersion = commands.Any(c => typeof(IVersionOptions).IsAssignableFrom(c.OptionsType))
            ? commands
            : commands.Concat(new IConsoleCommand[] {new ConsoleCommand<VersionOptions>(VersionAction)}).ToArray();

        var parser = new Parser(settings =>
        {
            // Turns off the parser's automatic --version handling, so version output comes only
            // from the version verb.
            settings.AutoVersion = false;
            settings.HelpWriter = new HelpTextWriter(Console.Error);
        });

        HandleMultipleOptions(ref consoleArgs, multipleOptionNames);
        var parserResult = parser.ParseArguments(consoleArgs, commandsWithVersion.Select(c => c.OptionsType).ToArray());

        CommandResult commandResult = CommandResult.Success;
        // Any parse error except a version request makes the result ConfigurationError; with no
        // parsed options, no action runs and that result becomes the exit code.
        parserResult.WithNotParsed(errors =>
        {
            if (errors.Any(e => e.Tag != ErrorType.VersionRequestedError))
                commandResult = CommandResult.ConfigurationError;
        });

        // When parsing fails, the result is not Parsed, so parsedOptions is null and every later
        // step that uses the options is skipped.
        var parsedOptions = (parserResult as Parsed<object>)?.Value as ConsoleOptions;
        // ReSharper disable once BuiltInTypeReferenceStyle
        if (parsedOptions?.LaunchDebugger ?? false)
            System.Diagnostics.Debugger.Launch();

        if (parsedOptions != null)
        {
            var command = commandsWithVersion.FirstOrDefault(c => c.OptionsType == parsedOptions.GetType());
            if (command != null)
                commandResult = RunAction(command.Action, parsedOptions);
        }

        // With no parsed options, the warnings flag counts as off.
        int exitCode = GetExitCode(commandResult, parsedOptions?.ZeroExitCodeForWarnings ?? false);

        if (parsedOptions?.GetVerbose() ?? false)
        {
            using (new ConsoleColorizer(ConsoleColor.DarkGray))
            {
                Console.WriteLine($"# Exit code: {exitCode} ({commandResult.ToString()})");
            }
        }

        return exitCode;
    }

    /// <summary>
    /// Wraps the error stream that the parser writes help text to, and filters each written string
    /// before passing it on.
    /// </summary>
    private class HelpTextWriter : TextWriter
    {
        private readonly TextWriter _baseWriter;

        public HelpTextWriter(TextWriter baseWriter)
        {
            _baseWriter = baseWriter;
        }

        public override Encoding Encoding => _baseWriter.Encoding;

        public override void Write(string? value)
        {
            // remove version verb (we use options alias instead)
            value = Regex.Replace(value!, @"\r?\n\s+version\s+Display version information\.", "");
            _baseWriter.Write(value);
        }
    }

    /// <summary>
    /// Collects reported environment data.
    /// </summary>
    public static void InitializeAppEnvironment()
    {
        AppEnvironment.DotNetRuntimeIdentifier = RuntimeInformation.RuntimeIdentifier;
    }


    /// <summary>
    /// Joins the values of a repeated option into the first one, separated by semicolons. An
    /// occurrence only counts when it is followed by a value that does not start with "-". For
    /// example, push --configOverride a=1 --configOverride b=2 becomes push --configOverride
    /// a=1;b=2.
    /// </summary>
    private static void HandleMultipleOptions(ref string[] consoleArgs, params string[] multiParamNames)
    {
        var consoleArgsList = consoleArgs.ToList();
        foreach (var multiParamName in multiParamNames)
        {
            var multiParam = "--" + multiParamName;
            var multipleItemIndexes = consoleArgsList
                .Select((p, i) => new {Param = p, Index = i})
                .Where(p => p.Param.Equals(multiParam) && p.Index+1 < consoleArgsList.Count &&
                    !consoleArgsList[p.Index+1].StartsWith("-")).ToArray();

            // A single occurrence is left as it is; joining only happens when two or more are
            // found.
            if (multipleItemIndexes.Length > 1)
            {
                // join additional params
                consoleArgsList[multipleItemIndexes[0].Index+1] =
                    string.Join(";", multipleItemIndexes.Select(u => consoleArgsList[u.Index + 1]));

                // remove additional params (in revers order not to change the param indexes)
                foreach(var pi in multipleItemIndexes.Skip(1).Reverse())
                    consoleArgsList.RemoveRange(pi.Index, 2);
            }
        }

        // The array is replaced only when items were removed, which is exactly when some option
        // was joined.
        if (consoleArgsList.Count != consoleArgs.Length)
            consoleArgs = consoleArgsList.ToArray();
    }


    /// <summary>
    /// Converts a command result into the process exit code. Warnings give 0 when the
    /// zero-exit-code option is set, ConfigNotFound is mapped to 10, and every other result uses
    /// its numeric enum value.
    /// </summary>
    private static int GetExitCode(CommandResult commandResult, bool zeroExitCodeForWarnings)
    {
        if (zeroExitCodeForWarnings && commandResult == CommandResult.Warning)
            return 0;

        if (commandResult == CommandResult.ConfigNotFound)
            return 10;

        return (int) commandResult;
    }

    /// <summary>
    /// Every command runs inside this wrapper. The header is printed first, in bare form for
    /// version --bare. Any exception is reported on the error stream, with the stack trace only in
    /// verbose mode, and is turned into a result instead of being thrown on.
    /// </summary>
    private static CommandResult RunAction(Func<ConsoleOptions, CommandResult> action, ConsoleOptions opt)
    {
        using (new ConsoleColorizer(ConsoleColor.Gray))
        {
            PrintToolHeader(opt, opt is IVersionOptions { BareOutput: true });
            try
            {
                return action(opt);
            }
            catch (Exception ex)
            {
                // Unwraps an aggregate that holds a single exception, so the message shown is the
                // real error and not the aggregate's generic text.
                var flattenedException = FlattenAggregateException(ex); 
                Console.Error.WriteLine("ERROR: " + flattenedException.Message);
                if (flattenedException.InnerException != null)
                {
                    Console.Error.WriteLine("  Underlying errors:");
                    Console.Error.Write(GetErrorMessageChain(flattenedException.InnerException));
                }

                if (opt.GetVerbose())
                {
                    Console.Error.WriteLine("Exception stack trace:");
                    // Prints the original exception, not the unwrapped one, so the full aggregate
                    // structure stays visible in verbose output.
                    Console.Error.WriteLine(ex);
                    Console.Error.WriteLine(
                        "Check https://help.example/troubleshooting for hints on typical errors.");
                }
                else
                {
                    Console.Error.WriteLine("Check https://help.example/troubleshooting for hints on typical errors or use --verbose option for detailed diagnostic information.");
                }

                // Configuration exceptions map to ConfigurationError; all other exceptions map to
                // GeneralError.
                return flattenedException is SpecSyncConfigurationException ? CommandResult.ConfigurationError : CommandResult.GeneralError;
            }
        }
    }

    /// <summary>
    /// Flattens nested aggregates and returns the only inner exception when exactly one remains. An
    /// aggregate with several inner exceptions, and any other exception, is returned unchanged.
    /// </summary>
    public static Exception FlattenAggregateException(Exception ex)
    {
        if (ex is AggregateException aggregateException)
        {
            var flattenedException = aggregateException.Flatten();
            ReadOnlyCollection<Exception> innerExceptions = flattenedException.InnerExceptions;
            if (innerExceptions.Count == 1)
                return innerExceptions[0];
        }

        return ex;
    }

}
