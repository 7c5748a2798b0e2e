using System.Text.RegularExpressions;
using SpecSync.Configuration;
using SpecSync.IO;

namespace SpecSync.Licensing;

#nullable enable

/// <summary>
/// Finds the licence given to a run. This build holds no key to validate a licence, so a licence
/// that is found is reported as not verified; none is ever accepted or made.
/// </summary>
public class LicenseReader
{
    public const string DefaultLicenseFileName = "specsync.lic";

    private readonly IFileSystem _fileSystem;

    public LicenseReader(IFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
    }

    /// <summary>A licence key is one token of key characters, too long for a file name.</summary>
    public static bool IsLicenseKey(string? value) =>
        value != null && value.Length >= 40 && Regex.IsMatch(value, @"^[A-Za-z0-9+/=_\-]+$");

    /// <summary>
    /// The place the licence was looked for and the licence text found there (null when none).
    /// </summary>
    public (string Source, string? License) Read(SpecSyncConfiguration config)
    {
        var toolSettings = config.ToolSettings;
        if (toolSettings.License != null)
            return ("license key (--license or toolSettings/license)", toolSettings.License);

        var path = toolSettings.LicensePath ?? _fileSystem.Path.Combine(config.BaseFolder, DefaultLicenseFileName);
        var license = _fileSystem.File.Exists(path) ? _fileSystem.File.ReadAllText(path).Trim() : null;
        return ($"license file '{path}'", string.IsNullOrEmpty(license) ? null : license);
    }
}
