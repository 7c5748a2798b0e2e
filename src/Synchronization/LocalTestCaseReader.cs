/*
 * Finds the feature files under the configured base folder, parses each one with the Gherkin
 * parser and turns every scenario, those nested in rules included, into a LocalTestCase. Files are
 * visited in ordinal path order, so the result order is stable. The source file glob filter skips
 * files before parsing, and Select then applies both the glob filter and the tag/name condition to
 * the collected test cases. When a file fails to parse, its errors are traced and the file is
 * skipped.
 */
using Gherkin;
using Gherkin.Ast;
using Microsoft.Extensions.FileSystemGlobbing;
using SpecSync.IO;
using SpecSync.Tracing;

namespace SpecSync.Synchronization;

#nullable enable

/// <summary>
/// Reads the scenarios of the <c>*.feature</c> files under the base folder. A file that does not
/// parse is reported as an error and the others go on.
/// </summary>
public class LocalTestCaseReader
{
    private readonly ISyncSettings _settings;
    private readonly IFileSystem _fileSystem;
    private readonly ISpecSyncTracer _tracer;

    public LocalTestCaseReader(ISyncSettings settings, IFileSystem fileSystem, ISpecSyncTracer tracer)
    {
        _settings = settings;
        _fileSystem = fileSystem;
        _tracer = tracer;
    }

    /// <summary>
    /// The scenarios selected by <c>toolSettings/sourceFileFilter</c> and
    /// <c>toolSettings/localTestCaseFilter</c>, or all of them when <paramref name="applyFilters"/>
    /// is false.
    /// </summary>
    public List<LocalTestCase> Read(bool applyFilters = true)
    {
        var baseFolder = _settings.Configuration.BaseFolder;
        var fileMatcher = applyFilters ? CreateMatcher() : null;

        var testCases = new List<LocalTestCase>();
        if (!_fileSystem.Directory.Exists(baseFolder))
            return testCases;
        // Sorting with the ordinal comparer makes the order independent of the file system's
        // enumeration order and of the culture.
        foreach (var filePath in _fileSystem.Directory.EnumerateFiles(baseFolder, "*.feature", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            // Backslashes become '/' so that glob patterns and RelativePath look the same on every
            // platform.
            var relativePath = _fileSystem.Path.GetRelativePath(baseFolder, filePath).Replace('\\', '/');
            // Checking the glob here avoids parsing excluded files; Select checks it again later
            // with the same result.
            if (fileMatcher != null && !fileMatcher.Match(relativePath).HasMatches)
                continue;

            var document = Parse(filePath, relativePath);
            // A file with parse errors comes back null, and a file without a Feature keyword
            // parses to a document with no feature; neither adds test cases.
            if (document?.Feature == null)
                continue;
            testCases.AddRange(GetTestCases(document, filePath, relativePath));
        }
        // Select reads both filters from the configuration again, so a malformed condition only
        // throws when filters are applied.
        if (applyFilters)
            testCases = Select(testCases);
        _tracer.LogVerbose($"{testCases.Count} local test case(s) found in '{baseFolder}'.");
        return testCases;
    }

    /// <summary>The ones of <paramref name="testCases"/> that the two filters select.</summary>
    public List<LocalTestCase> Select(IEnumerable<LocalTestCase> testCases)
    {
        var filter = _settings.Configuration.ToolSettings.LocalTestCaseFilter;
        // An empty or white-space condition selects every test case.
        var condition = string.IsNullOrWhiteSpace(filter) ? null : LocalTestCaseCondition.Parse(filter);
        var fileMatcher = CreateMatcher();
        return testCases.Where(tc => (fileMatcher == null || fileMatcher.Match(tc.RelativePath).HasMatches) && (condition == null || condition.Evaluate(tc))).ToList();
    }

    private GherkinDocument? Parse(string filePath, string relativePath)
    {
        try
        {
            return new Parser().Parse(new StringReader(_fileSystem.File.ReadAllText(filePath)));
        }
        catch (CompositeParserException ex)
        {
            // A composite exception carries several errors, and each one is traced on its own line
            // as 'path(line,column): message'.
            foreach (var error in ex.Errors)
                _tracer.TraceError($"{relativePath}({error.Location?.Line},{error.Location?.Column}): {error.Message}");
        }
        catch (ParserException ex)
        {
            _tracer.TraceError($"{relativePath}({ex.Location?.Line},{ex.Location?.Column}): {ex.Message}");
        }
        return null;
    }

    private static IEnumerable<LocalTestCase> GetTestCases(GherkinDocument document, string filePath, string relativePath)
    {
        IEnumerable<LocalTestCase> FromChildren(IEnumerable<IHasLocation> children, Background? background, Rule? rule)
        {
            // A Background among these children replaces the inherited one, so a rule's own
            // background wins over the feature's for that rule's scenarios.
            background = children.OfType<Background>().FirstOrDefault() ?? background;
            foreach (var child in children)
            {
                // Rules are walked recursively, and their scenarios record the rule they belong
                // to. Other children, such as the Background itself, yield nothing.
                if (child is Scenario scenario)
                    yield return new LocalTestCase { FilePath = filePath, RelativePath = relativePath, Document = document, Background = background, Rule = rule, Scenario = scenario };
                else if (child is Rule childRule)
                    foreach (var testCase in FromChildren(childRule.Children, background, childRule))
                        yield return testCase;
            }
        }
        return FromChildren(document.Feature.Children, null, null);
    }

    /// <summary>';'-separated glob patterns relative to the base folder; a pattern starting with '!' excludes.</summary>
    private Matcher? CreateMatcher()
    {
        var filter = _settings.Configuration.ToolSettings.SourceFileFilter;
        if (string.IsNullOrWhiteSpace(filter))
            return null;
        var matcher = new Matcher(StringComparison.OrdinalIgnoreCase);
        foreach (var pattern in filter.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (pattern.StartsWith('!'))
                matcher.AddExclude(pattern[1..]);
            else
                matcher.AddInclude(pattern);
        }
        return matcher;
    }
}
