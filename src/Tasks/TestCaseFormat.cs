/*
 * Converts between Gherkin scenarios and the synchronized Test Case fields in both directions.
 * GetFields builds the field values from a scenario. The work item readers (GetSteps, GetTags,
 * GetParameterNames, GetParameterRows) parse them back. ToStepLines and FormatTable turn parsed
 * steps and parameters into feature file lines. IsUpToDate re-serialises a work item's parsed
 * fields through the same private formatters before hashing both sides, so formatting done
 * elsewhere does not count as a difference. All XML is written without indentation.
 */
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Gherkin;
using Gherkin.Ast;
using SpecSync.Integration;
using SpecSync.Synchronization;
using SpecSync.Synchronization.Hashing;

namespace SpecSync.Tasks;

#nullable enable

/// <summary>
/// The one mapping between a scenario and the synchronized fields of its Test Case, used by push
/// (scenario to fields) and pull (fields back to feature file lines).
/// </summary>
public static class TestCaseFormat
{
    public const string WorkItemType = "Test Case";
    public const string Title = "System.Title";
    public const string Steps = "Microsoft.VSTS.TCM.Steps";
    public const string Tags = TestCaseSyncHashCalculator.TagsField;
    public const string Parameters = "Microsoft.VSTS.TCM.Parameters";
    public const string DataSource = "Microsoft.VSTS.TCM.LocalDataSource";

    private static readonly XNamespace _xs = "http://www.w3.org/2001/XMLSchema";
    private static readonly XNamespace _msdata = "urn:schemas-microsoft-com:xml-msdata";

    /// <summary>
    /// Title, steps (Background then scenario, one action step each), tags (without link tags)
    /// and, for a Scenario Outline, the Examples as parameters (<c>&lt;x&gt;</c> becomes <c>@x</c>).
    /// </summary>
    public static Dictionary<string, object?> GetFields(LocalTestCase testCase)
    {
        // Parameter names come from the first Examples that has a header. The rows come from all
        // Examples and are matched to those names by position.
        var examples = testCase.Scenario.Examples.Where(e => e.TableHeader != null).ToList();
        var names = examples.FirstOrDefault()?.TableHeader.Cells.Select(c => c.Value).ToList() ?? [];
        var steps = (testCase.Background?.Steps ?? []).Concat(testCase.Scenario.Steps)
            .Select(s => Regex.Replace(GetStepText(s), "<([^<>]+)>", m => names.Contains(m.Groups[1].Value) ? "@" + m.Groups[1].Value : m.Value));
        var rows = examples.SelectMany(e => e.TableBody).Select(r => r.Cells.Select(c => c.Value).ToList());
        return new()
        {
            [Title] = testCase.Name,
            [Steps] = FormatSteps(steps),
            [Tags] = string.Join("; ", testCase.AllTags.Where(t => !LocalTestCase.IsLinkTag(t)).Select(t => t.TrimStart('@')).Distinct(StringComparer.OrdinalIgnoreCase)),
            [Parameters] = FormatParameters(names),
            [DataSource] = FormatDataSource(names, rows)
        };
    }

    /// <summary>
    /// Whether the Test Case holds the fields the scenario gives: the one "differs" rule of push
    /// and pull. Steps and parameters count as read back, so the server's formatting does not differ.
    /// </summary>
    public static bool IsUpToDate(ITestCaseSyncHashCalculator hashCalculator, WorkItem testCase, Dictionary<string, object?> fields)
    {
        var names = GetParameterNames(testCase);
        // Title and tags are compared as stored. Steps, parameters and data source are parsed and
        // then re-formatted, so both sides share one format.
        var readBack = new Dictionary<string, string?>
        {
            [Title] = testCase.GetField(Title),
            [Steps] = FormatSteps(GetSteps(testCase)),
            [Tags] = testCase.GetField(Tags),
            [Parameters] = FormatParameters(names),
            [DataSource] = FormatDataSource(names, GetParameterRows(testCase, names))
        };
        return hashCalculator.Calculate(fields.Select(f => KeyValuePair.Create(f.Key, f.Value?.ToString()))) == hashCalculator.Calculate(readBack);
    }

    /// <summary>The text of each step, lines separated by '\n'.</summary>
    public static List<string> GetSteps(WorkItem testCase) =>
        string.IsNullOrWhiteSpace(testCase.GetField(Steps)) ? [] :
            XElement.Parse(testCase.GetField(Steps)!).Elements("step")
                .Select(s => HtmlToText(s.Elements("parameterizedString").FirstOrDefault()?.Value ?? "")).ToList();

