namespace SpecSync;

/// <summary>
/// The outcome of a command; the value is the process exit code.
/// </summary>
public enum CommandResult
{
    Success = 0,
    Warnings = 5,
    Errors = 10,
    ApplicationError = 90,
    ConfigurationError = 100
}
