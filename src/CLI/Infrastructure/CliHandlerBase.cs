/*
 * Drives a whole run of the tool. It builds the root command from the commands a subclass
 * supplies, parses the arguments, invokes the selected command and turns its outcome into a
 * process exit code. ConfigureCommand registers a command's options and binds its action to
 * RunCommand. RunCommand prints the tool header, then runs the action inside RunAction, which
 * turns any exception into an error result plus console messages, and maps the result through
 * GetExitCode. Parse errors never reach a command action and end with exit code 101.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Completions;
using System.CommandLine.Help;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using System.Threading.Tasks;
using SpecSync.CLI.Commands;
using SpecSync.Configuration;
using SpecSync.IO;
using SpecSync.Telemetry;
using SpecSync.Tracing;
using SpecSync.Utils;

namespace SpecSync.CLI.Infrastructure
{
    public abstract class CliHandlerBase
    {
        private readonly string _description;
        private readonly string _toolName;

        protected abstract IEnumerable<ConsoleCommand> CreateCommands();

        /// <summary>
        /// toolName may be null; the executable name of the root command is then left as the
        /// library determines it.
        /// </summary>
        protected CliHandlerBase(IFileSystem fileSystem, string description, string toolName = null)
        {
            _description = description;
            _toolName = toolName;
            FileSystem = fileSystem;
        }

        public IFileSystem FileSystem { get; }

        public virtual async Task<int> Run(string[] args)
        {
            InitializeAppEnvironment();
            Console.OutputEncoding = Encoding.UTF8;

            if (_toolName != null)
            {
                ConsoleCommandExtensions.SetExecutableNameForRootCommand(_toolName);
            }
            var rootCommand = new RootCommand(ConsoleCommandExtensions.GetDescription(_description));

            foreach (var command in CreateCommands())
                rootCommand.Add(command);

            // Adds the library's [diagram] directive, which shows how the arguments were parsed.
            rootCommand.Add(new DiagramDirective());

            var helpOption = rootCommand.Options.OfType<HelpOption>().First();
            // Wraps the built-in help action so the tool header is printed before the help text.
            // The cast expects the default help action to be synchronous.
            helpOption.Action = new SyncActionWrapper((SynchronousCommandLineAction)helpOption.Action!);

            // Replaces the default version output, so --version prints only the product version,
            // without the header.
            rootCommand.Options.OfType<VersionOption>().First().Action = new BareVersionAction();

            var commandLineConfiguration = new CommandLineConfiguration();
            UpdateConfiguration(commandLineConfiguration);

            // Subclasses may rewrite the raw arguments here before parsing; the base returns them
            // unchanged.
            args = GetCompatibilityArgs(args);

            var result = rootCommand.Parse(args, commandLineConfiguration.ParserConfiguration);

            // trigger the "header display" in parsing issues
            if (result.IsParseError())
                PrintToolHeader(commandLineConfiguration.InvocationConfiguration.Output);

            // On a parse error, the parse error action runs here instead of any command action.
            var exitCode = await result.InvokeAsync(commandLineConfiguration.InvocationConfiguration);

            // if something went wrong in the command line parsing, ensure we return an error code
            if (result.IsParseError())
                exitCode = 101;

            // Waits for queued telemetry before returning, on both the success and the parse error
            // paths.
            await TelemetryService.Instance.WaitToFinish();

            return exitCode;
        }

        /// <summary>
        /// With response files turned off, an argument beginning with '@' is taken literally
        /// instead of being expanded from a file.
        /// </summary>
        protected virtual void UpdateConfiguration(CommandLineConfiguration commandLineConfiguration)
        {
            // disable response files support
            commandLineConfiguration.ParserConfiguration.ResponseFileTokenReplacer = null;
        }

        protected virtual string[] GetCompatibilityArgs(string[] args)
        {
            return args;
        }

        /// <summary>
        /// Registers the command's options and makes RunCommand its action, wrapping each parse
        /// result in a new CliContext. Returns the same command instance.
        /// </summary>
        protected TCommand ConfigureCommand<TCommand>(TCommand command, Func<TCommand, CliContext, CommandResult> action)
            where TCommand : ConsoleCommand
        {
            command.AddCommandOptions(FileSystem);
            command.SetAction(result => RunCommand(action, command, new CliContext(result, FileSystem)));
            return command;
        }

        public class CommandLineConfiguration
        {
            public ParserConfiguration ParserConfiguration { get; } = new ParserConfiguration();

            public InvocationConfiguration InvocationConfiguration { get; } = new();
        }

        /// <summary>
        /// Keeps Terminating from the wrapped action. It prints the header only for a clean parse,
        /// because Run has already printed it when there is a parse error, which avoids printing it
        /// twice.
        /// </summary>
        private class SyncActionWrapper(SynchronousCommandLineAction _action) : SynchronousCommandLineAction
        {
            public override bool Terminating { get; } = _action.Terminating;

            public override int Invoke(ParseResult result)
            {
                if (!result.IsParseError())
                    PrintToolHeader(result.InvocationConfiguration.Output);

                return _action.Invoke(result);
            }
        }

        /// <summary>
        /// Prints the version on its own line and reports success with exit code 0.
        /// </summary>
        private class BareVersionAction : SynchronousCommandLineAction
        {
            public override int Invoke(ParseResult result)
            {
                PrintBareVersion(result.InvocationConfiguration.Output);
                return 0;
            }
        }

        public static void PrintBareVersion(TextWriter console)
        {
            console.WriteLine(AppEnvironment.ProductVersion);
        }

        public static void PrintToolHeader(TextWriter console)
        {
            using (new ConsoleColorizer(ConsoleColor.Green))
            {
                if (AppEnvironment.IsAzureDevOpsBuildServer)
                {
                    // for proper rendering on Azure DevOps
                    Console.Write("##[section]");
                }

                console.WriteLine(AppEnvironment.GetProductSummary());
            }

            using (new ConsoleColorizer(ConsoleColor.White))
            {
                console.WriteLine(AppEnvironment.ProductCopyright);
                console.WriteLine();
            }
        }

        /// <summary>
        /// Walks the InnerException chain from the given exception, writing each message on its own
        /// line indented by four spaces; null gives an empty string. Example: 'A' with inner 'B'
        /// yields '    A' then '    B'.
        /// </summary>
        public static string GetErrorMessageChain(Exception ex)
        {
            var builder = new StringBuilder();
            while (ex != null)
            {
                builder.Append("    ");
                builder.AppendLine(ex.Message);
                ex = ex.InnerException;
            }

            return builder.ToString();
        }

        public static void InitializeAppEnvironment()
        {
            AppEnvironment.DotNetRuntimeIdentifier = RuntimeInformation.RuntimeIdentifier;
        }

        /// <summary>
        /// Build server control without force yields 0 whatever the result. Otherwise, warnings map
        /// to 0 when requested, and any other result becomes its enum value. Example: a Warnings
        /// result with zeroExitCodeForWarnings true and no build server control gives 0.
        /// </summary>
        private static int GetExitCode(CommandResult commandResult, bool zeroExitCodeForWarnings, bool forceExitCode)
        {
            if (AppEnvironment.UseBuildServerControl && !forceExitCode)
                return 0;
            if (zeroExitCodeForWarnings && commandResult == CommandResult.Warnings)
                return 0;
            return (int)commandResult;
        }

        /// <summary>
        /// The debugger is launched before anything is printed, so the whole command can be stepped
        /// through.
        /// </summary>
        public static int RunCommand<TCommand>(Func<TCommand, CliContext, CommandResult> action, TCommand command, CliContext context)
            where TCommand : ConsoleCommand
        {
            if (command.LaunchDebugger.GetValue(context))
            {
                Debugger.Launch();
            }

            PrintToolHeader(context.ParseResult.InvocationConfiguration.Output);

            var commandResult = RunAction(action, command, context);

            // Omitted flags count as false. After an exception, the override set in RunAction
            // makes forceExitCode true, so the error result is not replaced by 0 under build
            // server control.
            var exitCode = GetExitCode(commandResult, command.GetZeroExitCodeForWarnings(context) ?? false,
                command.GetForceExitCode(context) ?? false);

            // Printed after the exit code is fixed, so it shows the value actually returned.
            if (command.GetVerbose(context))
            {
                using (new ConsoleColorizer(ConsoleColor.DarkGray))
                {
                    Console.WriteLine($"# Exit code: {exitCode} ({commandResult})");
                }
            }

            return exitCode;
        }

        private static CommandResult RunAction<TCommand>(Func<TCommand, CliContext, CommandResult> action,
            TCommand command, CliContext context) where TCommand : ConsoleCommand
        {
            using (new ConsoleColorizer(ConsoleColor.Gray))
            {
                try
                {
                    return action(command, context);
                }
                catch (Exception originalEx)
                {
                    // Only the flattened exception's message and inner chain go into the summary.
                    // The verbose output below prints the original exception, so the full trace is
                    // still shown.
                    var ex = FlattenAggregateException(originalEx);

                    Console.Error.WriteLine("ERROR: " + ex.Message);
                    if (ex.InnerException != null)
                    {
                        Console.Error.WriteLine("  Underlying errors:");
                        Console.Error.Write(GetErrorMessageChain(ex.InnerException));
                    }

                    if (command.GetVerbose(context))
                    {
                        Console.Error.WriteLine("Exception stack trace:");
                        Console.Error.WriteLine(originalEx);
                        Console.Error.WriteLine("Check https://docs.example/specsync-troubleshooting for hints on typical errors.");
                    }
                    else
                    {
                        Console.Error.WriteLine("Check https://docs.example/specsync-troubleshooting for hints on " +
                                                "typical errors or use --verbose option for detailed diagnostic information.");
                    }

                    // Configuration exceptions get their own result; every other exception counts
                    // as an application error.
                    var result = ex is SpecSyncConfigurationException
                        ? CommandResult.ConfigurationError
                        : CommandResult.ApplicationError;
                    command.SetGlobalForceExitCode(true);
                    return result;
                }
            }
        }

        /// <summary>
        /// Example: an aggregate wrapping an aggregate that wraps X returns X. An aggregate holding
        /// X and Y still has two exceptions after flattening, so the original aggregate is returned
        /// unchanged. Exceptions that are not aggregates pass through.
        /// </summary>
        public static Exception FlattenAggregateException(Exception ex)
        {
            // in case of single exception in the aggregate exception, we unwrap it
            if (ex is AggregateException aggEx)
            {
                var exceptions = aggEx.Flatten().InnerExceptions;
                if(exceptions.Count==1)
                    return exceptions[0];
            }

            return ex;
        }
    }
}
