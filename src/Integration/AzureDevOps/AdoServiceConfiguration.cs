using BoDi;

namespace SpecSync.Integration.AzureDevOps;

public static class AdoServiceConfiguration
{
    public static void RegisterServices(IObjectContainer container)
    {
        container.RegisterTypeAs<AdoRemoteConnectionFactory, IRemoteConnectionFactory>();
    }
}
