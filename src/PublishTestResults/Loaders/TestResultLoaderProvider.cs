namespace SpecSync.PublishTestResults.Loaders;

#nullable enable

public interface ITestResultLoader
{
    /// <summary>"NAME: description".</summary>
    string ServiceDescription { get; }
}

public class TestResultLoaderProvider
{
    public virtual IEnumerable<ITestResultLoader> GetLoaders() => [];
}
