/*
 * Reconciles local feature files with the server's Test Cases, in the direction from server to
 * files. Linked scenarios whose Test Case fields hash differently are collected first. They are
 * then rewritten per file, bottom-up, through a FeatureFileEditor. Test Cases that no scenario
 * links get a new feature file each. Every outcome goes through one local reporter, which keeps
 * per-outcome counts for the closing summary and turns each change into a warning and "skipped"
 * when local changes are disabled.
 */
using System.Text.RegularExpressions;
using Gherkin;
using Gherkin.Ast;
using SpecSync.Integration;
using SpecSync.IO;
using SpecSync.Synchronization;
using SpecSync.Synchronization.Hashing;
using SpecSync.Tracing;

namespace SpecSync.Tasks;

#nullable enable

/// <summary>
/// pull: a linked scenario whose Test Case differs is rewritten from it, and a Test Case that no
/// scenario links becomes a scenario in a new feature file.
/// </summary>
public class PullTask
{
    private const string TestCasesQuery = "SELECT [System.Id] FROM WorkItems WHERE [System.TeamProject] = @project AND [System.WorkItemType] = 'Test Case'";
    /// <summary>
    /// Keys of the outcome counter; Report indexes the counter directly, so every outcome passed to
    /// it must be one of these strings.
    /// </summary>
    private static readonly string[] _outcomes = ["changed", "created", "up to date", "skipped"];

    private readonly ISyncSettings _settings;
    private readonly ISpecSyncTracer _tracer;
    private readonly IFileSystem _fileSystem;
    private readonly ITestCaseSyncHashCalculator _hashCalculator;
    private readonly IRemoteConnection _connection;
    private readonly LocalTestCaseReader _reader;

    public PullTask(ISyncSettings settings, ISpecSyncTracer tracer, IFileSystem fileSystem, ITestCaseSyncHashCalculator hashCalculator, IRemoteConnection connection, LocalTestCaseReader reader)
    {
        _settings = settings;
        _tracer = tracer;
        _fileSystem = fileSystem;
        _hashCalculator = hashCalculator;
        _connection = connection;
        _reader = reader;
    }

    public CommandResult Execute()
    {
        var config = _settings.Configuration;
        var pull = config.Synchronization.Pull;
        var dryRun = config.ToolSettings.DryRun;
        var disableLocalChanges = config.Synchronization.DisableLocalChanges;
        var counts = _outcomes.ToDictionary(o => o, _ => 0);
        // Under DisableLocalChanges, any outcome but "up to date" is logged as a warning and
        // counted as "skipped" in place of what it would have been.
        void Report(string subject, string outcome, string detail = "")
        {
            if (outcome != "up to date" && disableLocalChanges)
            {
                _tracer.TraceWarning(WarningCode.LocalTestCaseSkipped, $"{subject}: not {outcome}, local changes are disabled.");
                outcome = "skipped";
            }
            else
                _tracer.Log($"  {subject}: {outcome}{detail}");
            counts[outcome]++;
        }

        _tracer.Log(dryRun ? "Pulling Test Cases (dry run, nothing is changed):" : "Pulling Test Cases:");
        var allTestCases = _reader.Read(applyFilters: false);
        // With changing existing scenarios turned off, the list is empty, so no work items are
        // fetched and no rewrite happens.
        var linked = pull.EnableChangingExistingLocalTestCases ? _reader.Select(allTestCases).Where(tc => tc.TestCaseId != null).ToList() : [];
        // Each linked id is fetched once, even when several scenarios share it, and is then looked
        // up by id.
        var workItems = _connection.GetWorkItems(linked.Select(tc => tc.TestCaseId!.Value).Distinct()).ToDictionary(w => w.Id);
        var changes = new List<(LocalTestCase TestCase, WorkItem WorkItem)>();
        foreach (var testCase in linked)
        {
            var id = testCase.TestCaseId!.Value;
            // A missing Test Case is traced as an error but not counted under any outcome.
            if (!workItems.TryGetValue(id, out var workItem))
                _tracer.TraceError($"{testCase}: the linked Test Case #{id} does not exist.");
            else if (!config.ToolSettings.ForceUpdate && TestCaseFormat.IsUpToDate(_hashCalculator, workItem, TestCaseFormat.GetFields(testCase)))
                Report(testCase.ToString(), "up to date");
            else
            {
                // Reported and counted before any file is touched, so a dry run shows the same
                // "changed" lines as a real run.
                Report(testCase.ToString(), "changed", $" (from Test Case #{id})");
                changes.Add((testCase, workItem));
            }
        }
        if (!dryRun && !disableLocalChanges)
            foreach (var file in changes.GroupBy(c => c.TestCase.FilePath))
            {
                var editor = new FeatureFileEditor(_fileSystem, file.Key);
                // Bottom-up per file: a rewrite changes the line count only at and below its own
                // scenario, so the parsed line numbers of the scenarios above stay valid.
                foreach (var (testCase, workItem) in file.OrderByDescending(c => c.TestCase.Scenario.Location.Line))
                    Rewrite(editor, testCase, workItem);
                editor.Save();
            }

        if (pull.EnableCreatingNewLocalTestCases)
        {
            var linkedIds = allTestCases.Select(tc => tc.TestCaseId).OfType<int>().ToHashSet();
            // Every Test Case id in the project, minus the linked ones, fetched as work items.
            foreach (var workItem in _connection.GetWorkItems(_connection.QueryWorkItemIds(TestCasesQuery).Where(id => !linkedIds.Contains(id))))
            {
                var path = GetNewFilePath(workItem);
                if (!dryRun && !disableLocalChanges)
                    _fileSystem.File.WriteAllText(path, string.Join(Environment.NewLine, GetNewFeatureFile(workItem)) + Environment.NewLine);
                // Reported as "created" even in a dry run. The path is shown relative to the base
                // folder with forward slashes.
                Report($"Test Case #{workItem.Id}", "created", $" ({_fileSystem.Path.GetRelativePath(config.BaseFolder, path).Replace('\\', '/')})");
            }
        }

        // The summary lists all four outcomes, zeros included. Errors traced above do not change
        // the Success result.
        _tracer.Log("Pull: " + string.Join(", ", counts.Select(c => $"{c.Value} {c.Key}")) + ".", TraceHighlight.Success);
        return CommandResult.Success;
    }

