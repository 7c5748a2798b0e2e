/*
 * Parses a condition string into a tree of small condition nodes and evaluates that tree against a
 * LocalTestCase. Parsing takes two passes: a regex tokenizer splits the text into keyword, tag and
 * quoted-string tokens, then local recursive-descent functions build the tree with one function
 * per precedence level. Evaluation recurses through the nodes, and the and/or nodes short-circuit.
 */
using System.Text.RegularExpressions;
using SpecSync.Configuration;

namespace SpecSync.Synchronization;

#nullable enable

/// <summary>
/// A condition over the tags and the name of a local test case:
/// <c>@a and not (@b or @c)</c>, <c>$name = "My scenario"</c>; <c>not</c> binds tighter than
/// <c>and</c>, which binds tighter than <c>or</c>. Tags and names compare ignoring case.
/// </summary>
public abstract class LocalTestCaseCondition
{
    public abstract bool Evaluate(LocalTestCase testCase);

    /// <summary>
    /// Each match is one token: a parenthesis, '=', a keyword, a $-word, a quoted string captured
    /// without its quotes in group s, or an @-tag that runs up to white space or a parenthesis.
    /// Keywords need a word boundary, so 'order' is not read as 'or'.
    /// </summary>
    private static readonly Regex _tokenRegex = new(@"\s*(?:(?<t>\(|\)|=|and\b|or\b|not\b|\$\w+)|""(?<s>[^""]*)""|'(?<s>[^']*)'|(?<t>@[^\s()]+))", RegexOptions.IgnoreCase);

    public static LocalTestCaseCondition Parse(string text)
    {
        var tokens = new List<(string Text, bool IsString)>();
        var position = 0;
        // The loop stops at trailing white space, so '  @a  ' yields a single token.
        while (position < text.Length && !string.IsNullOrWhiteSpace(text[position..]))
        {
            var match = _tokenRegex.Match(text, position);
            // The match must start exactly at the current position; otherwise Regex.Match would
            // silently skip unrecognised text.
            if (!match.Success || match.Index != position)
                throw Error(text, $"unexpected text at '{text[position..].Trim()}'");
            tokens.Add(match.Groups["s"].Success ? (match.Groups["s"].Value, true) : (match.Groups["t"].Value, false));
            position = match.Index + match.Length;
        }

        var index = 0;
        (string Text, bool IsString)? Peek() => index < tokens.Count ? tokens[index] : null;
        bool Accept(string keyword)
        {
            // Quoted strings never count as keywords, so "and" in quotes stays a plain value.
            if (Peek() is { IsString: false } token && token.Text.Equals(keyword, StringComparison.OrdinalIgnoreCase))
            {
                index++;
                return true;
            }
            return false;
        }

        LocalTestCaseCondition ParseOr()
        {
            var left = ParseAnd();
            while (Accept("or"))
                left = new Binary(left, ParseAnd(), false);
            return left;
        }
        LocalTestCaseCondition ParseAnd()
        {
            var left = ParseNot();
            while (Accept("and"))
                left = new Binary(left, ParseNot(), true);
            return left;
        }
        LocalTestCaseCondition ParseNot()
        {
            // not recurses into ParseNot, so 'not not @a' nests two Not nodes and binds tighter
            // than and.
            if (Accept("not"))
                return new Not(ParseNot());
            if (Accept("("))
            {
                var inner = ParseOr();
                if (!Accept(")"))
                    throw Error(text, "missing ')'");
                return inner;
            }
            var token = Peek() ?? throw Error(text, "unexpected end");
            index++;
            if (!token.IsString && token.Text.StartsWith('@'))
                return new HasTag(token.Text);
            // A name test needs exactly $name, then '=', then a quoted string. Any other $-word,
            // or an unquoted value, falls through to the error below.
            if (!token.IsString && token.Text.Equals("$name", StringComparison.OrdinalIgnoreCase) && Accept("=") && Peek() is { IsString: true } value)
            {
                index++;
                return new NameEquals(value.Text);
            }
            throw Error(text, $"unexpected '{token.Text}'");
        }

        var condition = ParseOr();
        // Leftover tokens, such as the ')' in '@a )', mean the text did not form a single
        // expression.
        if (index < tokens.Count)
            throw Error(text, $"unexpected '{tokens[index].Text}'");
        return condition;
    }

    private static SpecSyncConfigurationException Error(string text, string reason) =>
        new($"Invalid local test case condition '{text}': {reason}.");

    private class Binary(LocalTestCaseCondition left, LocalTestCaseCondition right, bool isAnd) : LocalTestCaseCondition
    {
        public override bool Evaluate(LocalTestCase testCase) =>
            isAnd ? left.Evaluate(testCase) && right.Evaluate(testCase) : left.Evaluate(testCase) || right.Evaluate(testCase);
    }

    private class Not(LocalTestCaseCondition inner) : LocalTestCaseCondition
    {
        public override bool Evaluate(LocalTestCase testCase) => !inner.Evaluate(testCase);
    }

    private class HasTag(string tag) : LocalTestCaseCondition
    {
        public override bool Evaluate(LocalTestCase testCase) =>
            testCase.AllTags.Contains(tag, StringComparer.OrdinalIgnoreCase);
    }

    private class NameEquals(string name) : LocalTestCaseCondition
    {
        public override bool Evaluate(LocalTestCase testCase) =>
            string.Equals(testCase.Name, name, StringComparison.OrdinalIgnoreCase);
    }
}
