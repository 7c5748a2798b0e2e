/*
 * Runs the push command end to end against an in-process Azure DevOps stub inside a temporary
 * folder. Each test checks the work-item fields the stub received, the @tc tags written back into
 * the feature files, and the counts in the summary line. The other tests use the local reader to
 * check filter expressions, and use the feature file editor to check that edits keep the file byte
 * for byte. Each test owns its folder and stub and disposes them through using declarations.
 */
using System.Text;
using SpecSync.Configuration;
using SpecSync.IO;
using SpecSync.Synchronization;
using SpecSync.Tracing;
using Xunit;

namespace SpecSync.Tests;

public class PushTests
{
    public const string Basket = """
        @shop
        Feature: Basket

        Background:
          Given an empty basket

        @smoke
        Scenario: Add an item
          When I add "apple" to the basket
          Then the basket contains 1 item

        Scenario: Add items from a table
          When I add these items
            | name  | count |
            | apple | 2     |
          Then the basket contains 2 items

        """;

    /// <summary>
    /// Holds a single Scenario Outline that becomes one Test Case, not one per Examples row, so the
    /// two files give three Test Cases in total.
    /// </summary>
    public const string Prices = """
        Feature: Prices

        @pricing
        Scenario Outline: Price of a product
          Given the product <product>
          Then the price is <price>

          Examples:
            | product | price |
            | apple   | 1     |
            | pear    | 2     |

        """;

    /// <summary>
    /// Single throws when no work item or more than one has the title, so scenario titles across
    /// the fixtures must stay unique.
    /// </summary>
    public static SpecSync.Stubs.AzureDevOps.AdoWorkItem TestCase(AdoStub stub, string title) =>
        stub.Server.Data.WorkItems.Single(w => w.GetField("System.Title") == title);

    [Fact]
    public void Push_creates_and_links_Test_Cases_then_updates_only_the_changed_one()
    {
        using var folder = new TempFolder();
        using var stub = new AdoStub(folder);
        folder.Write("specsync.json", stub.Config());
        folder.Write("Basket.feature", Basket);
        folder.Write("Prices.feature", Prices);

        var (exitCode, output) = Cli.Run(folder.Path, ["push"]);

        Assert.True(exitCode == 0, output);
        // The count of three is two Basket scenarios plus the one outline.
        Assert.Contains("Push: 3 created, 0 updated, 0 up to date, 0 skipped, 0 failed.", output);
        var addItem = TestCase(stub, "Add an item");
        // Feature and scenario tags are merged without the @ sign and joined with "; ".
        Assert.Equal("shop; smoke", addItem.GetField("System.Tags"));
        var steps = addItem.GetField("Microsoft.VSTS.TCM.Steps")!;
        // last="3" counts the background step plus the two scenario steps, and the background step
        // comes first as step 1.
        Assert.StartsWith("""<steps id="0" last="3"><step id="1" type="ActionStep"><parameterizedString isformatted="true">Given an empty basket</parameterizedString>""", steps);
        // Quotes are escaped twice: once as &quot; inside the step text, and again when the steps
        // XML is stored in the field.
        Assert.Contains("When I add &amp;quot;apple&amp;quot; to the basket", steps);
        // Data-table rows are appended to the step text after escaped <br/> separators.
        Assert.Contains("When I add these items&lt;br/&gt;| name  | count |&lt;br/&gt;| apple | 2     |", TestCase(stub, "Add items from a table").GetField("Microsoft.VSTS.TCM.Steps"));
        var price = TestCase(stub, "Price of a product");
        // Outline placeholders such as <product> become @product parameters.
        Assert.Contains("Given the product @product", price.GetField("Microsoft.VSTS.TCM.Steps"));
        Assert.Equal("""<parameters><param name="product" bind="default" /><param name="price" bind="default" /></parameters>""", price.GetField("Microsoft.VSTS.TCM.Parameters"));
        // Each Examples row becomes a Table1 element, and "pear" is the second row.
        Assert.Contains("<Table1><product>pear</product><price>2</price></Table1>", price.GetField("Microsoft.VSTS.TCM.LocalDataSource"));
        var basket = folder.Read("Basket.feature");
        // The id tag is appended to an existing tag line, or placed on a new line directly above
        // an untagged scenario.
        Assert.Equal(Basket.Replace("@smoke\n", $"@smoke @tc:{addItem.Id}\n")
            .Replace("\nScenario: Add items", $"\n@tc:{TestCase(stub, "Add items from a table").Id}\nScenario: Add items"), basket);
        Assert.Equal(Prices.Replace("@pricing", $"@pricing @tc:{price.Id}"), folder.Read("Prices.feature"));

        (exitCode, output) = Cli.Run(folder.Path, ["push"]);
        Assert.True(exitCode == 0, output);
        // Once the scenarios are linked and unchanged, a second push reports all three as up to
        // date.
        Assert.Contains("Push: 0 created, 0 updated, 3 up to date, 0 skipped, 0 failed.", output);

        // Editing one step changes only that Test Case, so exactly one is updated.
        folder.Write("Basket.feature", basket.Replace("contains 2 items", "contains two items"));
        (exitCode, output) = Cli.Run(folder.Path, ["push"]);
        Assert.True(exitCode == 0, output);
        Assert.Contains("Push: 0 created, 1 updated, 2 up to date, 0 skipped, 0 failed.", output);
        Assert.Contains("Then the basket contains two items", TestCase(stub, "Add items from a table").GetField("Microsoft.VSTS.TCM.Steps"));
    }

