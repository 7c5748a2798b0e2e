using System.Text.RegularExpressions;
using SpecSync.Configuration;
using SpecSync.Integration;
using SpecSync.Tracing;
using SpecSync.Utils;

namespace SpecSync.Tasks;

#nullable enable

/// <summary>
/// Completes the remote settings of a run: credentials of the user configuration's known remotes,
/// then what is still missing from the user.
/// </summary>
public class CheckConfigurationTask
{
    private readonly ISyncSettings _syncSettings;
    private readonly SpecSyncConfiguration _configuration;
    private readonly IPasswordHelper _passwordHelper;
    private readonly IConsole _console;

    public CheckConfigurationTask(ISyncSettings syncSettings, SpecSyncConfiguration configuration, IPasswordHelper passwordHelper, IConsole? console = null)
    {
        _syncSettings = syncSettings;
        _configuration = configuration;
        _passwordHelper = passwordHelper;
        _console = console ?? new InteractiveConsole();
    }

    private RemoteConfiguration Remote => _configuration.Remote;

    /// <summary>
    /// Takes the user and password of the <c>knownRemotes</c> entry whose project URL matches,
    /// where the configuration has none.
    /// </summary>
    public void ResolveRemoteConfiguration()
    {
        static string? Normalize(string? url) => url?.Trim().TrimEnd('/');
        var knownRemote = _configuration.KnownRemotes.FirstOrDefault(r =>
            string.Equals(Normalize(r.ProjectUrl), Normalize(Remote.ProjectUrl), StringComparison.OrdinalIgnoreCase));
        if (knownRemote == null || Remote.User != null)
            return;
        Remote.User = knownRemote.User;
        Remote.Password ??= knownRemote.Password;
    }

    public bool GetIsPATAuthentication(SpecSyncConfiguration configuration) => IsPersonalAccessToken(configuration.Remote.User);

    /// <summary>An Azure DevOps personal access token: 52 lowercase letters and digits.</summary>
    public static bool IsPersonalAccessToken(string? user) => user != null && Regex.IsMatch(user, "^[a-z0-9]{52}$");

    /// <summary>
    /// Asks for a missing user (or for one when the user is '?') and for the password of a user
    /// name; a personal access token is sent as the password of an empty user.
    /// </summary>
    public void ResolveRemoteSettings()
    {
        if (string.IsNullOrEmpty(Remote.ProjectUrl))
            throw new SpecSyncConfigurationException("The project URL is not specified. Set 'remote/projectUrl' in the configuration file.");

        if (Remote.User == null || Remote.User == "?")
            Remote.User = _console.ReadValue("Azure DevOps personal access token (PAT) or user name");

        if (GetIsPATAuthentication(_configuration))
        {
            Remote.Password = Remote.User;
            Remote.User = "";
        }
        else if (Remote.User != "" && Remote.Password == null)
        {
            Remote.Password = _passwordHelper.ReadPassword($"Password for user '{Remote.User}'");
        }
    }

    /// <summary>
    /// The one place the remote jobs connect: resolves the settings, then opens the project.
    /// </summary>
    public IRemoteConnection OpenRemoteConnection(IRemoteConnectionFactory connectionFactory)
    {
        ResolveRemoteConfiguration();
        ResolveRemoteSettings();
        return connectionFactory.OpenRemoteConnection();
    }
}
