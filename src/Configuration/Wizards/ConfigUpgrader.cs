/*
 * Upgrades a configuration file by moving renamed settings to their current paths. Upgrade
 * resolves the file (a folder means its specsync.json), loads it as JSON through
 * SpecSyncConfigFileWriter, and applies every entry of the move table in order. Move looks up the
 * earlier path ignoring case, creates missing target sections, and returns a description of the
 * change or null. The file is saved only when at least one move changed it, so an up-to-date file
 * is left untouched.
 */
using Newtonsoft.Json.Linq;
using SpecSync.IO;
using SpecSync.Tracing;

namespace SpecSync.Configuration.Wizards;

#nullable enable

/// <summary>
/// Rewrites a configuration file of an earlier version: the earlier settings move to the current
/// ones with their values; everything else in the file stays as it was.
/// </summary>
public class ConfigUpgrader
{
    /// <summary>
    /// Each entry gives the earlier path, the current path and an optional conversion of the value;
    /// paths use '/' between sections as in the override syntax.
    /// </summary>
    private static readonly (string From, string To, Func<JToken, JToken>? Convert)[] _moves =
    {
        ("synchronization/pull/enableCreatingScenariosForNewTestCases", "synchronization/pull/enableCreatingNewLocalTestCases", null),
        ("synchronization/pull/enableChangingExistingScenarios", "synchronization/pull/enableChangingExistingLocalTestCases", null),
        ("toolSettings/tagFilter", "toolSettings/localTestCaseFilter", null),
        ("publishTestResults/testResult/files", "publishTestResults/testResult/sources", ToSources),
        ("publishTestResults/testResult/fileFormat", "publishTestResults/testResult/resultFormat", null),
        ("publishTestResults/runName", "publishTestResults/testRunSettings/name", null),
        ("publishTestResults/runComment", "publishTestResults/testRunSettings/comment", null),
        ("publishTestResults/testResultComment", "publishTestResults/testResultSettings/comment", null),
        ("publishTestResults/testSuite/name", "publishTestResults/testSuite/titleSearch", null),
        ("publishTestResults/testSuite/testPlanId", "publishTestResults/testSuite/testPlan", ToTestPlan)
    };

    private readonly ISpecSyncTracer _tracer;
    private readonly IFileSystem _fileSystem;
    private readonly SpecSyncProduct _product;

    public ConfigUpgrader(ISpecSyncTracer tracer, IFileSystem fileSystem, SpecSyncProduct product)
    {
        _tracer = tracer;
        _fileSystem = fileSystem;
        _product = product;
    }

    public CommandResult Upgrade(ConfigUpgradeContext context)
    {
        // With no path given, specsync.json in the current directory is upgraded.
        var filePath = _fileSystem.Path.GetFullPath(context.ConfigFilePath ?? SpecSyncConfigurationLoader.ConfigFileName);
        if (_fileSystem.Directory.Exists(filePath))
            filePath = _fileSystem.Path.Combine(filePath, SpecSyncConfigurationLoader.ConfigFileName);
        var writer = SpecSyncConfigFileWriter.Load(filePath, _product, _fileSystem);

        // ToList runs every move against the JSON; OfType drops the nulls of settings the file
        // does not have.
        var changes = _moves.Select(m => Move(writer.Json, m.From, m.To, m.Convert)).OfType<string>().ToList();
        if (changes.Count == 0)
        {
            _tracer.Log($"The configuration file '{filePath}' is up to date.");
            return CommandResult.Success;
        }

        _tracer.Log($"Upgrading the configuration file '{filePath}':");
        foreach (var change in changes)
            _tracer.Log("  " + change);
        writer.Save();
        _tracer.Log($"The configuration file has been upgraded ({changes.Count} changes).", TraceHighlight.Success);
        return CommandResult.Success;
    }

    /// <summary>
    /// Moves the setting at <paramref name="from"/> to <paramref name="to"/> (into its place when
    /// both are in one section) and returns the change; null when the file has no such setting.
    /// When the current setting is already there, the earlier one is dropped.
    /// </summary>
    private static string? Move(JObject json, string from, string to, Func<JToken, JToken>? convert)
    {
        JObject? section = json;
        var fromSegments = from.Split('/');
        // The section becomes null as soon as one part of the earlier path is missing or is not an
        // object, and later steps keep it null.
        foreach (var segment in fromSegments[..^1])
            section = section?.Property(segment, StringComparison.OrdinalIgnoreCase)?.Value as JObject;
        var source = section?.Property(fromSegments[^1], StringComparison.OrdinalIgnoreCase);
        if (source == null)
            return null;

        var target = json;
        var toSegments = to.Split('/');
        foreach (var segment in toSegments[..^1])
        {
            var property = target.Property(segment, StringComparison.OrdinalIgnoreCase);
            // A section that is missing, or holds a non-object value, is replaced by a new empty
            // object so the setting has a place to go.
            if (property?.Value is not JObject child)
            {
                child = new JObject();
                if (property != null)
                    property.Value = child;
                else
                    target.Add(segment, child);
            }
            target = child;
        }

        var name = toSegments[^1];
        string change;
        // When the current setting is already present it wins: the earlier one is removed and its
        // value is discarded.
        if (target.Property(name, StringComparison.OrdinalIgnoreCase) != null)
            change = $"{from}: removed, {to} is already set";
        else
        {
            // A null value is moved as it is, without the conversion.
            var moved = new JProperty(name, convert == null || source.Value.Type == JTokenType.Null ? source.Value : convert(source.Value));
            // When both settings share a section, the new one goes right after the old one so the
            // file keeps its order; for example fileFormat becomes resultFormat in the same spot.
            if (source.Parent == target)
                source.AddAfterSelf(moved);
            else
                target.Add(moved);
            change = $"{from} -> {to}";
        }
        source.Remove();
        return change;
    }

    /// <summary>
    /// A single file or an array of files becomes an array of source objects: "a.trx" gives
    /// [{"value":"a.trx"}].
    /// </summary>
    private static JToken ToSources(JToken files) =>
        new JArray((files is JArray array ? array.ToArray() : new[] { files }).Select(file => new JObject { ["value"] = file }));

    /// <summary>
    /// Prefixes '#' to the earlier id: 42 becomes "#42", and "#42" stays "#42" because any leading
    /// '#' is trimmed first.
    /// </summary>
    private static JToken ToTestPlan(JToken testPlanId) => "#" + testPlanId.ToString().TrimStart('#');
}
