/*
 * Runs a console tool made of verbs. ConsoleMain adds a built-in version verb when no supplied
 * command uses IVersionOptions, and merges repeated multi-value options into one argument. It then
 * parses the arguments into one of the commands' option types and runs the matching command
 * through RunAction. RunAction prints the tool header and turns any exception into an error report
 * on standard error plus a CommandResult, which GetExitCode maps to the process exit code. Option
 * classes derive from ConsoleOptions, whose sentinel defaults let the Get methods tell an omitted
 * option from one given on the command line.
 */
using CommandLine;
using SpecSync.Utils;
using System.Collections.ObjectModel;
using System.Data;
using System.Runtime.InteropServices;
using SpecSync.Configuration;
using SpecSync.Tracing;
using System.Text;
using System.Text.RegularExpressions;

namespace SpecSync.CLI
{
    public static class ConsoleUtils
    {

        /// <summary>
        /// Pairs an options type with the action to run when the parser yields an instance of that
        /// type; ConsoleMain picks the command whose options type exactly equals the parsed
        /// object's type.
        /// </summary>
        public interface IConsoleCommand
        {
            Type OptionsType { get; }

            Func<ConsoleOptions, CommandResult> Action { get; }
        }
        public class ConsoleCommand<TOptions> : IConsoleCommand where TOptions : ConsoleOptions
        {
            public Type OptionsType => typeof(TOptions);

            private readonly Func<TOptions, CommandResult> _action;

            /// <summary>
            /// Wraps the typed action so it can be invoked with the base options type; the cast
            /// holds because ConsoleMain only passes options whose runtime type equals TOptions.
            /// </summary>
            public Func<ConsoleOptions, CommandResult> Action => options => _action((TOptions)options);

            public ConsoleCommand(Func<TOptions, CommandResult> action)
            {
                _action = action;
            }
        }

        /// <summary>
        /// Marks an options type as the version verb; RunAction reads BareOutput from any options
        /// implementing it to choose the short header.
        /// </summary>
        public interface IVersionOptions
        {
            bool BareOutput { get; }
        }

        public abstract class ConsoleOptions
        {
            /// <summary>
            /// Sentinel default for --diagCategories, compared by value in GetDiagCategories to
            /// detect that the option was not given.
            /// </summary>
            const string DEFAULT_DIAG_CATEGORIES = "[default diag categories]";

            [Option('v', "verbose", Required = false, Default = false, HelpText = "If specified, diagnostic information will be added to the output.")]
            public bool Verbose { get; set; }

            [Option("diag", Hidden = true, Required = false, Default = false, HelpText = "If specified, diagnostic information will be added to the output.")]
            public bool ObsoleteDiagOutput { get; set; }

            [Option("diagCategories", Hidden = true, Required = false, Default = DEFAULT_DIAG_CATEGORIES, HelpText = "Enable special diagnostic categories to be logged.")]
            public string DiagCategories { get; set; } = null!;

            [Option("debug", Hidden = true, Required = false, Default = false, HelpText = "If specified, the command line tool will start with the debugger attached.")]
            public bool LaunchDebugger { get; set; }

            [Option("zeroExitCodeForWarnings", Required = false, Default = false, HelpText = "If specified, the command line tool will terminate with 0 exit code even in case of warnings.")]
            public bool ZeroExitCodeForWarnings { get; set; }

            /// <summary>
            /// The hidden --diag flag turns on verbose output exactly like --verbose.
            /// </summary>
            public bool GetVerbose() => Verbose || ObsoleteDiagOutput;

            /// <summary>
            /// Returns null when --diagCategories was omitted; otherwise splits on commas, trims
            /// spaces and single or double quotes, and drops blank entries, so "'A', \"B\",,"
            /// yields [A, B].
            /// </summary>
            public List<string>? GetDiagCategories() => DiagCategories == DEFAULT_DIAG_CATEGORIES ? null : DiagCategories.Split(',').Select(f => f.Trim(' ', '\'', '"')).Where(f => !string.IsNullOrWhiteSpace(f)).ToList();
        }

        public static void PrintToolHeader(bool bare)
        {
            if (bare)
            {
                Console.WriteLine(AppEnvironment.ProductVersion);
            }
            else
            {
                using (new ConsoleColorizer(ConsoleColor.White))
                {
                    Console.WriteLine(AppEnvironment.GetProductSummary());
                    Console.WriteLine(AppEnvironment.ProductCopyright);
                    Console.WriteLine();
                }
            }
        }