    [Fact]
    public void Dry_run_link_only_and_disabled_local_changes_change_nothing_and_a_missing_Test_Case_fails_alone()
    {
        using var folder = new TempFolder();
        using var stub = new AdoStub(folder);
        folder.Write("specsync.json", stub.Config());
        // Links a scenario to a work item that the stub does not have.
        folder.Write("Basket.feature", Basket.Replace("@smoke", "@smoke @tc:999"));
        folder.Write("Prices.feature", Prices);

        var (exitCode, output) = Cli.Run(folder.Path, ["push", "--dryRun"]);
        // The missing Test Case makes the run fail with exit code 10. In dry-run mode the two
        // other scenarios are still counted as created, but nothing reaches the stub or the files.
        Assert.Equal(10, exitCode);
        Assert.Contains("the linked Test Case #999 does not exist", output);
        Assert.Contains("Push: 2 created, 0 updated, 0 up to date, 0 skipped, 1 failed.", output);
        Assert.Empty(stub.Server.Data.WorkItems);
        Assert.Equal(Prices, folder.Read("Prices.feature"));

        (exitCode, output) = Cli.Run(folder.Path, ["push", "--disableLocalChanges", "--filter", "@pricing"]);
        // When the tag cannot be written back, the unlinked outline is only counted as skipped,
        // with exit code 5 and no work item created.
        Assert.Equal(5, exitCode);
        Assert.Contains("Push: 0 created, 0 updated, 0 up to date, 1 skipped, 0 failed.", output);
        Assert.Empty(stub.Server.Data.WorkItems);

        // Setting the option in the configuration file gives the same result as the command-line
        // switch, and the next write restores the plain configuration.
        folder.Write("specsync.json", stub.Config("""
            "synchronization": { "disableLocalChanges": true }
            """));
        (exitCode, output) = Cli.Run(folder.Path, ["push", "--filter", "@pricing"]);
        Assert.Equal(5, exitCode);
        Assert.Empty(stub.Server.Data.WorkItems);
        folder.Write("specsync.json", stub.Config());

        // This real push creates and links the outline so that the following link-only run sees it
        // as already linked.
        Cli.Run(folder.Path, ["push", "--filter", "@pricing"]);
        File.WriteAllText(Path.Combine(folder.Path, "Prices.feature"), folder.Read("Prices.feature").Replace("the price is", "it costs"));
        (_, output) = Cli.Run(folder.Path, ["push", "--linkOnly", "--filter", "@pricing"]);
        // In link-only mode the linked Test Case is skipped even though its step text changed, so
        // the old step stays on the server.
        Assert.Contains("Push: 0 created, 0 updated, 0 up to date, 1 skipped, 0 failed.", output);
        Assert.Contains("the price is", TestCase(stub, "Price of a product").GetField("Microsoft.VSTS.TCM.Steps"));

        (exitCode, output) = Cli.Run(folder.Path, ["push", "--configOverride", "remote/projectUrl="]);
        // An empty project URL ends with exit code 100 and a readable error, with no reflection
        // wrapper message in the output.
        Assert.Equal(100, exitCode);
        Assert.Contains("ERROR: The project URL is not specified", output);
        Assert.DoesNotContain("target of an invocation", output);
    }

