/*
 * Rewrites scenario link tags so they point at cloned work items. A CSV mapping, when configured,
 * covers any link prefix and takes precedence. Test Case links the file does not map are resolved
 * on the server through "cloned to" relations, optionally narrowed to the destination plan of one
 * clone operation. Every planned replacement is logged, then each file is edited at the exact tag
 * positions, from the end backwards. The file is saved only outside a dry run.
 */
using SpecSync.Configuration;
using SpecSync.Integration;
using SpecSync.IO;
using SpecSync.Synchronization;
using SpecSync.Tracing;

namespace SpecSync.Tasks;

#nullable enable

/// <summary>
/// Moves the link tags of the scenarios to the clones of the linked work items: Test Cases to
/// their clones (of <c>reLink/cloneOpId</c>, or found through the clone links), any link tag by
/// <c>reLink/workItemClonesFile</c>.
/// </summary>
public class ReLinkTask
{
    /// <summary>
    /// Only clone relations whose comment starts with this text, compared without case, count as
    /// clones.
    /// </summary>
    private const string CloneLinkComment = "Cloned in clone operation";

    private readonly ISyncSettings _settings;
    private readonly ISpecSyncTracer _tracer;
    private readonly IFileSystem _fileSystem;
    private readonly IRemoteConnection _connection;
    private readonly LocalTestCaseReader _localTestCaseReader;

    public ReLinkTask(ISyncSettings settings, ISpecSyncTracer tracer, IFileSystem fileSystem, IRemoteConnection connection, LocalTestCaseReader localTestCaseReader)
    {
        _settings = settings;
        _tracer = tracer;
        _fileSystem = fileSystem;
        _connection = connection;
        _localTestCaseReader = localTestCaseReader;
    }

    public CommandResult Execute()
    {
        var config = _settings.Configuration;
        var workItemClones = config.ReLink.WorkItemClonesFile == null ? new() : ReadWorkItemClones(config.ReLink.WorkItemClonesFile);
        // Scenarios without any link tag cannot be re-linked and are not counted in the summary.
        var testCases = _localTestCaseReader.Read().Where(tc => tc.Links.Any()).ToList();
        static bool IsTestCaseLink(string prefix) => prefix.Equals(LocalTestCase.TestCaseLinkPrefix, StringComparison.OrdinalIgnoreCase);
        // Ids already mapped by the clones file are not looked up on the server.
        var testCaseIds = testCases.SelectMany(tc => tc.Links).Where(l => IsTestCaseLink(l.Prefix) && !workItemClones.ContainsKey(l.Id))
            .Select(l => l.Id).Distinct().ToList();
        var testCaseClones = GetTestCaseClones(testCaseIds, config.ReLink.CloneOpId);
        // The clones file is consulted first, for any prefix. Server-found clones apply only to
        // the Test Case prefix, matched without case.
        int? CloneOf(string prefix, int id) =>
            workItemClones.TryGetValue(id, out var clone) || (IsTestCaseLink(prefix) && testCaseClones.TryGetValue(id, out clone)) ? clone : null;

        var changes = new List<(LocalTestCase TestCase, Gherkin.Ast.Tag Tag, string NewTag)>();
        var reLinkedScenarioCount = 0;
        foreach (var testCase in testCases)
        {
            var scenarioChanges = testCase.Links.Where(l => CloneOf(l.Prefix, l.Id) != null)
                .Select(l => (testCase, l.Tag, NewTag: $"@{l.Prefix}:{CloneOf(l.Prefix, l.Id)}")).ToList();
            if (scenarioChanges.Count == 0)
                continue;
            _tracer.Log($"{testCase}: {string.Join(", ", scenarioChanges.Select(c => $"{c.Tag.Name} -> {c.NewTag}"))}");
            changes.AddRange(scenarioChanges);
            reLinkedScenarioCount++;
        }

        foreach (var fileChanges in changes.GroupBy(c => c.TestCase.FilePath))
        {
            var editor = new FeatureFileEditor(_fileSystem, fileChanges.Key);
            // Edits run from the last tag backwards, by line then column, so a replacement of a
            // different length does not shift tags still to be replaced on the same line.
            foreach (var change in fileChanges.OrderByDescending(c => c.Tag.Location.Line).ThenByDescending(c => c.Tag.Location.Column))
                editor.ReplaceAt(change.Tag.Location.Line, change.Tag.Location.Column, change.Tag.Name, change.NewTag);
            if (!config.ToolSettings.DryRun)
                editor.Save();
        }

        // Counts tags, not scenarios, for the re-linked part; the second figure is the linked
        // scenarios that had no tag to change.
        _tracer.Log($"{changes.Count} link tag(s) re-linked{(config.ToolSettings.DryRun ? " (dry run, no file changed)" : "")}, {testCases.Count - reLinkedScenarioCount} linked scenario(s) left as they were.",
            TraceHighlight.Success);
        return CommandResult.Success;
    }

