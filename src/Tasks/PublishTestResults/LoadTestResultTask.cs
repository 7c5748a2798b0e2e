using SpecSync.PublishTestResults.Loaders;

namespace SpecSync.Tasks.PublishTestResults;

#nullable enable

public class LoadTestResultTask
{
    public static IEnumerable<ITestResultLoader> GetAvailableLoaders(TestResultLoaderProvider provider) => provider.GetLoaders();
}
