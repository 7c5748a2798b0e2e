using System.Text;
using SpecSync.IO;

namespace SpecSync.Synchronization;

#nullable enable

/// <summary>
/// Edits a feature file line by line; what is not touched stays byte for byte, line ends
/// included. Line and column numbers are 1-based, as in the Gherkin AST: edit from the bottom of
/// the file up so the numbers of the lines not yet edited stay valid.
/// </summary>
public class FeatureFileEditor
{
    private readonly IFileSystem _fileSystem;
    private readonly List<string> _lines;
    private readonly List<string> _lineEnds;
    private readonly string _newLine;
    private readonly bool _hasByteOrderMark;

    public string FilePath { get; }
    public bool IsChanged { get; private set; }

    public FeatureFileEditor(IFileSystem fileSystem, string filePath)
    {
        _fileSystem = fileSystem;
        FilePath = filePath;
        var bytes = fileSystem.File.ReadAllBytes(filePath);
        _hasByteOrderMark = bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble);
        var content = Encoding.UTF8.GetString(bytes.AsSpan(_hasByteOrderMark ? Encoding.UTF8.Preamble.Length : 0));
        var parts = System.Text.RegularExpressions.Regex.Split(content, "(\r\n|\n)");
        _lines = parts.Where((_, i) => i % 2 == 0).ToList();
        _lineEnds = parts.Where((_, i) => i % 2 == 1).ToList();
        _newLine = _lineEnds.FirstOrDefault() ?? Environment.NewLine;
        _lineEnds.Add("");
    }

    public string GetLine(int line) => _lines[line - 1];

    public static string GetIndent(string text) => text[..(text.Length - text.TrimStart().Length)];

    /// <summary>Replaces <paramref name="oldText"/> standing at the column of the line.</summary>
    public void ReplaceAt(int line, int column, string oldText, string newText)
    {
        var text = _lines[line - 1];
        if (string.CompareOrdinal(text, column - 1, oldText, 0, oldText.Length) != 0)
            throw new SpecSyncException($"The feature file '{FilePath}' has changed at line {line}.");
        _lines[line - 1] = text[..(column - 1)] + newText + text[(column - 1 + oldText.Length)..];
        IsChanged = true;
    }

    /// <summary>Replaces the lines from <paramref name="firstLine"/> to <paramref name="lastLine"/> (inclusive; a last line before the first inserts).</summary>
    public void ReplaceLines(int firstLine, int lastLine, IEnumerable<string> newLines)
    {
        var count = Math.Max(0, lastLine - firstLine + 1);
        var inserted = newLines.ToList();
        _lines.RemoveRange(firstLine - 1, count);
        _lineEnds.RemoveRange(firstLine - 1, count);
        _lines.InsertRange(firstLine - 1, inserted);
        _lineEnds.InsertRange(firstLine - 1, inserted.Select(_ => _newLine));
        IsChanged = true;
    }

    /// <summary>Adds a tag to the scenario: after its last tag, or on a new tag line above it.</summary>
    public void AddTag(LocalTestCase testCase, string tag)
    {
        var lastTag = testCase.Scenario.Tags.LastOrDefault();
        if (lastTag != null)
        {
            ReplaceAt(lastTag.Location.Line, lastTag.Location.Column, lastTag.Name, lastTag.Name + " " + tag);
            return;
        }
        var scenarioLine = testCase.Scenario.Location.Line;
        ReplaceLines(scenarioLine, scenarioLine - 1, [GetIndent(GetLine(scenarioLine)) + tag]);
    }

    public void Save()
    {
        if (IsChanged)
            _fileSystem.File.WriteAllText(FilePath, string.Concat(_lines.Select((l, i) => l + _lineEnds[i])), new UTF8Encoding(_hasByteOrderMark));
    }
}
