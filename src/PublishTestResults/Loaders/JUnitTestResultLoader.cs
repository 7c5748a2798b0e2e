/*
 * Turns a JUnit XML file into a LocalTestRun. Every testcase element at or below the root becomes
 * one result: a failure or error child gives Failed, a skipped child gives NotExecuted, and
 * anything else gives Passed. CanProcess checks only the .xml extension.
 */
using System.Globalization;
using System.Xml.Linq;

namespace SpecSync.PublishTestResults.Loaders;

#nullable enable

/// <summary>
/// Reads a JUnit XML file: the <c>testcase</c> elements, with the <c>classname</c> as the feature.
/// </summary>
public class JUnitTestResultLoader : ITestResultLoader
{
    public string ServiceDescription => "JUNIT: JUnit XML result file (.xml)";

    public bool CanProcess(string filePath) => Path.GetExtension(filePath).Equals(".xml", StringComparison.OrdinalIgnoreCase);

    public LocalTestRun Load(string filePath)
    {
        var root = XDocument.Load(filePath).Root!;
        return new LocalTestRun
        {
            Name = (string?)root.Attribute("name"),
            Results = root.DescendantsAndSelf("testcase").Select(t =>
            {
                // An error element also counts as a failure; when both are present, the failure
                // element is the one whose message is taken.
                var failure = t.Element("failure") ?? t.Element("error");
                // The time attribute is read as invariant-culture seconds, so '1.5' gives 1.5 s
                // and a missing or unparsable value gives zero. When the failure has no message
                // attribute, its element text is used.
                return new LocalTestResult
                {
                    FeatureName = (string?)t.Attribute("classname"),
                    TestName = (string?)t.Attribute("name") ?? "",
                    Outcome = failure != null ? "Failed" : t.Element("skipped") != null ? "NotExecuted" : "Passed",
                    Duration = double.TryParse((string?)t.Attribute("time"), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
                        ? TimeSpan.FromSeconds(seconds) : TimeSpan.Zero,
                    ErrorMessage = failure == null ? null : (string?)failure.Attribute("message") ?? failure.Value
                };
            }).ToList()
        };
    }
}
