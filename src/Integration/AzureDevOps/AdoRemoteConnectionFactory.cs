// TEMPORARY placeholder (lead) until the helper's client lands; replaced by the real file.
namespace SpecSync.Integration.AzureDevOps;

public class AdoRemoteConnectionFactory : IRemoteConnectionFactory
{
    public IRemoteConnection OpenRemoteConnection() => throw new NotImplementedException("The Azure DevOps connection comes with the init issue.");
}
