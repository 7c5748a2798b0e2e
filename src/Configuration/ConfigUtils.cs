/*
 * Applies command-line overrides by editing the configuration as JSON. OverrideConfigSettings
 * serializes the configuration, hands each 'path=value' to SetValue and then populates the same
 * object from the edited JSON. SetValue walks the path one segment at a time, keeping each JSON
 * node and the CLR type it maps to side by side. ResolveProperty maps a segment to its JSON name
 * and type through the shared contract resolver, and ToJson turns the text value into a token of
 * that type. The serializer settings and the path walk use that one resolver, so path names and
 * written names agree.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using SpecSync.IO;
using SpecSync.Utils;

namespace SpecSync.Configuration;

#nullable enable

/// <summary>
/// The JSON form of the configuration and the <c>section/setting=value</c> path syntax shared by
/// <c>--configOverride</c> and <see cref="SpecSyncConfigFileWriter"/>: <c>list[]/x</c> appends an
/// entry, <c>list[^1]/y</c> (or <c>list[0]/y</c>) addresses an existing one.
/// </summary>
public static class ConfigUtils
{
    /// <summary>
    /// Property names become camelCase, but dictionary keys are kept as written, so CustomSettings
    /// entries keep the user's spelling; SetValue resolves properties through this same instance.
    /// </summary>
    private static readonly DefaultContractResolver _contractResolver = new() { NamingStrategy = new CamelCaseNamingStrategy { ProcessDictionaryKeys = false } };

    /// <summary>
    /// Replace makes populating build new lists and objects instead of adding to the existing ones,
    /// so populating from a full serialized copy does not double list entries such as knownRemotes.
    /// </summary>
    public static readonly JsonSerializerSettings SerializerSettings = new()
    {
        ContractResolver = _contractResolver,
        Converters = { new StringEnumConverter(new CamelCaseNamingStrategy()) },
        ObjectCreationHandling = ObjectCreationHandling.Replace,
        NullValueHandling = NullValueHandling.Ignore,
        Formatting = Formatting.Indented
    };

    /// <summary>
    /// Returns at once on null or empty input without calling onApplied; otherwise onApplied gets
    /// every override on its own line, each indented by two spaces.
    /// </summary>
    public static void OverrideConfigSettings(SpecSyncConfiguration config, string[]? configOverrides, IFileSystem fileSystem, Action<string> onApplied)
    {
        if (configOverrides == null || configOverrides.Length == 0)
            return;

        var json = JObject.FromObject(config, JsonSerializer.Create(SerializerSettings));
        foreach (var configOverride in configOverrides)
        {
            // Only the first '=' splits, so the value may contain '=':
            // 'toolSettings/localTestCaseFilter=a=b' gives the path
            // 'toolSettings/localTestCaseFilter' and the value 'a=b'; the path is trimmed but the
            // value is kept as typed.
            var separatorIndex = configOverride.IndexOf('=');
            if (separatorIndex < 0)
                throw new SpecSyncConfigurationException($"Invalid configuration override '{configOverride}'. Use the 'section/setting=value' format.");
            SetValue(json, configOverride[..separatorIndex].Trim(), configOverride[(separatorIndex + 1)..]);
        }

        // The edited tree is turned back into text and populated into the original object, so
        // references to this configuration instance see the overrides.
        JsonConvert.PopulateObject(json.ToString(), config, SerializerSettings);
        onApplied(string.Join(Environment.NewLine, configOverrides.Select(o => "  " + o)));
    }

    /// <summary>
    /// Sets the setting at the path in the JSON of a <see cref="SpecSyncConfiguration"/>; a path
    /// that names no setting, or a value the setting can't take, is a configuration error.
    /// </summary>
    public static void SetValue(JObject root, string path, string? value)
    {
        // Empty segments are dropped, so 'a//b' and '/a/b/' address the same setting as 'a/b'.
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
            throw new SpecSyncConfigurationException($"Invalid configuration setting path '{path}'.");

        JToken current = root;
        var type = typeof(SpecSyncConfiguration);
        for (var i = 0; i < segments.Length; i++)
        {
            // A segment is a name with no brackets and an optional index that is empty, digits, or
            // '^' and digits: 'sources[]' gives "", 'sources[0]' gives "0" and 'sources[^1]' gives
            // "^1".
            var match = Regex.Match(segments[i], @"^(?<name>[^\[\]]+)(\[(?<index>\^?\d*)\])?$");
            if (!match.Success)
                throw new SpecSyncConfigurationException($"Invalid configuration setting path '{path}'.");
            var name = match.Groups["name"].Value;
            var isLast = i == segments.Length - 1;

            // The segment is matched to the JSON property name, which is then used as the key, so
            // a differently cased 'ToolSettings' still writes 'toolSettings'.
            var (propertyName, propertyType) = ResolveProperty(type, name, path);
            var parent = (JObject)current;
            if (match.Groups["index"].Success)
            {
                var itemType = (_contractResolver.ResolveContract(propertyType) as JsonArrayContract)?.CollectionItemType
                    ?? throw new SpecSyncConfigurationException($"The configuration setting '{name}' in '{path}' is not a list.");
                // A missing list, or a non-list value in its place, is replaced by an empty array
                // before the index is applied.
                if (parent[propertyName] is not JArray array)
                    parent[propertyName] = array = new JArray();
                var index = match.Groups["index"].Value;
                JToken item;
                if (index == "")
                {
                    // '[]' always appends: on the last segment the new item is the converted
                    // value, otherwise an empty object that the next segments fill in.
                    item = isLast ? ToJson(value, itemType, path) : new JObject();
                    array.Add(item);
                }
                else
                {
                    // '^n' counts from the end: with 3 entries '^1' gives 2, the last one, while
                    // '^0' gives 3 and is rejected as out of range.
                    var position = index.StartsWith("^") ? array.Count - int.Parse(index[1..]) : int.Parse(index);
                    if (position < 0 || position >= array.Count)
                        throw new SpecSyncConfigurationException($"The list '{name}' has no entry {index} in '{path}'.");
                    // On the last segment the entry is replaced; otherwise the existing entry
                    // becomes the node the next segment works on.
                    if (isLast)
                        array[position] = ToJson(value, itemType, path);
                    item = array[position];
                }
                current = item;
                type = itemType;
            }
            else if (isLast)
            {
                parent[propertyName] = ToJson(value, propertyType, path);
            }
            else
            {
                // Intermediate sections that are missing, or hold a non-object such as null for
                // 'jira', get a new empty object.
                if (parent[propertyName] is not JObject child)
                    parent[propertyName] = child = new JObject();
                current = child;
                type = propertyType;
            }
        }
    }

    /// <summary>
    /// Dictionary types such as CustomSettings accept any name as written, typed by their value
    /// type; other types need a property that is not ignored, so JsonIgnore properties like Product
    /// cannot be set by a path.
    /// </summary>
    private static (string Name, Type Type) ResolveProperty(Type type, string name, string path)
    {
        var contract = _contractResolver.ResolveContract(type);
        if (contract is JsonDictionaryContract dictionaryContract)
            return (name, dictionaryContract.DictionaryValueType ?? typeof(string));
        var property = (contract as JsonObjectContract)?.Properties.GetClosestMatchProperty(name);
        if (property == null || property.Ignored)
            throw new SpecSyncConfigurationException($"The configuration setting path '{path}' is invalid: '{name}' is not a setting of '{type.Name}'.");
        return (property.PropertyName!, property.PropertyType!);
    }

    private static JToken ToJson(string? value, Type type, string path)
    {
        if (value == null)
            return JValue.CreateNull();
        // Nullable types are unwrapped, so an int? setting such as a test suite id parses as an
        // int.
        var targetType = Nullable.GetUnderlyingType(type) ?? type;
        try
        {
            if (targetType == typeof(string))
                return new JValue(value);
            if (targetType == typeof(bool))
                return new JValue(bool.Parse(value));
            if (targetType == typeof(int))
                return new JValue(int.Parse(value));
            // Enum names are parsed ignoring case, so 'verbose' selects OutputLevel.Verbose.
            if (targetType.IsEnum)
                return new JValue(Enum.Parse(targetType, value, true).ToString()!.ToCamelCase());
            if (_contractResolver.ResolveContract(targetType) is JsonArrayContract)
                return new JArray(value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            if (targetType == typeof(TestResultSource))
                return new JObject { ["value"] = value };
            // Any other type expects literal JSON text, such as a whole object.
            return JToken.Parse(value);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or JsonException)
        {
            throw new SpecSyncConfigurationException($"Invalid value '{value}' for the configuration setting '{path}'.", ex);
        }
    }
}
