/*
 * Tests the publish-test-results command end to end against the Azure DevOps stub, and unit-tests
 * the result loaders and the matching of results to scenarios. CreateProject seeds the stub with
 * Data and writes a feature file whose tags link scenarios to Test Cases 101 to 103, plus TRX and
 * JUnit result files. After a run, the stub's in-memory data is read under a lock on it. The exit
 * codes the tests expect are 0 on success, 5 for warnings and 100 for configuration errors.
 */
using SpecSync.PublishTestResults.Loaders;
using SpecSync.Stubs.AzureDevOps;
using SpecSync.Tasks.PublishTestResults;
using Xunit;

namespace SpecSync.Tests;

public class PublishTestResultsTests
{
    /// <summary>
    /// The two SubtractTwoNumbers results are the rows of one outline, taking 250 ms each; one row
    /// passes and one fails.
    /// </summary>
    private const string Trx = """
        <?xml version="1.0" encoding="utf-8"?>
        <TestRun id="1" name="me@HOST 2024-05-01 10:00:00" xmlns="http://microsoft.com/schemas/VisualStudio/TeamTest/2010">
          <Results>
            <UnitTestResult testId="t1" testName="AddTwoNumbers" duration="00:00:01.5000000" outcome="Passed" />
            <UnitTestResult testId="t2" testName="SubtractTwoNumbers(a: 1)" duration="00:00:00.2500000" outcome="Passed" />
            <UnitTestResult testId="t3" testName="SubtractTwoNumbers(a: 2)" duration="00:00:00.2500000" outcome="Failed">
              <Output><ErrorInfo><Message>Expected 0 but was 1</Message></ErrorInfo></Output>
            </UnitTestResult>
          </Results>
          <TestDefinitions>
            <UnitTest name="AddTwoNumbers" id="t1"><TestMethod className="Calc.Features.CalculatorFeature, Calc" name="AddTwoNumbers" /></UnitTest>
            <UnitTest name="SubtractTwoNumbers(a: 1)" id="t2"><TestMethod className="Calc.Features.CalculatorFeature, Calc" name="SubtractTwoNumbers" /></UnitTest>
            <UnitTest name="SubtractTwoNumbers(a: 2)" id="t3"><TestMethod className="Calc.Features.CalculatorFeature, Calc" name="SubtractTwoNumbers" /></UnitTest>
          </TestDefinitions>
        </TestRun>
        """;

    /// <summary>
    /// The JUnit times are in seconds; the skipped case has no time and is expected as NotExecuted
    /// with 0 ms.
    /// </summary>
    private const string JUnit = """
        <testsuites name="Calc tests">
          <testsuite name="Calculator">
            <testcase classname="Calculator" name="Add two numbers" time="1.5" />
            <testcase classname="Calculator" name="Subtract two numbers" time="0.5"><failure message="Expected 0 but was 1">stack</failure></testcase>
            <testcase classname="Calculator" name="Divide by zero"><skipped /></testcase>
          </testsuite>
        </testsuites>
        """;

    /// <summary>
    /// The durations are in nanoseconds, so 500000000 is 500 ms. The expected results count the
    /// background's 500 ms with the following scenario (500 + 1000 = 1500 for Add) but not with
    /// Subtract, which stays at 500. The undefined step gives NotExecuted.
    /// </summary>
    private const string CucumberJson = """
        [ { "name": "Calculator", "elements": [
            { "type": "background", "name": "", "steps": [ { "result": { "status": "passed", "duration": 500000000 } } ] },
            { "type": "scenario", "name": "Add two numbers", "steps": [ { "result": { "status": "passed", "duration": 1000000000 } } ] },
            { "type": "scenario", "name": "Subtract two numbers", "steps": [
                { "result": { "status": "failed", "duration": 500000000, "error_message": "Expected 0 but was 1" } },
                { "result": { "status": "skipped" } } ] },
            { "type": "scenario", "name": "Divide by zero", "steps": [ { "result": { "status": "undefined" } } ] } ] } ]
        """;

    private const string Feature = """
        Feature: Calculator

        @tc:101
        Scenario: Add two numbers
            When I add 1 and 2

        @tc:102
        Scenario Outline: Subtract two numbers
            When I subtract <a>
        Examples:
            | a |
            | 1 |
            | 2 |

        @tc:103
        Scenario: Divide by zero
            When I divide by 0
        """;

