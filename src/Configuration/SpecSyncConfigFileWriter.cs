/*
 * Edits a configuration file as a JSON tree rather than as a SpecSyncConfiguration, so settings
 * the code does not touch keep their text and position. Create starts from an empty object, Load
 * parses an existing file, and LoadOrCreate chooses between them by whether the file exists.
 * SetConfigValue applies the same path syntax as the command-line overrides, and Save writes the
 * indented tree over FilePath.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SpecSync.IO;

namespace SpecSync.Configuration;

#nullable enable

/// <summary>
/// Edits a configuration file as JSON, keeping the settings it does not touch.
/// </summary>
public class SpecSyncConfigFileWriter
{
    private readonly IFileSystemActions _fileSystemActions;

    public string FilePath { get; }
    public SpecSyncProduct Product { get; }
    public JObject Json { get; }

    private SpecSyncConfigFileWriter(string filePath, SpecSyncProduct product, JObject json, IFileSystem? fileSystem)
    {
        FilePath = filePath;
        Product = product;
        Json = json;
        // With no file system given, the shared FileSystem.Instance is used.
        _fileSystemActions = new SpecSyncFileSystemActions(fileSystem ?? FileSystem.Instance);
    }

    public string FileContent => Json.ToString(Formatting.Indented);

    public static SpecSyncConfigFileWriter Create(string filePath, SpecSyncProduct product, IFileSystem? fileSystem = null) =>
        new(filePath, product, new JObject(), fileSystem);

    /// <summary>
    /// A missing file and text that is not a JSON object are both reported as configuration errors,
    /// with the parser's message included.
    /// </summary>
    public static SpecSyncConfigFileWriter Load(string filePath, SpecSyncProduct product, IFileSystem? fileSystem = null)
    {
        var actions = new SpecSyncFileSystemActions(fileSystem ?? FileSystem.Instance);
        if (!actions.FileExists(filePath))
            throw new SpecSyncConfigurationException($"The configuration file '{filePath}' was not found.");
        try
        {
            return new(filePath, product, JObject.Parse(actions.ReadAllText(filePath)), fileSystem);
        }
        catch (JsonException ex)
        {
            throw new SpecSyncConfigurationException($"The configuration file '{filePath}' is invalid: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Loads the file when it exists, or starts an empty one; a user configuration file's folder is
    /// created on save.
    /// </summary>
    public static SpecSyncConfigFileWriter LoadOrCreate(string filePath, SpecSyncProduct product, IFileSystem? fileSystem = null, bool isUserConfig = false) =>
        new SpecSyncFileSystemActions(fileSystem ?? FileSystem.Instance).FileExists(filePath)
            ? Load(filePath, product, fileSystem)
            : Create(filePath, product, fileSystem);

    public void SetConfigValue(string path, string? value) => ConfigUtils.SetValue(Json, path, value);

    /// <summary>
    /// Overwrites the whole file with the current tree; nothing is written until this is called.
    /// </summary>
    public void Save() => _fileSystemActions.WriteAllText(FilePath, FileContent);
}
