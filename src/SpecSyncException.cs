namespace SpecSync;

#nullable enable

/// <summary>
/// An error of the tool that is reported to the user with its message.
/// </summary>
public class SpecSyncException : Exception
{
    public SpecSyncException(string message, Exception? innerException = null) : base(message, innerException)
    {
    }
}