        /// <summary>
        /// Walks the InnerException chain starting with the given exception itself, writing each
        /// message on its own line indented by four spaces.
        /// </summary>
        public static string GetErrorMessageChain(Exception ex)
        {
            StringBuilder builder = new StringBuilder();

            while (ex != null)
            {
                builder.Append("    ");
                builder.AppendLine(ex.Message);

                ex = ex.InnerException!;
            }
            return builder.ToString();
        }

        public static int ConsoleMain(string[] consoleArgs, params IConsoleCommand[] commands)
        {
            return ConsoleMain(consoleArgs, Array.Empty<string>(), commands);
        }

        /// <summary>
        /// multipleOptionNames lists options that may be repeated; their values are joined with
        /// semicolons before parsing. Returns the process exit code.
        /// </summary>
        public static int ConsoleMain(string[] consoleArgs, string[] multipleOptionNames, params IConsoleCommand[] commands)
        {
            InitializeAppEnvironment();

            Console.OutputEncoding = Encoding.UTF8;

            // A version verb is appended only when no supplied command already implements
            // IVersionOptions, so at most one version verb is registered.
            var commandArray = commands.Any(c => typeof(IVersionOptions).IsAssignableFrom(c.OptionsType))
                ? commands
                : commands.Concat(new IConsoleCommand[]
                {
                    new ConsoleCommand<VersionOptions>(VersionAction),
                }).ToArray();

            var parser = new Parser(settings =>
            {
                // Automatic version handling is off because version is served by the verb; the
                // help writer strips the version verb's line from help output.
                settings.AutoVersion = false;
                settings.HelpWriter = new HelpTextWriter(Console.Error);
            });

            HandleMultipleOptions(ref consoleArgs, multipleOptionNames);

            var result = parser.ParseArguments(consoleArgs, commandArray.Select(c => c.OptionsType).ToArray());

            CommandResult commandResult = CommandResult.Ok;

            // A version request alone is not treated as failure; any other parse error, including
            // a help request, yields Error_Configuration.
            result.WithNotParsed(errors =>
            {
                if (errors.Any(e => e.Tag != ErrorType.VersionRequestedError))
                {
                    commandResult = CommandResult.Error_Configuration;
                }
            });

            // Null when parsing failed; then no action runs and the exit code comes from the parse
            // outcome alone.
            var parsedOptions = (result as Parsed<object>)?.Value as ConsoleOptions;

            if (parsedOptions?.LaunchDebugger == true)
            {
                System.Diagnostics.Debugger.Launch();
            }
            if (parsedOptions != null)
            {
                // Exact type comparison, so an options type derived from another command's type
                // does not match that command.
                var action = commandArray.FirstOrDefault(c => c.OptionsType == parsedOptions.GetType());
                if (action is not null)
                {
                    commandResult = RunAction(action.Action, parsedOptions);
                }
            }

            var exitCode = GetExitCode(commandResult, parsedOptions?.ZeroExitCodeForWarnings == true);

            // In verbose mode, the final exit code and result name are echoed in dark gray.
            if (parsedOptions?.GetVerbose() == true)
            {
                using (new ConsoleColorizer(ConsoleColor.DarkGray))
                {
                    Console.WriteLine($"# Exit code: {exitCode} ({commandResult})");
                }
            }
            return exitCode;
        }

        public static void InitializeAppEnvironment()
        {
            AppEnvironment.DotNetRuntimeIdentifier = RuntimeInformation.RuntimeIdentifier;
        }

        /// <summary>
        /// For each named option that occurs more than once with a value (the next argument not
        /// starting with "-"), all values are joined with ";" into the first occurrence and the
        /// later option/value pairs are removed; for example, ["--tag","a","--tag","b"] becomes
        /// ["--tag","a;b"]. A single occurrence, or occurrences without a value, are left alone.
        /// </summary>
        private static void HandleMultipleOptions(ref string[] consoleArgs, params string[] multiParamNames)
        {
            var consoleArgsList = consoleArgs.ToList();

            foreach (var paramName in multiParamNames)
            {
                var multiParam = "--" + paramName;

                var multiParams = consoleArgsList.Select((p, i) => new { Param = p, Index = i }).Where(p => p.Param.Equals(multiParam) && p.Index + 1 < consoleArgsList.Count && !consoleArgsList[p.Index + 1].StartsWith("-")).ToArray();

                if (multiParams.Length > 1)
                {
                    consoleArgsList[multiParams[0].Index + 1] = string.Join(";", multiParams.Select(u => consoleArgsList[u.Index + 1]));

                    // Removing from the last occurrence backwards keeps the stored indexes of
                    // earlier pairs valid.
                    foreach (var p in multiParams.Skip(1).Reverse())
                    {
                        consoleArgsList.RemoveRange(p.Index, 2);
                    }
                }
            }

            // The caller's array is replaced only when pairs were actually removed.
            if (consoleArgsList.Count != consoleArgs.Length)
            {
                consoleArgs = consoleArgsList.ToArray();
            }
        }

