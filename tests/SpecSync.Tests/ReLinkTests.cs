/*
 * Tests the re-link command, which rewrites @tc link tags in feature files to the ids of cloned
 * Test Cases. Each ReLink call builds a fresh folder and stub seeded with clone operations of plan
 * 1, writes the calculator feature, and runs re-link. It returns the exit code, the printed output
 * and the feature text. The nested classes cover a CSV mapping file and Test Cases with more than
 * one clone.
 */
using Xunit;

namespace SpecSync.Tests;

/// <summary><c>re-link</c> against the Azure DevOps stand-in: Test Cases 101 and 102 of plan 1 cloned to plan 2.</summary>
public class ReLinkTests
{
    private const string Feature = """
        Feature: Calculator

        @tc:101 @story:55
        Scenario: Add
            When I add 1 and 2

        @tc:102
        Scenario: Subtract
            When I subtract 1 from 2
        """;

    /// <summary>
    /// The $$ raw string keeps single braces as literal JSON, and {{cloneOperations}} inserts one
    /// or more comma-joined operation objects. Plan 3 exists so that operation 12 has a
    /// destination.
    /// </summary>
    private static string Data(string cloneOperations) => $$"""
        "workItems": [
          { "id": 101, "fields": { "System.WorkItemType": "Test Case", "System.Title": "Add" } },
          { "id": 102, "fields": { "System.WorkItemType": "Test Case", "System.Title": "Subtract" } } ],
        "testPlans": [ { "id": 1, "name": "Sprint 1" }, { "id": 2, "name": "Sprint 2" }, { "id": 3, "name": "Sprint 3" } ],
        "testSuites": [ { "id": 1, "name": "Sprint 1", "planId": 1, "testCaseIds": [ 101, 102 ] } ],
        "cloneOperations": [ {{cloneOperations}} ]
        """;

    private const string CloneOperation11 = """{ "id": 11, "sourcePlanId": 1, "destinationPlanId": 2, "clones": { "101": 201, "102": 202 } }""";
    /// <summary>
    /// Operation 12 clones only 101. With both operations loaded, 101 has two clones (201 and 301)
    /// while 102 has one (202).
    /// </summary>
    private const string CloneOperation12 = """{ "id": 12, "sourcePlanId": 1, "destinationPlanId": 3, "clones": { "101": 301 } }""";

    /// <summary>Runs <c>specsync</c> with the arguments against a stand-in seeded with the clone operations; returns the feature file after the run too.</summary>
    private static (int ExitCode, string Output, string Feature) ReLink(string cloneOperations, string[] args, string? clonesCsv = null)
    {
        using var folder = new TempFolder();
        using var stub = new AdoStub(folder, Data(cloneOperations));
        folder.Write("specsync.json", stub.Config());
        folder.Write("features/calculator.feature", Feature);
        if (clonesCsv != null)
            folder.Write("clones.csv", clonesCsv);
        var (exitCode, output) = Cli.Run(folder.Path, ["re-link", .. args]);
        // The feature file is read here, before the using declarations dispose the stub and delete
        // the folder.
        return (exitCode, output, folder.Read("features/calculator.feature"));
    }

    /// <summary>
    /// The empty InlineData passes no arguments. It shows that a single clone operation is applied
    /// without naming its id.
    /// </summary>
    [Theory]
    [InlineData("--cloneOpId", "11")]
    [InlineData]
    public void Re_link_moves_the_test_case_tags_to_the_clones(params string[] args)
    {
        var (exitCode, output, feature) = ReLink(CloneOperation11, args);

        Assert.Equal(0, exitCode);
        Assert.Equal(Feature.Replace("@tc:101", "@tc:201").Replace("@tc:102", "@tc:202"), feature);
        Assert.Contains("2 link tag(s) re-linked", output);
        Assert.Contains("0 linked scenario(s) left", output);
    }

    [Fact]
    public void Re_link_with_dry_run_reports_and_leaves_the_files()
    {
        var (exitCode, output, feature) = ReLink(CloneOperation11, ["--cloneOpId", "11", "--dryRun"]);

        Assert.Equal(0, exitCode);
        Assert.Equal(Feature, feature);
        Assert.Contains("@tc:101 -> @tc:201", output);
        Assert.Contains("2 link tag(s) re-linked (dry run, no file changed)", output);
    }

    /// <summary>
    /// An unknown id fails before any file is written, so the feature text is unchanged.
    /// </summary>
    [Fact]
    public void Re_link_of_a_clone_operation_that_does_not_exist_fails()
    {
        var (exitCode, output, feature) = ReLink(CloneOperation11, ["--cloneOpId", "99"]);

        Assert.NotEqual(0, exitCode);
        Assert.Contains("clone operation 99 does not exist", output, StringComparison.OrdinalIgnoreCase);
        Assert.Equal(Feature, feature);
    }

    public class WorkItemClonesFile
    {
        [Fact]
        public void Maps_the_other_link_tags_too()
        {
            // The CSV row 102,902 wins over operation 11's 202, and 55,65 rewrites the story tag.
            // 101 still goes to 201 through the clone operation.
            var (exitCode, _, feature) = ReLink(CloneOperation11, ["--workItemClonesFile", "clones.csv"], "source,target\n55,65\n102,902\n");

            Assert.Equal(0, exitCode);
            Assert.Equal(Feature.Replace("@tc:101 @story:55", "@tc:201 @story:65").Replace("@tc:102", "@tc:902"), feature);
        }

        [Fact]
        public void Without_source_and_target_columns_is_a_configuration_error()
        {
            var (exitCode, output, feature) = ReLink(CloneOperation11, ["--workItemClonesFile", "clones.csv"], "from,to\n55,65\n");

            // Exit code 100 marks a configuration error. Here the header is from,to instead of
            // source,target.
            Assert.Equal(100, exitCode);
            Assert.Contains("must have a 'source' and a 'target' column", output);
            Assert.Equal(Feature, feature);
        }
    }

    public class SeveralClones
    {
        [Fact]
        public void Leave_the_tag_and_warn()
        {
            // Without --cloneOpId, 101 is ambiguous and keeps its tag, while 102 still moves to
            // 202. The run exits with 5 and points to --cloneOpId.
            var (exitCode, output, feature) = ReLink(CloneOperation11 + "," + CloneOperation12, []);

            Assert.Equal(5, exitCode);
            Assert.Equal(Feature.Replace("@tc:102", "@tc:202"), feature);
            Assert.Contains("Test Case #101 has several clones (#201, #301)", output);
            Assert.Contains("--cloneOpId", output);
            Assert.Contains("1 linked scenario(s) left", output);
        }

        [Fact]
        public void Are_told_apart_by_the_clone_operation()
        {
            // Operation 12 has no clone of 102, so only 101 changes, to 301.
            var (exitCode, _, feature) = ReLink(CloneOperation11 + "," + CloneOperation12, ["--cloneOpId", "12"]);

            Assert.Equal(0, exitCode);
            Assert.Equal(Feature.Replace("@tc:101", "@tc:301"), feature);
        }
    }
}
