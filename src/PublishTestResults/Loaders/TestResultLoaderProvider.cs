using BoDi;

namespace SpecSync.PublishTestResults.Loaders;

#nullable enable

/// <summary>
/// Reads one kind of test result file.
/// </summary>
public interface ITestResultLoader
{
    /// <summary>"NAME: description"; NAME is what <c>--testResultFormat</c> takes.</summary>
    string ServiceDescription { get; }
    /// <summary>Whether the file looks like one this loader reads (used when no format is given).</summary>
    bool CanProcess(string filePath);
    LocalTestRun Load(string filePath);
}

/// <summary>The content of a test result file.</summary>
public class LocalTestRun
{
    public string? Name { get; set; }
    public List<LocalTestResult> Results { get; set; } = new();
}

public class LocalTestResult
{
    /// <summary>The feature (or test class) the result names, when it names one.</summary>
    public string? FeatureName { get; set; }
    /// <summary>The scenario or test method name.</summary>
    public string TestName { get; set; } = "";
    /// <summary>An Azure DevOps outcome: Passed, Failed, NotExecuted, Inconclusive.</summary>
    public string Outcome { get; set; } = "";
    public TimeSpan Duration { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// The built-in loaders, plus those that plugins registered in the container.
/// </summary>
public class TestResultLoaderProvider
{
    private readonly IObjectContainer? _container;

    public TestResultLoaderProvider()
    {
    }

    public TestResultLoaderProvider(IObjectContainer container)
    {
        _container = container;
    }

    public virtual IEnumerable<ITestResultLoader> GetLoaders() =>
        new ITestResultLoader[] { new TrxTestResultLoader(), new JUnitTestResultLoader(), new CucumberJsonTestResultLoader() }
            .Concat(_container?.ResolveAll<ITestResultLoader>() ?? []);
}
