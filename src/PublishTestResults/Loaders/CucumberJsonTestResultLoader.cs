/*
 * Turns a Cucumber JSON report into a LocalTestRun with one result per scenario, named after the
 * scenario and its feature. The results of before hooks, steps and after hooks are collected per
 * element. A background's results are held and put in front of the next scenario only.
 */
using Newtonsoft.Json.Linq;

namespace SpecSync.PublishTestResults.Loaders;

#nullable enable

/// <summary>
/// Reads a Cucumber JSON report: the scenarios of the features, each with the results of its
/// hooks and steps (and of the background before it); durations are in nanoseconds.
/// </summary>
public class CucumberJsonTestResultLoader : ITestResultLoader
{
    public string ServiceDescription => "CucumberJson: Cucumber JSON result file (.json)";

    public bool CanProcess(string filePath) => Path.GetExtension(filePath).Equals(".json", StringComparison.OrdinalIgnoreCase);

    public LocalTestRun Load(string filePath)
    {
        var run = new LocalTestRun();
        foreach (var feature in JArray.Parse(File.ReadAllText(filePath)))
        {
            var backgroundSteps = new List<JToken>();
            foreach (var element in feature["elements"] ?? new JArray())
            {
                var steps = new[] { "before", "steps", "after" }.SelectMany(p => element[p] ?? new JArray())
                    .Select(s => s["result"]).OfType<JToken>().ToList();
                if ((string?)element["type"] == "background")
                {
                    backgroundSteps = steps;
                    continue;
                }
                steps.InsertRange(0, backgroundSteps);
                backgroundSteps = new();
                // Any failed or ambiguous result makes the scenario Failed. All passed makes it
                // Passed, which includes the case of no steps. Anything else, such as skipped or
                // pending, gives NotExecuted. Durations are in nanoseconds and a tick is 100 ns,
                // so 2,500,000,000 ns become 25,000,000 ticks, or 2.5 s. The first error message
                // found is kept.
                var statuses = steps.Select(s => (string?)s["status"]).ToList();
                run.Results.Add(new LocalTestResult
                {
                    FeatureName = (string?)feature["name"],
                    TestName = (string?)element["name"] ?? "",
                    Outcome = statuses.Any(s => s is "failed" or "ambiguous") ? "Failed"
                        : statuses.All(s => s == "passed") ? "Passed" : "NotExecuted",
                    Duration = TimeSpan.FromTicks(steps.Sum(s => (long?)s["duration"] ?? 0) / 100),
                    ErrorMessage = steps.Select(s => (string?)s["error_message"]).FirstOrDefault(m => m != null)
                });
            }
        }
        return run;
    }
}