        /// <summary>
        /// Built-in version verb; the header that RunAction prints is its whole output, so
        /// VersionAction just reports success.
        /// </summary>
        [Verb("version", false, HelpText = "Display version information.")]
        public class VersionOptions : ConsoleOptions, IVersionOptions
        {
            [Option('b', "bare", Required = false, Default = false, HelpText = "If specified, only the bare version number is displayed.")]
            public bool BareOutput { get; set; }
        }

        private static CommandResult VersionAction(VersionOptions options)
        {
            return CommandResult.Ok;
        }

        /// <summary>
        /// Warning maps to 0 when --zeroExitCodeForWarnings is set, and FeatureFile_Has_Errors maps
        /// to 10; every other result uses its enum value as the exit code.
        /// </summary>
        private static int GetExitCode(CommandResult commandResult, bool zeroExitCodeForWarnings)
        {
            if (zeroExitCodeForWarnings && commandResult == CommandResult.Warning)
            {
                return 0;
            }
            else if (commandResult == CommandResult.FeatureFile_Has_Errors)
            {
                return 10;
            }
            else
            {
                return (int)commandResult;
            }
        }

        /// <summary>
        /// Wraps standard error for the parser's help output and removes the line listing the
        /// version verb from what is written.
        /// </summary>
        private class HelpTextWriter : TextWriter
        {
            private readonly TextWriter _baseWriter;

            public HelpTextWriter(TextWriter baseWriter)
            {
                _baseWriter = baseWriter;
            }

            public override System.Text.Encoding Encoding => _baseWriter.Encoding;

            public override void Write(string? value)
            {
                // Matches a line break, indentation, the word version and its help text; only text
                // passed within a single Write call can be matched.
                value = Regex.Replace(value!, @"\r?\n\s+version\s+Display version information\.", "");
                _baseWriter.Write(value);
            }
        }

        private static CommandResult RunAction(Func<ConsoleOptions, CommandResult> action, ConsoleOptions opt)
        {
            // The header is printed before the action, so it appears for every verb, and in bare
            // form for a version verb with --bare.
            using (new ConsoleColorizer(ConsoleColor.Gray))
            {
                var versionOptions = opt as IVersionOptions;
                PrintToolHeader(versionOptions != null && versionOptions.BareOutput);

                try
                {
                    return action(opt);
                }
                catch (Exception userException)
                {
                    // An AggregateException that holds exactly one exception after flattening is
                    // reported as that exception.
                    var exception = FlattenAggregateException(userException);

                    Console.Error.WriteLine("ERROR: " + exception.Message);

                    if (exception.InnerException is not null)
                    {
                        Console.Error.WriteLine("  Underlying errors:");
                        Console.Error.Write(GetErrorMessageChain(exception.InnerException));
                    }

                    // The full stack trace of the original exception is printed only in verbose
                    // mode; otherwise the message points to --verbose.
                    if (opt.GetVerbose())
                    {
                        Console.Error.WriteLine("Exception stack trace:");
                        Console.Error.WriteLine(userException);

                        Console.Error.WriteLine("Check https://links.example/troubleshooting for hints on typical errors.");
                    }
                    else
                    {
                        Console.Error.WriteLine("Check https://links.example/troubleshooting for hints on typical errors or use --verbose option for detailed diagnostic information.");
                    }
                    // Configuration exceptions map to Error_Configuration, so they give a
                    // different exit code than other failures.
                    return exception is SpecSyncConfigurationException ? CommandResult.Error_Configuration : CommandResult.Error_UnhandledException;
                }
            }
        }

        /// <summary>
        /// Flatten merges nested aggregates; when more than one inner exception remains, the
        /// original aggregate is returned unchanged.
        /// </summary>
        public static Exception FlattenAggregateException(Exception ex)
        {
            if (ex is AggregateException)
            {
                ReadOnlyCollection<Exception> innerExceptions = ((AggregateException)ex).Flatten().InnerExceptions;

                if (innerExceptions.Count == 1)
                {
                    return innerExceptions[0];
                }
                else
                {
                    return ex;
                }
            }
            else
            {
                return ex;
            }
        }
    }
}
