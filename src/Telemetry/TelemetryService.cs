// Stand-in: no statistics server exists for this build, so nothing is collected or sent.
namespace SpecSync.Telemetry;

#nullable enable

public class TelemetryService
{
    public static TelemetryService Instance { get; } = new();

    public static ClientIdProvider ClientIdProvider { get; } = new();

    /// <summary>False when <c>toolSettings/disableStats</c> is set.</summary>
    public bool IsEnabled { get; set; } = true;

    public Task WaitToFinish() => Task.CompletedTask;
}

public class ClientIdProvider
{
    public string? BaseFolder { get; private set; }

    public void SetBaseFolder(string baseFolder) => BaseFolder = baseFolder;
}