    /// <summary>
    /// Rewrites the steps (those after the Background's), the name and the tags other than link
    /// tags of the scenario from the Test Case, from the bottom up; the Examples stay.
    /// </summary>
    private static void Rewrite(FeatureFileEditor editor, LocalTestCase testCase, WorkItem workItem)
    {
        var scenario = testCase.Scenario;
        var scenarioLine = scenario.Location.Line;
        // The new title and tag lines reuse the scenario's own indent.
        var scenarioIndent = FeatureFileEditor.GetIndent(editor.GetLine(scenarioLine));
        // The feature's language decides which step keywords ToStepLines recognises, and so
        // whether a step needs a '*'.
        var dialect = new GherkinDialectProvider().GetDialect(testCase.Feature.Language, null);

        var firstStep = scenario.Steps.FirstOrDefault();
        // Without steps, the step indent is the scenario indent plus two spaces.
        var stepIndent = firstStep == null ? scenarioIndent + "  " : FeatureFileEditor.GetIndent(editor.GetLine(firstStep.Location.Line));
        var names = TestCaseFormat.GetParameterNames(workItem);
        // GetFields puts the Background's steps first, so the Test Case's first N steps, N being
        // the Background step count, are skipped here.
        var stepLines = TestCaseFormat.GetSteps(workItem).Skip(testCase.Background?.Steps.Count() ?? 0)
            .SelectMany(s => TestCaseFormat.ToStepLines(s, stepIndent, names, dialect)).ToList();
        if (firstStep == null)
        {
            var afterDescription = scenarioLine + 1 + (string.IsNullOrEmpty(scenario.Description) ? 0 : scenario.Description.Split('\n').Length);
            // The end is passed one below the start, so no existing line is covered.
            editor.ReplaceLines(afterDescription, afterDescription - 1, stepLines);
        }
        else
            editor.ReplaceLines(firstStep.Location.Line, GetLastLine(editor, scenario.Steps.Last()), stepLines);

        // Steps are replaced before the title and tags, which all lie at or above the scenario
        // line, so their line numbers are still those of the parse.
        var title = workItem.GetField(TestCaseFormat.Title) ?? "";
        if (title != scenario.Name)
            editor.ReplaceLines(scenarioLine, scenarioLine, [$"{scenarioIndent}{scenario.Keyword}: {title}"]);

        // Tags the feature or its rule already carry are left off the scenario, compared without
        // case.
        var inherited = testCase.Feature.Tags.Concat(testCase.Rule?.Tags ?? []).Select(t => t.Name.TrimStart('@')).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var tags = TestCaseFormat.GetTags(workItem).Where(t => !inherited.Contains(t) && !LocalTestCase.IsLinkTag("@" + t)).Select(t => "@" + t).ToList();
        // Compared as sets ignoring case, so a change in tag order alone causes no rewrite.
        if (!tags.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(scenario.Tags.Select(t => t.Name).Where(t => !LocalTestCase.IsLinkTag(t))))
        {
            // Tag lines are deleted from the bottom up. The descending list's last entry is the
            // topmost tag line, or the scenario line when there are no tags. One line is inserted
            // there, holding the link tags first, then the others.
            var tagLines = scenario.Tags.Select(t => t.Location.Line).Distinct().OrderDescending().ToList();
            foreach (var line in tagLines)
                editor.ReplaceLines(line, line, []);
            var tagLine = tagLines.LastOrDefault(scenarioLine);
            editor.ReplaceLines(tagLine, tagLine - 1, [scenarioIndent + string.Join(" ", testCase.Links.Select(l => l.Tag.Name).Concat(tags))]);
        }
    }

