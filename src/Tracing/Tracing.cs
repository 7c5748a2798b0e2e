using SpecSync.Configuration;
using SpecSync.IO;

namespace SpecSync.Tracing;

#nullable enable

public enum TraceHighlight
{
    Warning,
    Success,
    Command,
    Failed
}

public enum WarningCode
{
    ConfigurationWarning,
    PluginSignatureValidationCheckFailed,
    LocalTestCaseSkipped,
    TestCaseWithoutTestPoint,
    TestResultNotMatched,
    MultipleClones
}

/// <summary>
/// Sets the console foreground color until disposed.
/// </summary>
public sealed class ConsoleColorizer : IDisposable
{
    private readonly ConsoleColor _originalColor;

    public ConsoleColorizer(ConsoleColor color)
    {
        // Saved before the change so Dispose restores it.
        _originalColor = Console.ForegroundColor;
        Console.ForegroundColor = color;
    }

    public void Dispose() => Console.ForegroundColor = _originalColor;

    public static ConsoleColor GetColor(TraceHighlight? highlight) => highlight switch
    {
        TraceHighlight.Warning => ConsoleColor.Yellow,
        TraceHighlight.Success => ConsoleColor.Green,
        TraceHighlight.Command => ConsoleColor.Cyan,
        TraceHighlight.Failed => ConsoleColor.Red,
        _ => Console.ForegroundColor
    };
}

public interface ITraceListener
{
    void WriteLine(string message, TraceHighlight? highlight = null);
}

public class ConsoleTraceListener : ITraceListener
{
    public void WriteLine(string message, TraceHighlight? highlight = null)
    {
        using (new ConsoleColorizer(ConsoleColorizer.GetColor(highlight)))
            Console.WriteLine(message);
    }
}

public interface ISpecSyncTracer
{
    int WarningCount { get; }
    int ErrorCount { get; }
    void Log(string message, TraceHighlight? highlight = null);
    void LogVerbose(string message);
    void LogDiag(string category, string message);
    bool IsDiagCategoryEnabled(string category);
    void TraceWarning(WarningCode code, string message);
    void TraceError(string message);
}

/// <summary>
/// Writes the output of a run to the trace listener, and to <c>toolSettings/logFile</c> when set,
/// according to <c>toolSettings/outputLevel</c> and <c>diagCategories</c>.
/// </summary>
public class SpecSyncTracer : ISpecSyncTracer
{
    private readonly ISyncSettings _settings;
    private readonly ITraceListener _listener;

    public SpecSyncTracer(ISyncSettings settings, ITraceListener listener)
    {
        _settings = settings;
        _listener = listener;
    }

    private ToolSettingsConfiguration ToolSettings => _settings.Configuration.ToolSettings;

    public int WarningCount { get; private set; }
    public int ErrorCount { get; private set; }

    public void Log(string message, TraceHighlight? highlight = null)
    {
        // Log writes at any level above Quiet; LogVerbose needs Verbose or higher.
        if (ToolSettings.OutputLevel > OutputLevel.Quiet)
            Write(message, highlight);
    }

    public void LogVerbose(string message)
    {
        if (ToolSettings.OutputLevel >= OutputLevel.Verbose)
            Write(message, null);
    }

    public void LogDiag(string category, string message)
    {
        if (IsDiagCategoryEnabled(category))
            Write($"[{category}] {message}", null);
    }

    public bool IsDiagCategoryEnabled(string category) =>
        ToolSettings.DiagCategories?.Contains(category, StringComparer.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Warnings and errors are written and counted at every output level; the code is not written.
    /// </summary>
    public void TraceWarning(WarningCode code, string message)
    {
        WarningCount++;
        Write($"WARNING: {message}", TraceHighlight.Warning);
    }

    public void TraceError(string message)
    {
        ErrorCount++;
        Write($"ERROR: {message}", TraceHighlight.Failed);
    }

    private void Write(string message, TraceHighlight? highlight)
    {
        _listener.WriteLine(message, highlight);
        // Only messages that pass the level checks reach the log file, without their highlight.
        LogFileWriter.Append(ToolSettings.LogFile, message);
    }
}

/// <summary>
/// Logs verbose messages before a run's tracer exists (e.g. while the configuration is set up).
/// </summary>
public class SimpleSpecSyncLogger
{
    private readonly IFileSystem _fileSystem;
    private readonly SpecSyncConfiguration _configuration;

    public SimpleSpecSyncLogger(IFileSystem fileSystem, SpecSyncConfiguration configuration)
    {
        _fileSystem = fileSystem;
        _configuration = configuration;
    }

    public void LogVerbose(string message)
    {
        if (_configuration.ToolSettings.OutputLevel < OutputLevel.Verbose)
            return;
        Console.WriteLine(message);
        // Writes to the console directly, not through a trace listener.
        LogFileWriter.Append(_configuration.ToolSettings.LogFile, message, _fileSystem);
    }
}

internal static class LogFileWriter
{
    public static void Append(string? logFile, string message, IFileSystem? fileSystem = null)
    {
        if (logFile != null)
            (fileSystem ?? FileSystem.Instance).File.AppendAllText(logFile, message + Environment.NewLine);
    }
}
