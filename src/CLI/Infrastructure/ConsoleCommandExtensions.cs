/*
 * Helpers over System.CommandLine that read options against a CliContext and compose help text.
 * Reading is built on IsSpecified, which counts an option as present only when the user typed it.
 * The getters therefore return the caller's default, null or the converter's result rather than
 * any implicit default the option may define. Other helpers detect deprecated aliases, detect
 * parse errors and format option descriptions.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using System.Linq;
using System.Reflection;
using SpecSync.IO;

namespace SpecSync.CLI.Infrastructure
{
    public static class ConsoleCommandExtensions
    {
        public static T? GetValue<T>(this Argument<T> symbol, CliContext context)
        {
            return context.ParseResult.GetValue(symbol);
        }

        public static T? GetValue<T>(this Option<T> symbol, CliContext context)
        {
            return context.ParseResult.GetValue(symbol);
        }

        /// <summary>
        /// An option that was not typed returns defaultValue, even if the option itself defines a
        /// default.
        /// </summary>
        public static T? GetValueOrDefault<T>(this Option<T> option, CliContext context, T? defaultValue = default)
        {
            if (!option.IsSpecified(context))
                return defaultValue;
            return option.GetValue(context);
        }

        public static TOutput? GetValueOrDefault<TOption, TOutput>(this Option<TOption> option, CliContext context, TOutput? defaultValue, Func<TOption, TOutput?> converter)
        {
            if (!option.IsSpecified(context))
                return defaultValue;

            // The converter runs only when the option was typed.
            return converter(option.GetValue(context)!);
        }

        /// <summary>
        /// The option's path made absolute against the current folder, or null when not given.
        /// </summary>
        public static string? GetValueFullPathOrDefault(this Option<string?> option, CliContext context)
        {
            var path = option.GetValueOrDefault(context);
            return path == null ? null : context.FileSystem.Path.GetFullPath(path);
        }

        public static List<string>? GetValueOrDefaultList(this Option<string[]> option, CliContext context, List<string>? defaultValue = null)
        {
            // Example: '--diag a,b' gives the list [a, b]; an omitted option gives defaultValue,
            // which is null unless passed.
            return option.GetValueOrDefault(context, defaultValue, v => v?.ToList());
        }

        /// <summary>
        /// Tri-state: null when absent, otherwise the parsed value, which for a zero-arity flag is
        /// true.
        /// </summary>
        public static bool? GetValueOrNull(this Option<bool> option, CliContext context)
        {
            if (!option.IsSpecified(context))
                return null;
            return option.GetValue(context);
        }

        public static bool IsSpecified(this Option option, CliContext context)
        {
            return option.IsSpecified(context, out _);
        }

        public static bool IsSpecified(this Option option, CliContext context, out string? optionText)
        {
            // GetResult returns null when the option never appears, and an implicit result comes
            // from a default value, so neither counts. optionText holds the alias actually typed,
            // for example '--tagFilter' rather than '--filter'.
            var optionResult = context.ParseResult.GetResult(option);
            optionText = optionResult?.IdentifierToken?.Value;
            return optionResult is { Implicit: false };
        }

        public static bool IsDeprecatedAliasSpecified<T>(this ConsoleOption<T> option, CliContext context, out string? optionText)
        {
            if (!option.IsSpecified(context, out optionText))
                return false;

            // Exact, case-sensitive string comparison against the listed deprecated aliases.
            return option.DeprecatedAliases.Contains(optionText);
        }

        public static bool IsOmitted(this Option option, CliContext context)
        {
            return !option.IsSpecified(context);
        }

        public static bool IsParseError(this ParseResult result)
        {
            return result.Action is ParseErrorAction;
        }

        /// <summary>
        /// Example: description 'X', descriptor 'none' and link L give 'X See L for details.
        /// [default: none]'; the link text always comes before the default.
        /// </summary>
        public static string GetDescription(this string description, string? defaultValueDescriptor = null, string? seeAlsoLink = null)
        {
            if (seeAlsoLink != null)
                description = $"{description} See {seeAlsoLink} for details.";
            description = defaultValueDescriptor == null ? description : $"{description} [default: {defaultValueDescriptor}]";
            return description;
        }

        public static void SetExecutableNameForRootCommand(string name)
        {
            // workaround: override the executable name of the root command through its private field
            typeof(RootCommand).GetField("_executableName", BindingFlags.NonPublic | BindingFlags.Static)?.SetValue(null, name);
        }
    }
}
