using System.Security.Cryptography;
using System.Text;

namespace SpecSync.Synchronization.Hashing;

#nullable enable

/// <summary>
/// Tells whether a Test Case and a scenario differ: both are turned into the synchronized Test
/// Case fields, and equal hashes mean nothing to synchronize.
/// </summary>
public interface ITestCaseSyncHashCalculator
{
    string Calculate(IEnumerable<KeyValuePair<string, string?>> fields);
}

public class TestCaseSyncHashCalculator : ITestCaseSyncHashCalculator
{
    public const string TagsField = "System.Tags";

    /// <summary>
    /// Missing and empty fields count as equal, line ends and surrounding white space are ignored,
    /// and tags are compared as a set.
    /// </summary>
    public string Calculate(IEnumerable<KeyValuePair<string, string?>> fields)
    {
        var text = new StringBuilder();
        foreach (var (name, value) in fields.Where(f => !string.IsNullOrWhiteSpace(f.Value)).OrderBy(f => f.Key, StringComparer.Ordinal))
            text.Append(name).Append('=').Append(Normalize(name, value!)).Append('\n');
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }

    private static string Normalize(string name, string value)
    {
        if (name == TagsField)
            return string.Join(";", value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .OrderBy(t => t, StringComparer.OrdinalIgnoreCase));
        return value.Replace("\r\n", "\n").Trim();
    }
}
