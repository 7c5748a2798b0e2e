// Stand-in replacement for the Azure DevOps REST API used by specsync's tests and tries (not Azure DevOps itself).
using System.Text.RegularExpressions;

namespace SpecSync.Stubs.AzureDevOps;

#nullable enable

/// <summary>
/// The WIQL understood: <c>SELECT [fields] FROM WorkItems [WHERE c AND c ...] [ORDER BY [System.Id] [ASC|DESC]]</c>, a condition
/// being <c>[field] = v</c>, <c>&lt;&gt; v</c> or <c>IN (v, ...)</c> with a 'string', number or @project; compared as text, ignoring case.
/// </summary>
public class Wiql
{
    private static readonly Regex TokenRegex = new(@"\[[^\]]*\]|'(?:[^']|'')*'|@\w+|-?\d+(?:\.\d+)?|<>|[=(),]|\w+|\S");
    private readonly List<string> _tokens;
    private readonly string _query, _project;
    private int _position;

    private Wiql(string query, string project)
    {
        _query = query;
        _project = project;
        _tokens = TokenRegex.Matches(query).Select(m => m.Value).ToList();
    }

    public static List<int> Query(string query, IEnumerable<AdoWorkItem> workItems, string project) =>
        new Wiql(query, project).Run(workItems);

    private List<int> Run(IEnumerable<AdoWorkItem> workItems)
    {
        Expect("SELECT");
        while (_position < _tokens.Count && !Is("FROM")) _position++;
        Expect("FROM");
        Expect("WORKITEMS");
        var conditions = new List<Func<AdoWorkItem, bool>>();
        if (Accept("WHERE"))
            do conditions.Add(Condition()); while (Accept("AND"));
        var descending = false;
        if (Accept("ORDER"))
        {
            Expect("BY");
            // Azure DevOps can also sort by other fields; this stub refuses them.
            if (!string.Equals(Field(), "System.Id", StringComparison.OrdinalIgnoreCase)) throw Unsupported("ordering other than by [System.Id]");
            descending = Accept("DESC");
            if (!descending) Accept("ASC");
        }
        if (_position < _tokens.Count) throw Unsupported($"'{_tokens[_position]}'");
        var ids = workItems.Where(w => conditions.All(c => c(w))).Select(w => w.Id).Order();
        return (descending ? ids.Reverse() : ids).ToList();
    }

    private Func<AdoWorkItem, bool> Condition()
    {
        var field = Field();
        if (Accept("="))
        {
            var value = Value();
            return w => Equal(w.GetField(field), value);
        }
        if (Accept("<>"))
        {
            var value = Value();
            return w => !Equal(w.GetField(field), value);
        }
        Expect("IN");
        Expect("(");
        var values = new List<string> { Value() };
        while (Accept(",")) values.Add(Value());
        Expect(")");
        return w => values.Any(v => Equal(w.GetField(field), v));
    }

    private static bool Equal(string? fieldValue, string value) => string.Equals(fieldValue, value, StringComparison.OrdinalIgnoreCase);

    private string Field()
    {
        var token = Next();
        return token.StartsWith('[') ? token[1..^1].Trim() : throw Unsupported($"'{token}' where a [field] is expected");
    }

    private string Value()
    {
        var token = Next();
        if (token.Length > 1 && token.StartsWith('\'')) return token[1..^1].Replace("''", "'");
        if (char.IsDigit(token[0]) || token[0] == '-') return token;
        if (token.Equals("@project", StringComparison.OrdinalIgnoreCase)) return _project;
        throw Unsupported($"'{token}' where a value is expected");
    }

    private string Next() => _position < _tokens.Count ? _tokens[_position++] : throw Unsupported("the end of the query");

    private bool Is(string keyword) => _position < _tokens.Count && _tokens[_position].Equals(keyword, StringComparison.OrdinalIgnoreCase);

    private bool Accept(string keyword)
    {
        if (!Is(keyword)) return false;
        _position++;
        return true;
    }

    private void Expect(string keyword)
    {
        if (!Accept(keyword)) throw Unsupported(_position < _tokens.Count ? $"'{_tokens[_position]}' where {keyword} is expected" : $"the end where {keyword} is expected");
    }

    private StubException Unsupported(string what) =>
        new(400, $"The WIQL query is not supported by the Azure DevOps stand-in (unexpected {what}): {_query}");
}
