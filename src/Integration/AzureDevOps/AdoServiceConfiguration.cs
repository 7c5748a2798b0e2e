/*
 * Registers the Azure DevOps connection factory as the program's IRemoteConnectionFactory in the
 * BoDi container.
 */
using BoDi;

namespace SpecSync.Integration.AzureDevOps;

#nullable enable

public static class AdoServiceConfiguration
{
    public static void RegisterServices(IObjectContainer container)
    {
        container.RegisterTypeAs<AdoRemoteConnectionFactory, IRemoteConnectionFactory>();
    }
}
