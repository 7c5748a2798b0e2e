/*
 * Tests the upgrade command. It writes a specsync.json with settings in their earlier form, runs
 * upgrade, and reloads the file with the configuration loader. It then checks that each value
 * reached its new setting. A second run must leave the file text unchanged, and a missing file is
 * a configuration error.
 */
using SpecSync.Configuration;
using SpecSync.IO;
using Xunit;

namespace SpecSync.Tests;

public class UpgradeTests
{
    /// <summary>
    /// Three settings in their earlier form: enableChangingExistingScenarios, testResult files and
    /// runName. Together they give the reported "(3 changes)".
    /// </summary>
    private const string EarlierConfig = """
        {
          "remote": { "projectUrl": "http://127.0.0.1:1/Coll/MyProject" },
          "synchronization": { "pull": { "enableChangingExistingScenarios": false } },
          "publishTestResults": {
            "testResult": { "files": [ "results/a.trx" ] },
            "runName": "Nightly"
          }
        }
        """;

    [Fact]
    public void Upgrade_moves_the_earlier_settings_and_a_second_run_leaves_the_file_unchanged()
    {
        using var folder = new TempFolder();
        var filePath = folder.Write("specsync.json", EarlierConfig);

        var (exitCode, output) = Cli.Run(folder.Path, ["upgrade"]);

        Assert.Equal(0, exitCode);
        Assert.Contains("publishTestResults/runName -> publishTestResults/testRunSettings/name", output);
        Assert.Contains("(3 changes)", output);
        // Loading the upgraded file through the real loader checks that the moved values are read
        // from their new places. The remote URL must come through untouched.
        var config = new SpecSyncConfigurationLoader(new SpecSyncFileSystemActions(FileSystem.Instance))
            .Load(filePath, SpecSyncConfigurationLoadingOptions.None);
        Assert.False(config.Synchronization.Pull.EnableChangingExistingLocalTestCases);
        Assert.Equal("results/a.trx", Assert.Single(config.PublishTestResults.TestResult.Sources!).Value);
        Assert.Equal("Nightly", config.PublishTestResults.TestRunSettings.GetValueOrNull("name"));
        Assert.Equal("http://127.0.0.1:1/Coll/MyProject", config.Remote.ProjectUrl);

        var upgraded = folder.Read("specsync.json");
        (exitCode, output) = Cli.Run(folder.Path, ["upgrade", "-c", folder.Path]);

        Assert.Equal(0, exitCode);
        Assert.Contains("is up to date", output);
        Assert.Equal(upgraded, folder.Read("specsync.json"));
    }

    [Fact]
    public void Upgrade_of_a_missing_file_is_a_configuration_error()
    {
        using var folder = new TempFolder();

        var (exitCode, output) = Cli.Run(folder.Path, ["upgrade"]);

        // Exit code 100 marks a configuration error, and the message names the expected
        // specsync.json.
        Assert.Equal(100, exitCode);
        Assert.Contains("specsync.json", output);
    }
}
