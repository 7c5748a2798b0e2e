/*
 * Tests the pull command against the in-process Azure DevOps stub. Each test first pushes the
 * Basket and Prices features (from PushTests, imported statically) to create Test Cases. It then
 * edits those work items, or adds new ones, straight in the stub's data. Finally it runs pull with
 * different options and checks the summary counts and the exact feature files. The edits look Test
 * Cases up by title, so they only work after Pushed has run.
 */
using System.Text.Json.Nodes;
using SpecSync.Stubs.AzureDevOps;
using Xunit;
using static SpecSync.Tests.PushTests;

namespace SpecSync.Tests;

public class PullTests
{
    private const string StepsField = "Microsoft.VSTS.TCM.Steps";

    /// <summary>
    /// The caller owns both returned objects and must dispose them. Asserting exit code 0 here
    /// means every later lookup by title finds a pushed Test Case.
    /// </summary>
    private static (TempFolder Folder, AdoStub Stub) Pushed()
    {
        var folder = new TempFolder();
        var stub = new AdoStub(folder);
        folder.Write("specsync.json", stub.Config());
        folder.Write("Basket.feature", Basket);
        folder.Write("Prices.feature", Prices);
        Assert.Equal(0, Cli.Run(folder.Path, ["push"]).ExitCode);
        return (folder, stub);
    }

    /// <summary>
    /// The lookup, the read and the write all happen under one lock on the stub's data, which the
    /// running server also uses. The field is expected to be set, and its value is passed on with
    /// the null-forgiving operator.
    /// </summary>
    private static void Change(AdoStub stub, string title, string field, Func<string, string> change)
    {
        lock (stub.Server.Data)
            TestCase(stub, title).SetField(field, change(TestCase(stub, title).GetField(field)!));
    }

    private static void AddTestCase(AdoStub stub, int id, string title, string htmlSteps)
    {
        var steps = string.Concat(htmlSteps.Split('|').Select((s, i) =>
            $"""<step id="{i + 2}" type="ActionStep"><parameterizedString isformatted="true">{System.Security.SecurityElement.Escape(s)}</parameterizedString><parameterizedString isformatted="true"></parameterizedString><description/></step>"""));
        lock (stub.Server.Data)
            stub.Server.Data.WorkItems.Add(new AdoWorkItem
            {
                Id = id,
                Fields = new JsonObject
                {
                    ["System.Title"] = title, ["System.WorkItemType"] = "Test Case", ["System.TeamProject"] = "MyProject",
                    ["System.Tags"] = "web", [StepsField] = $"""<steps id="0" last="9">{steps}</steps>"""
                }
            });
    }

    [Fact]
    public void Pull_rewrites_the_changed_scenario_and_writes_a_new_Test_Case_as_a_feature_file()
    {
        var (folder, stub) = Pushed();
        // Locals are disposed in reverse order, so the stub's server stops before the folder
        // holding its data file is deleted.
        using var _ = folder;
        using var __ = stub;
        var basket = folder.Read("Basket.feature");
        var id = TestCase(stub, "Add items from a table").Id;
        Change(stub, "Add items from a table", StepsField, s => s.Replace("contains 2 items", "contains 2 items in total"));
        Change(stub, "Add items from a table", "System.Title", _ => "Add several items");
        AddTestCase(stub, 50, "Checkout: pay", "<DIV><P>Given a full basket</P></DIV>|When I pay &amp; leave");

        // With --createOnly, only Test Case 50 produces output: Basket.feature stays byte-for-byte
        // the same despite the remote edits. The new file name has the title's colon replaced. The
        // HTML wrapper is dropped and &amp; comes out as &.
        var (exitCode, output) = Cli.Run(folder.Path, ["pull", "--createOnly"]);
        Assert.True(exitCode == 0, output);
        Assert.Contains("Pull: 0 changed, 1 created, 0 up to date, 0 skipped.", output);
        Assert.Equal(basket, folder.Read("Basket.feature"));
        Assert.Equal("""
            Feature: Checkout: pay

              @tc:50 @web
              Scenario: Checkout: pay
                Given a full basket
                When I pay & leave

            """.ReplaceLineEndings(), folder.Read("Checkout_ pay.feature"));

        (exitCode, output) = Cli.Run(folder.Path, ["pull"]);
        Assert.True(exitCode == 0, output);
        Assert.Contains("Pull: 1 changed, 0 created, 3 up to date, 0 skipped.", output);
        Assert.Equal(basket.Replace("Scenario: Add items from a table", "Scenario: Add several items").Replace("contains 2 items", "contains 2 items in total"),
            folder.Read("Basket.feature"));
        // A third pull reports all four scenarios up to date, which shows that pull settles after
        // one run.
        Assert.Contains("Pull: 0 changed, 0 created, 4 up to date, 0 skipped.", Cli.Run(folder.Path, ["pull"]).Output);
    }

    [Fact]
    public void Pull_keeps_the_Examples_and_link_tags_and_changes_nothing_in_dry_run_or_without_local_changes()
    {
        var (folder, stub) = Pushed();
        using var _ = folder;
        using var __ = stub;
        var prices = folder.Read("Prices.feature");
        Change(stub, "Price of a product", StepsField, s => s.Replace("Then the price is @price", "Then it costs @price"));
        Change(stub, "Price of a product", "System.Tags", _ => "pricing; slow");
        Change(stub, "Add an item", "System.Title", _ => "Add one item");
        AddTestCase(stub, 50, "Pay", "Pay");

        // Each option runs on its own. --dryRun still counts the changes, while
        // --disableLocalChanges skips the three remote edits. Neither writes Prices.feature or
        // Pay.feature.
        foreach (var options in new[] { "--dryRun", "--disableLocalChanges" })
        {
            var (_, output) = Cli.Run(folder.Path, ["pull", options]);
            Assert.Contains(options == "--dryRun" ? "Pull: 2 changed, 1 created, 1 up to date, 0 skipped." : "Pull: 0 changed, 0 created, 1 up to date, 3 skipped.", output);
            Assert.Equal(prices, folder.Read("Prices.feature"));
            Assert.False(File.Exists(Path.Combine(folder.Path, "Pay.feature")));
        }

        var (exitCode, pullOutput) = Cli.Run(folder.Path, ["pull", "--filter", "@pricing"]);
        Assert.True(exitCode == 0, pullOutput);
        Assert.Contains("Pull: 1 changed, 1 created, 0 up to date, 0 skipped.", pullOutput);
        var id = TestCase(stub, "Price of a product").Id;
        // The remote tags "pricing; slow" become @pricing @slow after the @tc tag. "Add an item"
        // keeps its old title because the filter leaves it out.
        Assert.Equal(prices.Replace("Then the price is", "Then it costs").Replace($"@pricing @tc:{id}", $"@tc:{id} @pricing @slow"), folder.Read("Prices.feature"));
        Assert.Contains("Scenario: Add an item", folder.Read("Basket.feature"));
    }
}