    [Fact]
    public void Filter_condition_selects_by_tags_with_and_or_not_parentheses_and_by_name()
    {
        using var folder = new TempFolder();
        folder.Write("Basket.feature", Basket);
        folder.Write("Prices.feature", Prices);
        var settings = new SyncSettings { Configuration = new SpecSyncConfiguration { BaseFolder = folder.Path } };
        var reader = new LocalTestCaseReader(settings, FileSystem.Instance, new SpecSyncTracer(settings, new ConsoleTraceListener()));
        // Changes the shared settings and then reads every file again, so each call applies only
        // the filter it was given.
        string Selected(string filter)
        {
            settings.Configuration.ToolSettings.LocalTestCaseFilter = filter;
            return string.Join(", ", reader.Read().Select(tc => tc.Name));
        }

        // Tag matching ignores case, and scenarios inherit the feature tag.
        Assert.Equal("Add an item", Selected("@shop and @SMOKE"));
        Assert.Equal("Add an item, Price of a product", Selected("@smoke or @pricing"));
        Assert.Equal("Add items from a table", Selected("@shop and not @smoke"));
        Assert.Equal("Add items from a table", Selected("not (@smoke or @pricing)"));
        // "and" binds tighter than "or", so this reads as (@pricing and @shop) or @smoke.
        Assert.Equal("Add an item", Selected("@pricing and @shop or @smoke"));
        Assert.Equal("", Selected("@pricing and (@shop or @smoke)"));
        // Name comparison ignores case and accepts single or double quotes.
        Assert.Equal("Price of a product", Selected("$name = 'price of a product' or $name = \"x\""));
        Assert.Throws<SpecSyncConfigurationException>(() => Selected("(@shop"));

        settings.Configuration.ToolSettings.LocalTestCaseFilter = null;
        // The file glob limits which feature files are read at all, and it applies once the tag
        // filter is cleared.
        settings.Configuration.ToolSettings.SourceFileFilter = "P*.feature";
        Assert.Equal("Price of a product", string.Join(", ", reader.Read().Select(tc => tc.Name)));
    }

    [Fact]
    public void Feature_file_edit_keeps_the_rest_of_the_file_byte_for_byte()
    {
        using var folder = new TempFolder();
        // The content mixes a UTF-8 BOM, CRLF line endings, tabs, trailing spaces, a comment after
        // a tag and a last line with no newline.
        const string content = "# a comment  \r\n@shop\r\nFeature: Basket\r\n\r\n\t@smoke   # why\r\n\tScenario: Tagged\r\n\t\tGiven x  \r\n\r\n    Scenario: Untagged\r\n        Given y";
        var path = Path.Combine(folder.Path, "Basket.feature");
        File.WriteAllBytes(path, [.. Encoding.UTF8.Preamble, .. Encoding.UTF8.GetBytes(content)]);
        var settings = new SyncSettings { Configuration = new SpecSyncConfiguration { BaseFolder = folder.Path } };
        var testCases = new LocalTestCaseReader(settings, FileSystem.Instance, new SpecSyncTracer(settings, new ConsoleTraceListener())).Read();

        var editor = new FeatureFileEditor(FileSystem.Instance, path);
        // testCases follow file order, so index 1 is the untagged scenario, and the tags are added
        // in reverse order.
        editor.AddTag(testCases[1], "@tc:2");
        editor.AddTag(testCases[0], "@tc:1");
        editor.Save();

        // The new tag goes right after the existing tag, ahead of its spacing and comment. A new
        // tag line copies the scenario's indentation and CRLF ending.
        var expected = content.Replace("@smoke ", "@smoke @tc:1 ").Replace("\r\n    Scenario: Untagged", "\r\n    @tc:2\r\n    Scenario: Untagged");
        Assert.Equal([.. Encoding.UTF8.Preamble, .. Encoding.UTF8.GetBytes(expected)], File.ReadAllBytes(path));
    }
}