    /// <summary>
    /// The one clone of each Test Case: among the work items its clone links point to, the one in
    /// the destination plan of the clone operation when given. Several clones leave it as it is.
    /// </summary>
    private Dictionary<int, int> GetTestCaseClones(List<int> testCaseIds, int? cloneOpId)
    {
        HashSet<int>? destinationTestCaseIds = null;
        if (cloneOpId != null)
        {
            // A given but unknown clone operation aborts the whole task.
            var cloneOperation = _connection.GetCloneOperation(cloneOpId.Value)
                ?? throw new SpecSyncException($"The clone operation {cloneOpId} does not exist in project '{_connection.ProjectName}'.");
            var planId = cloneOperation.DestinationPlanId;
            // Every Test Case id that has a test point in any suite of the destination plan.
            destinationTestCaseIds = _connection.GetTestSuites(planId)
                .SelectMany(s => _connection.GetTestPoints(planId, s.Id)).Select(p => p.TestCaseId).ToHashSet();
            _tracer.LogVerbose($"Clone operation {cloneOperation.Id}: plan {cloneOperation.SourcePlanId} to plan {planId} ({destinationTestCaseIds.Count} Test Case(s)).");
        }

        var result = new Dictionary<int, int>();
        foreach (var workItem in _connection.GetWorkItems(testCaseIds, includeRelations: true))
        {
            var clones = workItem.Relations
                .Where(r => r.Rel == WorkItemRelation.ClonedTo && r.TargetId != null &&
                            r.Attributes.TryGetValue("comment", out var comment) && comment?.ToString()?.StartsWith(CloneLinkComment, StringComparison.OrdinalIgnoreCase) == true)
                .Select(r => r.TargetId!.Value)
                .Where(id => destinationTestCaseIds == null || destinationTestCaseIds.Contains(id))
                .Distinct().ToList();
            // Only a single clone is mapped. Several clones give a warning, and none gives a
            // verbose note; either way, those scenarios keep their link.
            if (clones.Count == 1)
                result[workItem.Id] = clones[0];
            else if (clones.Count > 1)
                _tracer.TraceWarning(WarningCode.MultipleClones,
                    $"Test Case #{workItem.Id} has several clones ({string.Join(", ", clones.Select(id => "#" + id))}); its scenarios stay linked to it." +
                    (cloneOpId == null ? " Choose the clone operation with --cloneOpId." : ""));
            else
                _tracer.LogVerbose($"Test Case #{workItem.Id} has no clone{(cloneOpId == null ? "" : $" in clone operation {cloneOpId}")}.");
        }
        return result;
    }

    /// <summary>The <c>source</c> to <c>target</c> work item ids of a CSV file.</summary>
    private Dictionary<int, int> ReadWorkItemClones(string filePath)
    {
        if (!_fileSystem.File.Exists(filePath))
            throw new SpecSyncConfigurationException($"The work item clones file '{filePath}' does not exist.");
        // Blank lines are dropped before rows are numbered. Cells are split on ',' or ';', with
        // spaces and double quotes trimmed.
        var rows = _fileSystem.File.ReadAllLines(filePath).Where(l => !string.IsNullOrWhiteSpace(l))
            .Select(l => l.Split(',', ';').Select(v => v.Trim().Trim('"').Trim()).ToList()).ToList();
        var header = rows.FirstOrDefault() ?? [];
        var sourceColumn = header.FindIndex(h => h.Equals("source", StringComparison.OrdinalIgnoreCase));
        var targetColumn = header.FindIndex(h => h.Equals("target", StringComparison.OrdinalIgnoreCase));
        if (sourceColumn < 0 || targetColumn < 0)
            throw new SpecSyncConfigurationException($"The work item clones file '{filePath}' must have a 'source' and a 'target' column.");

        var clones = new Dictionary<int, int>();
        // Every non-blank line after the header must give integer source and target cells, or the
        // file is rejected. The row number reported counts non-blank lines with the header as row
        // 1. A repeated source keeps its last target. For example, "source;target" then "101;205"
        // gives {101: 205}.
        foreach (var (row, index) in rows.Select((r, i) => (r, i)).Skip(1))
        {
            if (row.Count <= Math.Max(sourceColumn, targetColumn) || !int.TryParse(row[sourceColumn], out var source) || !int.TryParse(row[targetColumn], out var target))
                throw new SpecSyncConfigurationException($"The work item clones file '{filePath}' has an invalid row {index + 1}: '{string.Join(",", row)}'.");
            clones[source] = target;
        }
        _tracer.LogVerbose($"{clones.Count} work item clone(s) read from '{filePath}'.");
        return clones;
    }
}
