using BoDi;

namespace SpecSync.Utils;

#nullable enable

public static class Splitter
{
    /// <summary>Splits at the delimiter and trims the parts; empty parts are kept.</summary>
    public static string[] Split(string value, char delimiter) =>
        value.Split(delimiter).Select(part => part.Trim()).ToArray();
}

public static class StringExtensions
{
    public static string ToCamelCase(this string value) =>
        string.IsNullOrEmpty(value) ? value : char.ToLowerInvariant(value[0]) + value[1..];
}

public class UserInteractiveSessionRequiredException : SpecSyncException
{
    public UserInteractiveSessionRequiredException() : base("This operation requires an interactive session.")
    {
    }
}

public class UserInputCancelledException : SpecSyncException
{
    public UserInputCancelledException() : base("The input was cancelled.")
    {
    }
}

/// <summary>
/// A BoDi container with a name, to tell the containers of a run apart.
/// </summary>
public class SpecSyncObjectContainer : ObjectContainer
{
    public string Name { get; }

    public SpecSyncObjectContainer(string name, IObjectContainer? baseContainer = null) : base(baseContainer)
    {
        Name = name;
    }

    public override string ToString() => $"Container: {Name}";
}
