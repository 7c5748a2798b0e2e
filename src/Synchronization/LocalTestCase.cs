using System.Text.RegularExpressions;
using Gherkin.Ast;

namespace SpecSync.Synchronization;

#nullable enable

/// <summary>
/// A scenario of a feature file, with what synchronization needs to know of its place in the file.
/// </summary>
public class LocalTestCase
{
    public const string TestCaseLinkPrefix = "tc";

    public string FilePath { get; init; } = "";
    /// <summary>The path relative to the base folder, with '/' separators.</summary>
    public string RelativePath { get; init; } = "";
    public GherkinDocument Document { get; init; } = null!;
    public Feature Feature => Document.Feature;
    public Background? Background { get; init; }
    /// <summary>The Rule the scenario stands in, if any.</summary>
    public Rule? Rule { get; init; }
    public Scenario Scenario { get; init; } = null!;

    public string Name => Scenario.Name;
    public bool IsOutline => Scenario.Examples.Any();

    /// <summary>The tags that apply: the feature's, the rule's and the scenario's.</summary>
    public IEnumerable<string> AllTags =>
        Feature.Tags.Concat(Rule?.Tags ?? []).Concat(Scenario.Tags).Select(t => t.Name);

    /// <summary>The link tags (<c>@prefix:id</c>) of the scenario.</summary>
    public IEnumerable<(Tag Tag, string Prefix, int Id)> Links =>
        Scenario.Tags.Select(t => (Tag: t, Match: LinkTagRegex.Match(t.Name)))
            .Where(t => t.Match.Success)
            .Select(t => (t.Tag, t.Match.Groups["prefix"].Value, int.Parse(t.Match.Groups["id"].Value)));

    /// <summary>The id of the Test Case the <c>@tc:id</c> tag links, if any.</summary>
    public int? TestCaseId => Links.Where(l => l.Prefix.Equals(TestCaseLinkPrefix, StringComparison.OrdinalIgnoreCase))
        .Select(l => (int?)l.Id).FirstOrDefault();

    public static readonly Regex LinkTagRegex = new(@"^@(?<prefix>[A-Za-z][\w\-]*):(?<id>\d+)$");

    public static bool IsLinkTag(string tagName) => LinkTagRegex.IsMatch(tagName);

    public override string ToString() => $"{RelativePath}({Scenario.Location.Line}): {Name}";
}
