/*
 * Tests of the interactive init command against the Azure DevOps stub. The answers are fed as
 * console input, and the results are checked in the output, in the written specsync.json and in
 * the user config file. The last test drives CheckConfigurationTask directly to check how
 * credentials from known remotes are resolved.
 */
using SpecSync.Configuration;
using SpecSync.Tasks;
using SpecSync.Utils;
using Xunit;

namespace SpecSync.Tests;

public class InitTests
{
    private static string[] Answers(params string[] lines) => lines;

    [Fact]
    public void Init_checks_the_connection_and_writes_the_configuration()
    {
        using var folder = new TempFolder();
        using var stub = new AdoStub(folder);
        // The answers come in prompt order: project URL, y, the stub's token, y, y, and each
        // answer ends with a newline.
        var input = string.Join("\n", stub.ProjectUrl, "y", AdoStub.Pat, "y", "y") + "\n";

        var (exitCode, output) = Cli.Run(folder.Path, ["init"], input);

        Assert.Equal(0, exitCode);
        Assert.Contains("Connection was successful.", output);
        Assert.Contains("Config file saved.", output);
        Assert.Contains($"\"projectUrl\": \"{stub.ProjectUrl}\"", folder.Read("specsync.json"));
        // The token lands in the user config file, which the second run reads back instead of
        // asking for it.
        Assert.Contains(AdoStub.Pat, File.ReadAllText(SpecSyncConfigurationLoader.UserConfigFilePath));

        // a second init for the same URL takes the saved token and asks for no user
        File.Delete(Path.Combine(folder.Path, "specsync.json"));
        (exitCode, output) = Cli.Run(folder.Path, ["init", "--projectUrl", stub.ProjectUrl], "\ny\ny\n");
        Assert.Contains("Loading credentials from user-config...", output);
        Assert.Contains("Config file saved.", output);
    }

    [Fact]
    public void Init_with_an_unknown_token_reports_the_authentication_failure_and_writes_nothing()
    {
        using var folder = new TempFolder();
        using var stub = new AdoStub(folder);
        // The first URL is rejected and a second one is asked for; the 52-character token is not
        // one the stub accepts, so authentication fails.
        var input = string.Join("\n", "not a url", stub.ProjectUrl, "y", new string('x', 52)) + "\n";

        var (_, output) = Cli.Run(folder.Path, ["init"], input);

        Assert.Contains("Invalid project URL", output);
        Assert.Contains("Authentication", output);
        Assert.Contains("Cancelled.", output);
        // After the cancel, no configuration file is written.
        Assert.False(File.Exists(Path.Combine(folder.Path, "specsync.json")));
    }

    [Fact]
    public void Remote_settings_take_known_remote_credentials_and_send_a_token_as_password()
    {
        var config = new SpecSyncConfiguration();
        config.Remote.ProjectUrl = "http://server/Coll/Project/";
        config.KnownRemotes.Add(new() { ProjectUrl = "http://other/Coll/Project", User = "bob" });
        // This remote still matches the main URL despite the upper-case scheme and the main URL's
        // trailing slash, while the first known remote has another host.
        config.KnownRemotes.Add(new() { ProjectUrl = "HTTP://server/Coll/Project", User = AdoStub.Pat });
        var task = new CheckConfigurationTask(new SyncSettings { Configuration = config }, config, new ConsolePasswordHelper(new SpecSync.Tracing.InteractiveConsole()));

        // The remote configuration is resolved first, because the check for token authentication
        // and the settings resolution both read the user taken from the matched known remote.
        task.ResolveRemoteConfiguration();
        Assert.True(task.GetIsPATAuthentication(config));
        task.ResolveRemoteSettings();

        // A token given as the user is moved to the password, leaving an empty user.
        Assert.Equal(("", AdoStub.Pat), (config.Remote.User, config.Remote.Password));
        // An upper-cased copy of the token is no longer recognised as token authentication.
        config.Remote.User = AdoStub.Pat.ToUpperInvariant();
        Assert.False(task.GetIsPATAuthentication(config));
    }
}
