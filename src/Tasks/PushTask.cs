/*
 * Sends local scenarios to the server as Test Cases. Each read scenario is handled on its own, and
 * a SpecSyncException fails only that scenario. Unlinked scenarios get a new Test Case. Linked
 * ones are compared by field hash and updated when they differ. The link tags of newly created
 * Test Cases are written into the feature files only after the whole loop, per file and bottom-up.
 */
using SpecSync.Integration;
using SpecSync.IO;
using SpecSync.Synchronization;
using SpecSync.Synchronization.Hashing;
using SpecSync.Tracing;

namespace SpecSync.Tasks;

#nullable enable

/// <summary>
/// push: a new scenario gets a new Test Case and its <c>@tc:id</c> tag, a linked scenario whose
/// Test Case differs updates it.
/// </summary>
public class PushTask
{
    private static readonly string[] _outcomes = ["created", "updated", "up to date", "skipped", "failed"];

    private readonly ISyncSettings _settings;
    private readonly ISpecSyncTracer _tracer;
    private readonly IFileSystem _fileSystem;
    private readonly ITestCaseSyncHashCalculator _hashCalculator;
    private readonly IRemoteConnection _connection;
    private readonly LocalTestCaseReader _reader;

    public PushTask(ISyncSettings settings, ISpecSyncTracer tracer, IFileSystem fileSystem, ITestCaseSyncHashCalculator hashCalculator, IRemoteConnection connection, LocalTestCaseReader reader)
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
        var dryRun = config.ToolSettings.DryRun;
        var testCases = _reader.Read();
        // Every linked id is fetched once, up front.
        var workItems = _connection.GetWorkItems(testCases.Select(tc => tc.TestCaseId).OfType<int>().Distinct()).ToDictionary(w => w.Id);
        var newLinks = new List<(LocalTestCase TestCase, int Id)>();
        var counts = _outcomes.ToDictionary(o => o, _ => 0);
        // Counts and logs one outcome. The failure paths count "failed" themselves and log through
        // TraceError instead.
        void Report(LocalTestCase testCase, string outcome, string detail = "")
        {
            counts[outcome]++;
            _tracer.Log($"  {testCase}: {outcome}{detail}");
        }

        _tracer.Log(dryRun ? "Pushing scenarios (dry run, nothing is changed):" : "Pushing scenarios:");
        foreach (var testCase in testCases)
        {
            try
            {
                var fields = TestCaseFormat.GetFields(testCase);
                if (testCase.TestCaseId is not { } id)
                {
                    // Creating would require writing the new link tag into the feature file, so an
                    // unlinked scenario is skipped while local changes are disabled.
                    if (config.Synchronization.DisableLocalChanges)
                    {
                        _tracer.TraceWarning(WarningCode.LocalTestCaseSkipped, $"{testCase}: not linked, local changes are disabled.");
                        Report(testCase, "skipped");
                        continue;
                    }
                    var newId = dryRun ? 0 : _connection.CreateWorkItem(TestCaseFormat.WorkItemType, fields).Id;
                    newLinks.Add((testCase, newId));
                    Report(testCase, "created", dryRun ? "" : $" (Test Case #{newId})");
                }
                else if (!workItems.TryGetValue(id, out var workItem))
                {
                    _tracer.TraceError($"{testCase}: the linked Test Case #{id} does not exist.");
                    counts["failed"]++;
                }
                else if (!config.ToolSettings.ForceUpdate && TestCaseFormat.IsUpToDate(_hashCalculator, workItem, fields))
                    Report(testCase, "up to date");
                else if (!config.Synchronization.EnableUpdatingExistingTestCases)
                    Report(testCase, "skipped", " (updating Test Cases is disabled)");
                else
                {
                    if (!dryRun)
                        _connection.UpdateWorkItem(id, fields);
                    Report(testCase, "updated", $" (Test Case #{id})");
                }
            }
            catch (SpecSyncException ex)
            {
                _tracer.TraceError($"{testCase}: {ex.Message}");
                counts["failed"]++;
            }
        }

        // Descending line order keeps the parsed positions valid for the tags added above. Each
        // file is saved once.
        if (!dryRun)
            foreach (var file in newLinks.GroupBy(l => l.TestCase.FilePath))
            {
                var editor = new FeatureFileEditor(_fileSystem, file.Key);
                foreach (var (testCase, id) in file.OrderByDescending(l => l.TestCase.Scenario.Location.Line))
                    editor.AddTag(testCase, $"@{LocalTestCase.TestCaseLinkPrefix}:{id}");
                editor.Save();
            }

        // A failure only changes the summary highlight; the result is still Success.
        _tracer.Log("Push: " + string.Join(", ", counts.Select(c => $"{c.Value} {c.Key}")) + ".", counts["failed"] > 0 ? TraceHighlight.Failed : TraceHighlight.Success);
        return CommandResult.Success;
    }
}
