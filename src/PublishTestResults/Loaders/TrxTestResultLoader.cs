/*
 * Turns a VSTest TRX file into a LocalTestRun. It first indexes the TestMethod element of each
 * UnitTest definition by its id. It then walks the UnitTestResult elements under Results and joins
 * each one to its definition by testId, which gives the class and method name. GetOutcome folds
 * the many TRX outcomes into the four Azure DevOps outcomes.
 */
using System.Xml.Linq;

namespace SpecSync.PublishTestResults.Loaders;

#nullable enable

/// <summary>
/// Reads a VSTest result file: the <c>UnitTestResult</c> elements, named by the test method and
/// its class.
/// </summary>
public class TrxTestResultLoader : ITestResultLoader
{
    /// <summary>
    /// Every element lookup is qualified with this namespace, so elements in any other namespace
    /// are not found and yield no results.
    /// </summary>
    private static readonly XNamespace Ns = "http://microsoft.com/schemas/VisualStudio/TeamTest/2010";

    public string ServiceDescription => "TRX: VSTest result file (.trx)";

    public bool CanProcess(string filePath) => Path.GetExtension(filePath).Equals(".trx", StringComparison.OrdinalIgnoreCase);

    public LocalTestRun Load(string filePath)
    {
        var root = XDocument.Load(filePath).Root!;
        // ToDictionary throws on a duplicate id, and UnitTest elements without an id all share the
        // empty key.
        var methods = root.Descendants(Ns + "UnitTest")
            .ToDictionary(t => (string?)t.Attribute("id") ?? "", t => t.Element(Ns + "TestMethod"));
        return new LocalTestRun
        {
            Name = (string?)root.Attribute("name"),
            Results = root.Elements(Ns + "Results").Elements(Ns + "UnitTestResult").Select(r =>
            {
                // A result whose testId has no definition gets a null method, so its feature name
                // is null and its test name falls back to the result's own testName attribute.
                var method = methods.GetValueOrDefault((string?)r.Attribute("testId") ?? "");
                return new LocalTestResult
                {
                    FeatureName = (string?)method?.Attribute("className"),
                    TestName = (string?)method?.Attribute("name") ?? (string?)r.Attribute("testName") ?? "",
                    Outcome = GetOutcome((string?)r.Attribute("outcome")),
                    Duration = TimeSpan.TryParse((string?)r.Attribute("duration"), out var duration) ? duration : TimeSpan.Zero,
                    ErrorMessage = (string?)r.Element(Ns + "Output")?.Element(Ns + "ErrorInfo")?.Element(Ns + "Message")
                };
            }).ToList()
        };
    }

    /// <summary>
    /// Any unlisted outcome, a missing one included, becomes Inconclusive. For example, 'Timeout'
    /// maps to Failed and 'Disconnected' maps to NotExecuted.
    /// </summary>
    private static string GetOutcome(string? outcome) => outcome switch
    {
        "Passed" or "PassedButRunAborted" or "Completed" or "Warning" => "Passed",
        "Failed" or "Error" or "Timeout" or "Aborted" => "Failed",
        "NotExecuted" or "NotRunnable" or "Disconnected" => "NotExecuted",
        _ => "Inconclusive"
    };
}
