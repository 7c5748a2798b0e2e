/*
 * Tests of configuration handling: most tests write a specsync.json into a temporary folder and
 * run the tool through Cli.Run, which returns an exit code and the output text. Others call
 * SpecSyncConfigurationLoader and ConfigUtils directly. The exit codes the tests expect are 0 on
 * success, 5 for a warning, 10 when warnings are treated as errors and 100 for a configuration
 * error.
 */
using Newtonsoft.Json.Linq;
using SpecSync.Configuration;
using SpecSync.IO;
using Xunit;

namespace SpecSync.Tests;

public class ConfigurationTests
{
    /// <summary>
    /// This is a minimal configuration with only a project URL, and the tests expect this exact URL
    /// in the printed info and in the loaded settings.
    /// </summary>
    private const string Config = """{ "remote": { "projectUrl": "http://127.0.0.1:1/Coll/MyProject" } }""";

    [Fact]
    public void Info_prints_the_configuration_and_the_license_state()
    {
        using var folder = new TempFolder();
        folder.Write("specsync.json", Config);

        var (exitCode, output) = Cli.Run(folder.Path, ["info"]);

        Assert.Equal(0, exitCode);
        Assert.Contains("Project URL: http://127.0.0.1:1/Coll/MyProject", output);
        // No specsync.lic is written here, so the info reports a missing license while the exit
        // code stays 0.
        Assert.Contains("no license found", output);

        // In the $$ raw string, {{...}} interpolates and single braces stay literal JSON. The
        // verbose output must show the main remote's user but must never show the token stored as
        // a known remote's user.
        folder.Write("specsync.json", $$"""{ "remote": { "user": "bob" }, "knownRemotes": [ { "user": "{{AdoStub.Pat}}" } ] }""");
        (_, output) = Cli.Run(folder.Path, ["info", "--verbose"]);
        Assert.Contains("\"user\": \"bob\"", output);
        Assert.DoesNotContain(AdoStub.Pat, output);
    }

    [Fact]
    public void Info_reports_a_given_license_as_not_verified()
    {
        using var folder = new TempFolder();
        folder.Write("specsync.lic", "some-license");

        var (exitCode, output) = Cli.Run(folder.Path, ["info"]);

        // A license file that cannot be verified gives exit code 5, the same code a warning gives,
        // even though no specsync.json exists in this folder.
        Assert.Equal(5, exitCode);
        Assert.Contains("could not be verified", output);
    }

    [Fact]
    public void Loader_searches_the_parent_folders_and_allows_a_missing_explicit_file()
    {
        using var folder = new TempFolder();
        folder.Write("specsync.json", Config);
        // The folder a/b lies two levels below the folder that holds specsync.json, so finding the
        // file requires a search through the parents.
        var subFolder = Directory.CreateDirectory(Path.Combine(folder.Path, "a", "b")).FullName;
        var loader = new SpecSyncConfigurationLoader(new SpecSyncFileSystemActions(FileSystem.Instance));

        // The file is missing in a/b, so the search finds it two levels up, and the base folder
        // becomes the folder where it was found rather than the requested one.
        var found = loader.Load(Path.Combine(subFolder, "specsync.json"), SpecSyncConfigurationLoadingOptions.AllowSearchForConfigFile);
        Assert.Equal("http://127.0.0.1:1/Coll/MyProject", found.Remote.ProjectUrl);
        Assert.Equal(folder.Path, found.ConfigurationBaseFolder);

        // A missing file is accepted here and yields default settings (a null project URL), with
        // the base folder taken from the requested path.
        var missing = loader.Load(Path.Combine(subFolder, "other.json"), SpecSyncConfigurationLoadingOptions.AllowMissingConfigurationFile);
        Assert.Null(missing.Remote.ProjectUrl);
        Assert.Equal(subFolder, missing.ConfigurationBaseFolder);

        // other.json exists in no folder, so with only the search option the load fails with an
        // error naming the file.
        var ex = Assert.Throws<SpecSyncConfigurationException>(() =>
            loader.Load(Path.Combine(subFolder, "other.json"), SpecSyncConfigurationLoadingOptions.AllowSearchForConfigFile));
        Assert.Contains("other.json", ex.Message);
    }

    [Fact]
    public void A_malformed_file_is_a_configuration_error_naming_the_file_and_position()
    {
        using var folder = new TempFolder();
        folder.Write("specsync.json", "{ \"remote\": { \"projectUrl\": } }");

        // The configuration file is given explicitly after the command name.
        var (exitCode, output) = Cli.Run(folder.Path, ["info", "specsync.json"]);

        Assert.Equal(100, exitCode);
        Assert.Contains("specsync.json", output);
        Assert.Contains("line 1", output);
    }

    [Fact]
    public void Override_path_syntax_sets_appends_and_addresses_the_last_entry()
    {
        var config = new SpecSyncConfiguration();
        // Paths are split by '/'. "[]" appends a new list entry, and "[^1]" addresses the last
        // entry, so the two knownRemotes lines fill one single remote. TestRunSettings is
        // addressed by its key "name".
        ConfigUtils.OverrideConfigSettings(config, [
            "toolSettings/forceUpdate=true",
            "knownRemotes[]/projectUrl=http://a/b/c",
            "knownRemotes[^1]/user=me",
            "publishTestResults/testRunSettings/name=Nightly"
        ], FileSystem.Instance, _ => { });

        Assert.True(config.ToolSettings.ForceUpdate);
        var remote = Assert.Single(config.KnownRemotes);
        Assert.Equal(("http://a/b/c", "me"), (remote.ProjectUrl, remote.User));
        Assert.Equal("Nightly", config.PublishTestResults.TestRunSettings["name"]);

        // An unknown setting name on an empty JObject is rejected with the name in the message.
        var ex = Assert.Throws<SpecSyncConfigurationException>(() =>
            ConfigUtils.SetValue(new JObject(), "toolSettings/noSuchSetting", "x"));
        Assert.Contains("noSuchSetting", ex.Message);
    }

    [Fact]
    public void Warnings_give_exit_code_5_zero_or_an_error_as_asked()
    {
        using var folder = new TempFolder();
        folder.Write("specsync.json", Config);
        // This diagnostic category is expected to raise a warning, which with no other option
        // gives exit code 5.
        string[] withWarning = ["info", "--diagCategories", "Timing"];

        Assert.Equal(5, Cli.Run(folder.Path, withWarning).ExitCode);
        // Each spread builds a new array, so withWarning itself stays unchanged between the runs.
        Assert.Equal(0, Cli.Run(folder.Path, [.. withWarning, "--zeroExitCodeForWarnings"]).ExitCode);
        Assert.Equal(10, Cli.Run(folder.Path, [.. withWarning, "--treatWarningsAsErrors"]).ExitCode);
    }
}
