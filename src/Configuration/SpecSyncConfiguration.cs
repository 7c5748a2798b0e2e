/*
 * The object model of the configuration file together with the loader's state about it. Sections
 * are created by their initializers, so a file that leaves one out still yields a usable object;
 * only Jira, the test configuration, the test suite and a few lists stay null when absent.
 * Defaults survive because the loader populates an existing instance, and settings the file does
 * not name keep their initial values. Properties marked JsonIgnore are neither read from nor
 * written to JSON, and override paths cannot address them.
 */
using Newtonsoft.Json;

namespace SpecSync.Configuration;

#nullable enable

public enum SpecSyncProduct
{
    ADO,
    Jira
}

public enum OutputLevel
{
    Quiet,
    Normal,
    Verbose
}

/// <summary>
/// Options combine as bits: AllowSearchForConfigFile | AllowMissingConfigurationFile is 3.
/// </summary>
[Flags]
public enum SpecSyncConfigurationLoadingOptions
{
    None = 0,
    AllowSearchForConfigFile = 1,
    AllowMissingConfigurationFile = 2,
    /// <summary>
    /// Read by the license check to report whether overrides were applied.
    /// </summary>
    ConfigurationOverridden = 4
}

public enum JiraTcmSolution
{
    JiraTcmCustomization,
    ZephyrScale,
    Xray,
    ZephyrSquad
}

/// <summary>
/// The content of <c>specsync.json</c> (camelCase JSON), plus what the loader learned about it.
/// </summary>
public class SpecSyncConfiguration
{
    /// <summary>
    /// While null, BaseFolder follows ConfigurationBaseFolder, so the loader's later change of
    /// ConfigurationBaseFolder carries through until BaseFolder is set.
    /// </summary>
    private string? _baseFolder;

    public RemoteConfiguration Remote { get; set; } = new();
    public SynchronizationConfiguration Synchronization { get; set; } = new();
    public PublishTestResultsConfiguration PublishTestResults { get; set; } = new();
    public ReLinkConfiguration ReLink { get; set; } = new();
    public ToolSettingsConfiguration ToolSettings { get; set; } = new();
    public List<KnownRemoteConfiguration> KnownRemotes { get; set; } = new();
    public JiraConfiguration? Jira { get; set; }

    [JsonIgnore] public SpecSyncProduct Product { get; set; }
    [JsonIgnore] public string? ConfigFilePath { get; set; }
    /// <summary>The folder of the configuration file.</summary>
    [JsonIgnore] public string ConfigurationBaseFolder { get; set; } = Directory.GetCurrentDirectory();
    /// <summary>The folder of the local test cases; the configuration folder unless set.</summary>
    [JsonIgnore] public string BaseFolder { get => _baseFolder ?? ConfigurationBaseFolder; set => _baseFolder = value; }
    [JsonIgnore] public SpecSyncConfigurationLoadingOptions LoadingOptions { get; set; }
    /// <summary>
    /// Each warning is traced before a command runs, so it counts toward the command's result.
    /// </summary>
    [JsonIgnore] public List<ConfigurationWarning> Warnings { get; } = new();
}

public class RemoteConfiguration
{
    public string? ProjectUrl { get; set; }
    public string? User { get; set; }
    public string? Password { get; set; }
    public string? IgnoreCertificateErrorsForThumbprint { get; set; }
}

public class KnownRemoteConfiguration
{
    public string? ProjectUrl { get; set; }
    public string? User { get; set; }
    public string? Password { get; set; }
}

public class SynchronizationConfiguration
{
    public bool DisableLocalChanges { get; set; }
    /// <summary>
    /// Defaults to true; since files are populated onto an existing instance, a file without this
    /// setting keeps the default.
    /// </summary>
    public bool EnableUpdatingExistingTestCases { get; set; } = true;
    public PullConfiguration Pull { get; set; } = new();
}

public class PullConfiguration
{
    public bool EnableCreatingNewLocalTestCases { get; set; } = true;
    public bool EnableChangingExistingLocalTestCases { get; set; } = true;
}

public class PublishTestResultsConfiguration
{
    public TestResultConfiguration TestResult { get; set; } = new();
    public CustomSettings TestRunSettings { get; set; } = new();
    public CustomSettings TestResultSettings { get; set; } = new();
    public TestConfigurationConfiguration? TestConfiguration { get; set; }
    public bool DisablePipelineAssociation { get; set; }
    public TestSuiteConfiguration? TestSuite { get; set; }
    public List<string>? Hierarchies { get; set; }
}

public class TestResultConfiguration
{
    /// <summary>
    /// Null when the file gives no sources; the loader fills in the base folder of each source that
    /// lacks one.
    /// </summary>
    public List<TestResultSource>? Sources { get; set; }
    public string? ResultFormat { get; set; }
    public string[]? AttachedFiles { get; set; }
}

public class TestResultSource
{
    public string Value { get; set; } = "";
    /// <summary>The folder a relative <see cref="Value"/> is relative to; the configuration folder when not set.</summary>
    public string? BaseFolder { get; set; }
}

/// <summary>
/// Free-form <c>setting=value</c> pairs (test run and test result settings); names ignore case.
/// </summary>
public class CustomSettings : Dictionary<string, string?>
{
    /// <summary>
    /// Names are compared with OrdinalIgnoreCase, so 'Comment' and 'comment' are one entry.
    /// </summary>
    public CustomSettings() : base(StringComparer.OrdinalIgnoreCase)
    {
    }

    /// <summary>
    /// A null value leaves any existing entry unchanged rather than removing it.
    /// </summary>
    public void SetIfNotNull(string name, string? value)
    {
        if (value != null)
            this[name] = value;
    }

    /// <summary>
    /// Returns null both for a missing name and for a name stored with a null value.
    /// </summary>
    public string? GetValueOrNull(string name) => TryGetValue(name, out var value) ? value : null;
}

public class TestConfigurationConfiguration
{
    public int? Id { get; set; }
    public string? Name { get; set; }
}

public class TestSuiteConfiguration
{
    public int? Id { get; set; }
    public string? TitleSearch { get; set; }
    public string? TestPlan { get; set; }
}

public class ReLinkConfiguration
{
    public int? CloneOpId { get; set; }
    public string? WorkItemClonesFile { get; set; }
}

public class ToolSettingsConfiguration
{
    public OutputLevel OutputLevel { get; set; } = OutputLevel.Normal;
    public List<string>? DiagCategories { get; set; }
    public bool TreatWarningsAsErrors { get; set; }
    public bool ForceExitCode { get; set; }
    public string? LocalTestCaseFilter { get; set; }
    public string? SourceFileFilter { get; set; }
    public bool ForceUpdate { get; set; }
    public bool DryRun { get; set; }
    public bool DisableStats { get; set; }
    public string? LicensePath { get; set; }
    public string? License { get; set; }
    public string? LogFile { get; set; }
    /// <summary>
    /// Plugins are loaded before a command runs only when this list is not empty.
    /// </summary>
    public List<PluginConfiguration> Plugins { get; set; } = new();
}

public class PluginConfiguration
{
    public string? PackageId { get; set; }
    public string? PackageVersion { get; set; }
    public string? PackageSource { get; set; }
}

public class JiraConfiguration
{
    /// <summary>
    /// When the jira section gives no value, the first member, JiraTcmCustomization, is used.
    /// </summary>
    public JiraTcmSolution TcmSolution { get; set; }
}
