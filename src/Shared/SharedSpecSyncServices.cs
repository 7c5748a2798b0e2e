namespace SpecSync.Shared;

#nullable enable

public static class SharedSpecSyncServices
{
    /// <summary>
    /// Splits a project URL (<c>https://server/collection/project</c>) into the URL of its
    /// collection and the (unescaped) project name.
    /// </summary>
    public static void ParseTfsProjectUrl(string projectUrl, out string serverUrl, out string project)
    {
        var trimmed = projectUrl.Trim().TrimEnd('/');
        var lastSlash = trimmed.LastIndexOf('/');
        if (lastSlash < 0 || trimmed[..lastSlash].EndsWith("/"))
            throw new SpecSync.Configuration.SpecSyncConfigurationException($"Invalid project URL '{projectUrl}'. Use the URL of the project, e.g. 'https://dev.azure.com/myorg/MyProject'.");
        serverUrl = trimmed[..lastSlash];
        project = Uri.UnescapeDataString(trimmed[(lastSlash + 1)..]);
    }
}