    /// <summary>"My Suite" (Test Cases 101, 102) below "Parent" in "My Plan"; two configurations.</summary>
    private const string Data = """
        "testPlans": [{ "id": 1, "name": "My Plan" }],
        "testSuites": [{ "id": 10, "name": "My Plan", "planId": 1 }, { "id": 11, "name": "Parent", "planId": 1, "parentSuiteId": 10 },
            { "id": 12, "name": "My Suite", "planId": 1, "parentSuiteId": 11, "testCaseIds": [101, 102] }],
        "testConfigurations": [{ "id": 1, "name": "Windows 10" }, { "id": 2, "name": "Linux" }]
        """;

    /// <summary>
    /// The stub is handed out so the caller disposes it along with the folder. Test Case 103 is in
    /// no suite of Data.
    /// </summary>
    private static TempFolder CreateProject(out AdoStub stub)
    {
        var folder = new TempFolder();
        stub = new AdoStub(folder, Data);
        folder.Write("specsync.json", stub.Config());
        folder.Write("Features/calc.feature", Feature);
        folder.Write("result.trx", Trx);
        folder.Write("result.xml", JUnit);
        return folder;
    }

    /// <summary>
    /// Single throws unless the stub holds exactly one point of suite 12 for this case and
    /// configuration.
    /// </summary>
    private static int PointId(AdoData data, int testCaseId, int configurationId) =>
        data.TestPoints.Single(p => p.SuiteId == 12 && p.TestCaseId == testCaseId && p.ConfigurationId == configurationId).Id;

    [Fact]
    public void Publishes_a_trx_file_as_a_completed_run_on_the_test_points_of_the_linked_test_cases()
    {
        using var folder = CreateProject(out var stub);
        using var _ = stub;
        folder.Write("log.txt", "log");

        var (exitCode, output) = Cli.Run(folder.Path, ["publish-test-results", "-r", "result.trx", "--testSuite", "My Suite",
            "--testConfiguration", "Windows 10", "--runName", "Nightly", "--attachFile", "log.txt", "--testResultComment", "by CI"]);

        Assert.Equal(0, exitCode);
        // Only 101 and 102 are in My Suite, so the run has 2 results, with the two outline rows
        // merged into one result for 102.
        Assert.Contains("Test run #1 'Nightly' published with 2 result(s) (Passed: 1, Failed: 1)", output);
        var data = stub.Server.Data;
        lock (data)
        {
            var run = Assert.Single(data.TestRuns);
            Assert.Equal(("Nightly", "Completed", 1), (run.Name, run.State, run.PlanId));
            // For 102, the two rows combine as Failed with 250 + 250 = 500 ms and the failing
            // row's message; both points are for configuration 1, and every result carries the
            // comment.
            Assert.Equal(
                [(PointId(data, 101, 1), 101, "Passed", 1500d, null, "by CI"), (PointId(data, 102, 1), 102, "Failed", 500d, "Expected 0 but was 1", "by CI")],
                run.Results.Select(r => (r.TestPointId, r.TestCaseId, r.Outcome, r.DurationInMs, r.ErrorMessage, r.Comment)));
            // The result file itself is attached first, followed by the file from --attachFile.
            Assert.Equal(["result.trx", "log.txt"], run.Attachments.Select(a => a.FileName));
        }
    }

    [Fact]
    public void A_hierarchy_takes_the_suites_below_it_and_a_linked_test_case_without_a_point_is_a_warning()
    {
        using var folder = CreateProject(out var stub);
        using var _ = stub;

        // The hierarchy Parent covers My Suite below it, "#2" picks the configuration with id 2
        // (Linux), and the dry run creates nothing. With no --runName given, the run name comes
        // from the JUnit testsuites element.
        var (exitCode, output) = Cli.Run(folder.Path, ["publish-test-results", "-r", "result.xml", "-f", "junit",
            "--hierarchy", "Parent", "-c", "#2", "--dryRun"]);

        // The missing point for 103 is only a warning, so the exit code is 5 and the skipped
        // result is left out of the count.
        Assert.Equal(5, exitCode);
        Assert.Contains("Add two numbers -> Test Case #101: Passed", output);
        Assert.Contains("Subtract two numbers -> Test Case #102: Failed", output);
        Assert.Contains("Test Case #103 has no test point for the configuration 'Linux'", output);
        Assert.Contains("Dry run: the test run 'Calc tests' with 2 result(s) (Passed: 1, Failed: 1) was not created.", output);
        lock (stub.Server.Data)
            Assert.Empty(stub.Server.Data.TestRuns);
    }