    private static int GetLastLine(FeatureFileEditor editor, Step step)
    {
        // Returns the last file line a step occupies: the last table row, or the closing delimiter
        // of a doc string, found by scanning down from the line after the opening one.
        if (step.Argument is DataTable table)
            return table.Rows.Last().Location.Line;
        if (step.Argument is not DocString docString)
            return step.Location.Line;
        var line = docString.Location.Line + 1;
        while (!editor.GetLine(line).TrimStart().StartsWith(docString.Delimiter))
            line++;
        return line;
    }

    /// <summary>In the base folder, named after the title; the id is added when that file exists.</summary>
    private string GetNewFilePath(WorkItem workItem)
    {
        // Path separators, other characters invalid in Windows file names, and control characters
        // become '_'. An empty result falls back to "TestCase".
        var name = Regex.Replace(workItem.GetField(TestCaseFormat.Title) ?? "", @"[\\/:*?""<>|\x00-\x1f]", "_").Trim();
        var path = _fileSystem.Path.Combine(_settings.Configuration.BaseFolder, (name == "" ? "TestCase" : name) + ".feature");
        // If that file exists, the id goes before the extension. For example, with Login.feature
        // present, Test Case 42 gets Login.42.feature.
        return _fileSystem.File.Exists(path) ? _fileSystem.Path.ChangeExtension(path, $"{workItem.Id}.feature") : path;
    }

    /// <summary>
    /// Lines of a new feature file. Its tag line starts with the link tag, followed by the Test
    /// Case's tags. Parameters make it a Scenario Outline whose Examples hold the parameter names
    /// as header and the data rows below. Default-dialect steps are indented four spaces, table
    /// rows six.
    /// </summary>
    private static IEnumerable<string> GetNewFeatureFile(WorkItem workItem)
    {
        var title = workItem.GetField(TestCaseFormat.Title) ?? "";
        var names = TestCaseFormat.GetParameterNames(workItem);
        yield return $"Feature: {title}";
        yield return "";
        yield return "  " + string.Join(" ", TestCaseFormat.GetTags(workItem).Select(t => "@" + t).Prepend($"@{LocalTestCase.TestCaseLinkPrefix}:{workItem.Id}"));
        yield return $"  {(names.Count > 0 ? "Scenario Outline" : "Scenario")}: {title}";
        foreach (var line in TestCaseFormat.GetSteps(workItem).SelectMany(s => TestCaseFormat.ToStepLines(s, "    ", names, new GherkinDialectProvider().DefaultDialect)))
            yield return line;
        if (names.Count == 0)
            yield break;
        yield return "";
        yield return "    Examples:";
        foreach (var line in TestCaseFormat.FormatTable([names, .. TestCaseFormat.GetParameterRows(workItem, names)]))
            yield return "      " + line;
    }
}
