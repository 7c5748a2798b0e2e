/*
 * Turns the remote settings into a checked connection. It validates and splits the project URL,
 * builds an HttpClient that asks for JSON, optionally accepts one pinned server certificate and
 * sends Basic credentials. It then calls CheckProject, so a wrong URL or wrong credentials fail
 * here rather than on the first real call.
 */
using System.Net.Http.Headers;
using System.Net.Security;
using System.Text;
using SpecSync.Configuration;
using SpecSync.Shared;
using SpecSync.Tracing;

namespace SpecSync.Integration.AzureDevOps;

#nullable enable

/// <summary>Opens the Azure DevOps project of <c>remote/projectUrl</c> with the configured credentials.</summary>
public class AdoRemoteConnectionFactory : IRemoteConnectionFactory
{
    private readonly ISyncSettings _settings;
    private readonly ISpecSyncTracer _tracer;

    public AdoRemoteConnectionFactory(ISyncSettings settings, ISpecSyncTracer tracer)
    {
        _settings = settings;
        _tracer = tracer;
    }

    public IRemoteConnection OpenRemoteConnection()
    {
        var remote = _settings.Configuration.Remote;
        if (string.IsNullOrWhiteSpace(remote.ProjectUrl))
            throw new SpecSyncConfigurationException("The Azure DevOps project URL is not specified: set 'remote/projectUrl' in the configuration.");
        // Splits the configured URL into its collection URL and project name.
        SharedSpecSyncServices.ParseTfsProjectUrl(remote.ProjectUrl, out var collectionUrl, out var project);

        var handler = new HttpClientHandler();
        if (!string.IsNullOrWhiteSpace(remote.IgnoreCertificateErrorsForThumbprint))
        {
            var thumbprint = NormalizeThumbprint(remote.IgnoreCertificateErrorsForThumbprint);
            // Certificates that pass normal validation are accepted as usual. A certificate with
            // errors is accepted only when its thumbprint matches the configured one after both
            // are normalized, so "ab:cd ef" and "ABCDEF" match.
            handler.ServerCertificateCustomValidationCallback = (_, certificate, _, errors) =>
                errors == SslPolicyErrors.None || certificate != null && NormalizeThumbprint(certificate.Thumbprint) == thumbprint;
        }
        var httpClient = new HttpClient(handler);
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Basic authentication is added when either value is set, so a personal access token given
        // alone as the password is sent as ":token".
        if (!string.IsNullOrEmpty(remote.User) || !string.IsNullOrEmpty(remote.Password))
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes($"{remote.User}:{remote.Password}")));

        var connection = new AdoRemoteConnection(httpClient, collectionUrl, project);
        connection.CheckProject();
        _tracer.LogVerbose($"Connected to project '{project}' at '{collectionUrl}'{(string.IsNullOrEmpty(remote.User) ? "" : $" as '{remote.User}'")}.");
        return connection;
    }

    /// <summary>The hexadecimal digits only (no spaces, colons or invisible marks), upper case.</summary>
    private static string NormalizeThumbprint(string thumbprint) =>
        new string(thumbprint.Where(char.IsAsciiHexDigit).ToArray()).ToUpperInvariant();
}
