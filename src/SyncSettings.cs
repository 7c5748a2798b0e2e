using SpecSync.Configuration;

namespace SpecSync;

#nullable enable

/// <summary>
/// The settings of one run: the loaded configuration and the product it runs for.
/// </summary>
public interface ISyncSettings
{
    SpecSyncProduct Product { get; }
    SpecSyncConfiguration Configuration { get; }
}

public class SyncSettings : ISyncSettings
{
    public SpecSyncProduct Product { get; set; }
    public SpecSyncConfiguration Configuration { get; set; } = new();
}
