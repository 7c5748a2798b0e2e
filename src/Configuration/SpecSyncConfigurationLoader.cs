/*
 * Loads the configuration a command runs with. Load makes the path absolute, may search parent
 * folders for the file, reads the user file and the project file, and then appends the user file's
 * known remotes after the project's. The user file is read into a separate object, so none of its
 * other settings reach the result. LoadSingle reads one file and makes its relative paths absolute
 * against that file's folder, which also becomes the configuration base folder.
 */
using Newtonsoft.Json;
using SpecSync.IO;

namespace SpecSync.Configuration;

#nullable enable

public interface ISpecSyncConfigurationLoader
{
    SpecSyncConfiguration Load(string configFilePath, SpecSyncConfigurationLoadingOptions options);
}

/// <summary>
/// Loads <c>specsync.json</c> and the user configuration's <c>knownRemotes</c>.
/// </summary>
public class SpecSyncConfigurationLoader : ISpecSyncConfigurationLoader
{
    public const string ConfigFileName = "specsync.json";

    /// <summary>
    /// The user file is specsync-user.json in a .specsync folder of the user profile; DoNotVerify
    /// returns the profile path even when it does not exist.
    /// </summary>
    public static string UserConfigFilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify), ".specsync", "specsync-user.json");

    protected IFileSystemActions FileSystemActions { get; }

    public SpecSyncConfigurationLoader() : this(new SpecSyncFileSystemActions(FileSystem.Instance))
    {
    }

    public SpecSyncConfigurationLoader(IFileSystemActions fileSystemActions)
    {
        FileSystemActions = fileSystemActions;
    }

    /// <summary>
    /// With <see cref="SpecSyncConfigurationLoadingOptions.AllowSearchForConfigFile"/> a missing
    /// file is searched for in the parent folders; with
    /// <see cref="SpecSyncConfigurationLoadingOptions.AllowMissingConfigurationFile"/> a missing
    /// file gives an empty configuration based in its folder.
    /// </summary>
    public SpecSyncConfiguration Load(string configFilePath, SpecSyncConfigurationLoadingOptions options)
    {
        var config = new SpecSyncConfiguration { LoadingOptions = options };
        var fileSystem = FileSystemActions.FileSystem;
        // The path is made absolute first, so the parent-folder search and the base folder work
        // from a full path.
        configFilePath = fileSystem.Path.GetFullPath(configFilePath);

        if (options.HasFlag(SpecSyncConfigurationLoadingOptions.AllowSearchForConfigFile))
            configFilePath = FindConfigFile(configFilePath) ?? configFilePath;

        var userConfig = new SpecSyncConfiguration();
        if (FileSystemActions.FileExists(UserConfigFilePath))
            ReadFile(UserConfigFilePath, userConfig);

        // A missing file is only tolerated with AllowMissingConfigurationFile; otherwise
        // LoadSingle runs anyway and throws the not-found error.
        if (FileSystemActions.FileExists(configFilePath) || !options.HasFlag(SpecSyncConfigurationLoadingOptions.AllowMissingConfigurationFile))
            LoadSingle(configFilePath, config);
        else
            config.ConfigurationBaseFolder = fileSystem.Path.GetDirectoryName(configFilePath)!;

        config.KnownRemotes.AddRange(userConfig.KnownRemotes);
        return config;
    }

    /// <summary>
    /// Searches for the same file name from the file's own folder up to the root: for
    /// /a/b/specsync.json it tries /a/b, then /a, then /. The loop ends when GetDirectoryName
    /// returns null at the root, and null is returned when no folder has the file.
    /// </summary>
    private string? FindConfigFile(string configFilePath)
    {
        var fileSystem = FileSystemActions.FileSystem;
        var fileName = fileSystem.Path.GetFileName(configFilePath);
        for (var folder = fileSystem.Path.GetDirectoryName(configFilePath); folder != null; folder = fileSystem.Path.GetDirectoryName(folder))
        {
            var candidate = fileSystem.Path.Combine(folder, fileName);
            if (FileSystemActions.FileExists(candidate))
                return candidate;
        }
        return null;
    }

    /// <summary>
    /// Reads one configuration file into the configuration; relative paths in it are made
    /// absolute against its folder.
    /// </summary>
    public virtual void LoadSingle(string? configFilePath, SpecSyncConfiguration config)
    {
        if (!FileSystemActions.FileExists(configFilePath))
            throw new SpecSyncConfigurationException($"The configuration file '{configFilePath}' was not found in the folder or its parent folders. Use 'specsync init' to create one.");

        ReadFile(configFilePath!, config);

        var fileSystem = FileSystemActions.FileSystem;
        var baseFolder = fileSystem.Path.GetDirectoryName(fileSystem.Path.GetFullPath(configFilePath!))!;
        config.ConfigFilePath = configFilePath;
        config.ConfigurationBaseFolder = baseFolder;

        string? ToFullPath(string? path) => path == null ? null : FileSystemActions.GetFullPath(path, baseFolder);
        var toolSettings = config.ToolSettings;
        toolSettings.LicensePath = ToFullPath(toolSettings.LicensePath);
        toolSettings.LogFile = ToFullPath(toolSettings.LogFile);
        config.ReLink.WorkItemClonesFile = ToFullPath(config.ReLink.WorkItemClonesFile);
        // A missing sources list is treated as empty; sources that already name a base folder keep
        // it.
        foreach (var source in config.PublishTestResults.TestResult.Sources ?? new())
            source.BaseFolder ??= baseFolder;
    }

    private void ReadFile(string configFilePath, SpecSyncConfiguration config)
    {
        try
        {
            // The file is populated onto the given instance, so settings it does not name keep
            // their current values.
            JsonConvert.PopulateObject(FileSystemActions.ReadAllText(configFilePath), config, ConfigUtils.SerializerSettings);
        }
        catch (JsonException ex)
        {
            throw new SpecSyncConfigurationException($"The configuration file '{configFilePath}' is invalid: {ex.Message}", ex);
        }
    }
}