    public static List<string> GetTags(WorkItem testCase) =>
        (testCase.GetField(Tags) ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    public static List<string> GetParameterNames(WorkItem testCase) =>
        string.IsNullOrWhiteSpace(testCase.GetField(Parameters)) ? [] :
            XElement.Parse(testCase.GetField(Parameters)!).Elements("param").Select(p => (string?)p.Attribute("name") ?? "").ToList();

    /// <summary>The rows of the parameter values, in the order of <paramref name="names"/>.</summary>
    public static List<List<string>> GetParameterRows(WorkItem testCase, List<string> names) =>
        string.IsNullOrWhiteSpace(testCase.GetField(DataSource)) ? [] :
            XElement.Parse(testCase.GetField(DataSource)!).Elements().Where(e => e.Name.Namespace == XNamespace.None)
                .Select(row => names.Select(n => row.Element(XmlConvert.EncodeLocalName(n))?.Value ?? "").ToList()).ToList();

    /// <summary>
    /// The feature file lines of a Test Case step: <c>@x</c> of a parameter back to <c>&lt;x&gt;</c>,
    /// '*' for a step without a keyword, a data table or doc string indented under the step.
    /// </summary>
    public static IEnumerable<string> ToStepLines(string step, string indent, List<string> parameterNames, GherkinDialect dialect)
    {
        // Only @ followed by word characters is matched, and only a known parameter name becomes
        // <name> again.
        var lines = Regex.Replace(step, @"@(\w+)", m => parameterNames.Contains(m.Groups[1].Value) ? $"<{m.Groups[1].Value}>" : m.Value).Split('\n');
        // A first line that does not start with any step keyword of the dialect gets "* ".
        // Continuation lines, such as table rows or doc string lines, are indented two spaces
        // more.
        yield return indent + (dialect.StepKeywords.Any(k => lines[0].StartsWith(k)) ? "" : "* ") + lines[0];
        foreach (var line in lines.Skip(1))
            yield return indent + "  " + line;
    }

    /// <summary>A Gherkin table, the columns aligned.</summary>
    public static IEnumerable<string> FormatTable(List<List<string>> rows)
    {
        // Column widths follow the first row's column count; a cell in a longer row past that
        // count is not padded. For example, [a, bb] and [ccc, d] give widths 3 and 2: "| a   | bb
        // |" and "| ccc | d  |".
        var widths = rows[0].Select((_, i) => rows.Max(r => r.ElementAtOrDefault(i)?.Length ?? 0)).ToList();
        return rows.Select(r => "| " + string.Join(" | ", r.Select((c, i) => c.PadRight(widths.ElementAtOrDefault(i)))) + " |");
    }

    private static string GetStepText(Step step)
    {
        // The step keyword is kept trimmed with one space, except '*', which leaves only the text.
        var lines = new List<string> { (step.Keyword.Trim() == "*" ? "" : step.Keyword.Trim() + " ") + step.Text };
        if (step.Argument is DataTable table)
            lines.AddRange(FormatTable(table.Rows.Select(r => r.Cells.Select(c => c.Value).ToList()).ToList()));
        else if (step.Argument is DocString docString)
            lines.AddRange([docString.Delimiter + docString.ContentType, .. docString.Content.Split('\n'), docString.Delimiter]);
        return string.Join("\n", lines);
    }

    private static string FormatSteps(IEnumerable<string> steps)
    {
        var list = steps.ToList();
        return Format(new XElement("steps", new XAttribute("id", 0), new XAttribute("last", list.Count),
            list.Select((step, i) => new XElement("step", new XAttribute("id", i + 1), new XAttribute("type", "ActionStep"),
                new XElement("parameterizedString", new XAttribute("isformatted", "true"), string.Join("<br/>", step.Split('\n').Select(WebUtility.HtmlEncode))),
                new XElement("parameterizedString", new XAttribute("isformatted", "true"), ""),
                new XElement("description")))));
    }

    private static string HtmlToText(string html)
    {
        // Line breaks and closing paragraph or div tags become '\n'. Other tags are removed,
        // entities decoded, and non-breaking spaces turned into spaces; line ends and outer
        // newlines are trimmed.
        var text = Regex.Replace(html, @"<br\s*/?>|</(p|div)>", "\n", RegexOptions.IgnoreCase);
        text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", "")).Replace('\u00A0', ' ');
        return string.Join("\n", text.Split('\n').Select(l => l.TrimEnd())).Trim('\n');
    }

    private static string FormatParameters(List<string> names) => names.Count == 0 ? "" :
        Format(new XElement("parameters", names.Select(n => new XElement("param", new XAttribute("name", n), new XAttribute("bind", "default")))));

    private static string FormatDataSource(List<string> names, IEnumerable<List<string>> rows)
    {
        if (names.Count == 0)
            return "";
        // Names are made valid element names through XmlConvert, which GetParameterRows uses to
        // find them again.
        var columns = names.Select(n => XmlConvert.EncodeLocalName(n)!).ToList();
        var table = new XElement(_xs + "element", new XAttribute("name", "Table1"), new XElement(_xs + "complexType", new XElement(_xs + "sequence",
            columns.Select(c => new XElement(_xs + "element", new XAttribute("name", c), new XAttribute("type", "xs:string"), new XAttribute("minOccurs", 0))))));
        var schema = new XElement(_xs + "schema", new XAttribute("id", "NewDataSet"),
            new XAttribute(XNamespace.Xmlns + "xs", _xs), new XAttribute(XNamespace.Xmlns + "msdata", _msdata),
            new XElement(_xs + "element", new XAttribute("name", "NewDataSet"), new XAttribute(_msdata + "IsDataSet", "true"), new XAttribute(_msdata + "Locale", ""),
                new XElement(_xs + "complexType", new XElement(_xs + "choice", new XAttribute("minOccurs", 0), new XAttribute("maxOccurs", "unbounded"), table))));
        // A DataSet document: an inline schema declaring Table1 with optional string columns, then
        // one Table1 element per row. Missing cells are written as "".
        return Format(new XElement("NewDataSet", schema,
            rows.Select(r => new XElement("Table1", columns.Select((c, i) => new XElement(c, r.ElementAtOrDefault(i) ?? ""))))));
    }

    /// <summary>
    /// Written without indentation, so the same fields always give the same string to hash.
    /// </summary>
    private static string Format(XElement element) => element.ToString(SaveOptions.DisableFormatting);
}