    /// <summary>
    /// Each case's '|'-separated arguments are appended after "-r result.trx". "#12" names a suite
    /// by id. Because My Suite has points for both configurations, omitting -c is an error.
    /// </summary>
    [Theory]
    [InlineData("--testPlan|My Plan", "No test suite to publish the results to is specified")]
    [InlineData("--testSuite|Nope", "The test suite 'Nope' was not found.")]
    [InlineData("--testSuite|My Suite|--testPlan|#9", "The test plan '#9' was not found.")]
    [InlineData("--testSuite|#12", "The test points of the target suites use several test configurations (Windows 10, Linux)")]
    [InlineData("--testSuite|My Suite|-c|Mac", "The test configuration 'Mac' was not found. The configurations are: Windows 10, Linux.")]
    [InlineData("--testSuite|My Suite|-f|nunit", "The test result format 'nunit' is unknown. The available formats are: TRX, JUNIT, CucumberJson.")]
    [InlineData("--testSuite|My Suite|-r|missing.trx", "missing.trx' does not exist.")]
    public void Target_configuration_and_format_resolution_errors_are_configuration_errors(string args, string message)
    {
        using var folder = CreateProject(out var stub);
        using var _ = stub;

        var (exitCode, output) = Cli.Run(folder.Path, ["publish-test-results", "-r", "result.trx", .. args.Split('|')]);

        Assert.Equal(100, exitCode);
        Assert.Contains(message, output);
    }

    /// <summary>
    /// Each expected line is feature|test|outcome|milliseconds|error, with the results joined by
    /// ';'. For TRX, the feature is the class name and the test is the TestMethod name, so the
    /// arguments in testName are dropped. The CucumberJson file is expected to give a null run
    /// name.
    /// </summary>
    [Theory]
    [InlineData("result.trx", Trx, "me@HOST 2024-05-01 10:00:00", "Calc.Features.CalculatorFeature, Calc|AddTwoNumbers|Passed|1500|;Calc.Features.CalculatorFeature, Calc|SubtractTwoNumbers|Passed|250|;Calc.Features.CalculatorFeature, Calc|SubtractTwoNumbers|Failed|250|Expected 0 but was 1")]
    [InlineData("result.xml", JUnit, "Calc tests", "Calculator|Add two numbers|Passed|1500|;Calculator|Subtract two numbers|Failed|500|Expected 0 but was 1;Calculator|Divide by zero|NotExecuted|0|")]
    [InlineData("result.json", CucumberJson, null, "Calculator|Add two numbers|Passed|1500|;Calculator|Subtract two numbers|Failed|500|Expected 0 but was 1;Calculator|Divide by zero|NotExecuted|0|")]
    public void Each_loader_reads_the_results_of_its_format(string fileName, string content, string? runName, string expected)
    {
        using var folder = new TempFolder();
        var path = folder.Write(fileName, content);
        // Exactly one loader must claim each file, and the loader is chosen by CanProcess on the
        // path.
        var loaders = new TestResultLoaderProvider().GetLoaders().Where(l => l.CanProcess(path)).ToList();

        var run = Assert.Single(loaders).Load(path);

        Assert.Equal(runName, run.Name);
        Assert.Equal(expected, string.Join(";", run.Results.Select(r =>
            $"{r.FeatureName}|{r.TestName}|{r.Outcome}|{r.Duration.TotalMilliseconds}|{r.ErrorMessage}")));
    }

    [Fact]
    public void A_result_matches_the_scenario_by_name_ignoring_case_spaces_and_punctuation_and_by_feature()
    {
        // The helper checks a result against the scenario "Add two numbers, then check" in the
        // feature "Simple calculator".
        static bool Matches(string? feature, string name) =>
            PublishTestResultsTask.IsMatch(new LocalTestResult { FeatureName = feature, TestName = name }, "Simple calculator", "Add two numbers, then check");

        // A null feature name matches, and case, spaces and punctuation are ignored.
        Assert.True(Matches(null, "add two numbers then check"));
        Assert.True(Matches("Simple Calculator", "Add Two Numbers, Then Check!"));
        // A class name with a namespace, a "Feature" suffix and an assembly part still matches,
        // and an argument list after the method name is ignored.
        Assert.True(Matches("Calc.Features.SimpleCalculatorFeature, Calc", "AddTwoNumbersThenCheck"));
        Assert.True(Matches("Calc.SimpleCalculatorFeature", "AddTwoNumbersThenCheck(\"1\", \"2\", null)"));
        // A different feature name fails even when the scenario name matches.
        Assert.False(Matches("Other feature", "Add two numbers, then check"));
        // A name that is only a prefix, or that is longer than the scenario name, does not match.
        Assert.False(Matches(null, "Add two numbers"));
        Assert.False(Matches(null, "Add two numbers, then check again"));
    }
}
