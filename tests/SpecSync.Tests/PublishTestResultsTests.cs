using SpecSync.PublishTestResults.Loaders;
using SpecSync.Tasks.PublishTestResults;
using Xunit;

namespace SpecSync.Tests;

public class PublishTestResultsTests
{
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

    private const string JUnit = """
        <testsuites name="Calc tests">
          <testsuite name="Calculator">
            <testcase classname="Calculator" name="Add two numbers" time="1.5" />
            <testcase classname="Calculator" name="Subtract two numbers" time="0.5"><failure message="Expected 0 but was 1">stack</failure></testcase>
            <testcase classname="Calculator" name="Divide by zero"><skipped /></testcase>
          </testsuite>
        </testsuites>
        """;

    private const string CucumberJson = """
        [ { "name": "Calculator", "elements": [
            { "type": "background", "name": "", "steps": [ { "result": { "status": "passed", "duration": 500000000 } } ] },
            { "type": "scenario", "name": "Add two numbers", "steps": [ { "result": { "status": "passed", "duration": 1000000000 } } ] },
            { "type": "scenario", "name": "Subtract two numbers", "steps": [
                { "result": { "status": "failed", "duration": 500000000, "error_message": "Expected 0 but was 1" } },
                { "result": { "status": "skipped" } } ] },
            { "type": "scenario", "name": "Divide by zero", "steps": [ { "result": { "status": "undefined" } } ] } ] } ]
        """;

    [Theory]
    [InlineData("result.trx", Trx, "me@HOST 2024-05-01 10:00:00", "Calc.Features.CalculatorFeature, Calc|AddTwoNumbers|Passed|1500|;Calc.Features.CalculatorFeature, Calc|SubtractTwoNumbers|Passed|250|;Calc.Features.CalculatorFeature, Calc|SubtractTwoNumbers|Failed|250|Expected 0 but was 1")]
    [InlineData("result.xml", JUnit, "Calc tests", "Calculator|Add two numbers|Passed|1500|;Calculator|Subtract two numbers|Failed|500|Expected 0 but was 1;Calculator|Divide by zero|NotExecuted|0|")]
    [InlineData("result.json", CucumberJson, null, "Calculator|Add two numbers|Passed|1500|;Calculator|Subtract two numbers|Failed|500|Expected 0 but was 1;Calculator|Divide by zero|NotExecuted|0|")]
    public void Each_loader_reads_the_results_of_its_format(string fileName, string content, string? runName, string expected)
    {
        using var folder = new TempFolder();
        var path = folder.Write(fileName, content);
        var loaders = new TestResultLoaderProvider().GetLoaders().Where(l => l.CanProcess(path)).ToList();

        var run = Assert.Single(loaders).Load(path);

        Assert.Equal(runName, run.Name);
        Assert.Equal(expected, string.Join(";", run.Results.Select(r =>
            $"{r.FeatureName}|{r.TestName}|{r.Outcome}|{r.Duration.TotalMilliseconds}|{r.ErrorMessage}")));
    }

    [Fact]
    public void A_result_matches_the_scenario_by_name_ignoring_case_spaces_and_punctuation_and_by_feature()
    {
        static bool Matches(string? feature, string name) =>
            PublishTestResultsTask.IsMatch(new LocalTestResult { FeatureName = feature, TestName = name }, "Simple calculator", "Add two numbers, then check");

        Assert.True(Matches(null, "add two numbers then check"));
        Assert.True(Matches("Simple Calculator", "Add Two Numbers, Then Check!"));
        Assert.True(Matches("Calc.Features.SimpleCalculatorFeature, Calc", "AddTwoNumbersThenCheck"));
        Assert.True(Matches("Calc.SimpleCalculatorFeature", "AddTwoNumbersThenCheck(\"1\", \"2\", null)"));
        Assert.False(Matches("Other feature", "Add two numbers, then check"));
        Assert.False(Matches(null, "Add two numbers"));
        Assert.False(Matches(null, "Add two numbers, then check again"));
    }
}
