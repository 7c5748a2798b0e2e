/*
 * Publishes test results to Azure DevOps as one completed test run. Execute loads the result
 * files, reads the filtered local scenarios that carry a Test Case link, and matches results to
 * each one by normalised feature and scenario name. It then resolves the target plan, suites and
 * test points over the remote connection and picks one test configuration. From these it builds
 * one TestResult per matched scenario, using the point of its Test Case in that configuration.
 * Unless the run is a dry run, it creates the run, adds the results and attachments, and completes
 * it, in that order.
 */
using System.Text.RegularExpressions;
using BoDi;
using SpecSync.Configuration;
using SpecSync.Integration;
using SpecSync.IO;
using SpecSync.PublishTestResults.Loaders;
using SpecSync.Synchronization;
using SpecSync.Tracing;

namespace SpecSync.Tasks.PublishTestResults;

#nullable enable

/// <summary>
/// Publishes the results of the test result files as a completed test run, on the test points of
/// the Test Cases linked to the matching scenarios in the target suites.
/// </summary>
public class PublishTestResultsTask
{
    /// <summary>
    /// The position in this array ranks the outcomes, so combining a scenario's results keeps the
    /// worst one.
    /// </summary>
    private static readonly string[] OutcomesWorstFirst = ["Failed", "Inconclusive", "NotExecuted", "Passed"];
    /// <summary>
    /// Strips a trailing argument list, turning 'Adds numbers(1, 2)' into 'Adds numbers', so a
    /// data-driven method can match its scenario.
    /// </summary>
    private static readonly Regex ArgumentsRegex = new(@"\s*\(.*\)\s*$");

    private readonly ISyncSettings _settings;
    private readonly IFileSystem _fileSystem;
    private readonly IObjectContainer _container;
    private readonly ISpecSyncTracer _tracer;
    private readonly LoadTestResultTask _loadTestResultTask;
    private readonly LocalTestCaseReader _localTestCaseReader;

    public PublishTestResultsTask(ISyncSettings settings, IFileSystem fileSystem, IObjectContainer container, ISpecSyncTracer tracer,
        LoadTestResultTask loadTestResultTask, LocalTestCaseReader localTestCaseReader)
    {
        _settings = settings;
        _fileSystem = fileSystem;
        _container = container;
        _tracer = tracer;
        _loadTestResultTask = loadTestResultTask;
        _localTestCaseReader = localTestCaseReader;
    }

    private PublishTestResultsConfiguration Config => _settings.Configuration.PublishTestResults;

    public CommandResult Execute()
    {
        var files = _loadTestResultTask.Load();
        // The result files are always attached. Extra attachedFiles resolve against the
        // configuration folder, and a missing one fails here, before anything is read from or
        // written to the remote.
        var attachments = files.Select(f => f.FilePath).Concat((Config.TestResult.AttachedFiles ?? []).Select(file =>
        {
            var path = _fileSystem.Path.GetFullPath(file, _settings.Configuration.ConfigurationBaseFolder);
            return _fileSystem.File.Exists(path) ? path : throw new SpecSyncConfigurationException($"The file to attach '{path}' does not exist.");
        })).ToList();
        var results = files.SelectMany(f => f.Run.Results).ToList();
        // Only linked scenarios with at least one matching result take part. One scenario may
        // gather several results, such as the examples of an outline, and one result may match
        // several scenarios.
        var matched = _localTestCaseReader.Read()
            .Where(tc => tc.TestCaseId != null)
            .Select(tc => (TestCase: tc, Results: results.Where(r => IsMatch(r, tc.Feature.Name, tc.Name)).ToList()))
            .Where(m => m.Results.Count > 0)
            .ToList();
        _tracer.Log($"{results.Count} test result(s) loaded, {matched.Count} linked scenario(s) matched.");

        var connection = _container.Resolve<IRemoteConnection>();
        var (planId, points) = GetTargetPoints(connection);
        // With no configuration given and no points found, this is null, and each matched scenario
        // then gets the warning below.
        var configuration = GetConfiguration(connection, points);

        var testResults = new List<TestResult>();
        foreach (var (testCase, localResults) in matched)
        {
            // A Test Case can have points in several target suites; the first point for the chosen
            // configuration is used.
            var point = points.FirstOrDefault(p => p.TestCaseId == testCase.TestCaseId && p.ConfigurationId == configuration?.Id);
            if (point == null)
            {
                _tracer.TraceWarning(WarningCode.TestCaseWithoutTestPoint,
                    $"{testCase}: Test Case #{testCase.TestCaseId} has no test point for the configuration '{configuration?.Name}' in the target suites.");
                continue;
            }
            // The error messages of all the scenario's results are joined line by line; when there
            // are none, ErrorMessage stays null rather than empty.
            var errors = string.Join(Environment.NewLine, localResults.Select(r => r.ErrorMessage).Where(m => !string.IsNullOrEmpty(m)));
            testResults.Add(new TestResult
            {
                TestPointId = point.Id,
                TestCaseId = point.TestCaseId,
                TestCaseTitle = testCase.Name,
                Outcome = CombineOutcomes(localResults.Select(r => r.Outcome)),
                DurationInMs = localResults.Sum(r => r.Duration.TotalMilliseconds),
                ErrorMessage = errors.Length > 0 ? errors : null,
                Comment = Config.TestResultSettings.GetValueOrNull("comment")
            });
            _tracer.Log($"  {testCase} -> Test Case #{point.TestCaseId}: {testResults[^1].Outcome}");
        }

        // Load throws when no source is given, so a first file always exists; it supplies the
        // run's fallback name.
        var run = BuildTestRun(planId, testResults, files[0]);
        // Produces a summary such as 'Passed: 3, Failed: 1'.
        var outcomes = string.Join(", ", testResults.GroupBy(r => r.Outcome).Select(g => $"{g.Key}: {g.Count()}"));
        // A dry run still reads plans, suites, points and configurations, so configuration errors
        // surface; only the writes are skipped.
        if (_settings.Configuration.ToolSettings.DryRun)
        {
            _tracer.Log($"Dry run: the test run '{run.Name}' with {testResults.Count} result(s) ({outcomes}) was not created.");
            return CommandResult.Success;
        }

        // The run must exist before results and attachments can refer to its id, and
        // CompleteTestRun comes last.
        var runId = connection.CreateTestRun(run).Id;
        connection.AddTestResults(runId, testResults);
        foreach (var path in attachments)
            connection.AddTestRunAttachment(runId, _fileSystem.Path.GetFileName(path), _fileSystem.File.ReadAllBytes(path));
        connection.CompleteTestRun(runId);
        _tracer.Log($"Test run #{runId} '{run.Name}' published with {testResults.Count} result(s) ({outcomes}).", TraceHighlight.Success);
        return CommandResult.Success;
    }

    /// <summary>
    /// Whether the result is of the scenario: the names compared ignoring case, spaces and punctuation
    /// (a test method's arguments left out), and the feature (or its test class) where the result names one.
    /// </summary>
    public static bool IsMatch(LocalTestResult result, string featureName, string scenarioName)
    {
        // For example, scenario 'Add two numbers' in feature 'Calculator' matches a result named
        // 'AddTwoNumbers' with class 'MyProject.Features.CalculatorFeature': the last dotted part
        // normalises to 'calculatorfeature', which equals the feature name plus 'feature'.
        var name = Normalize(scenarioName);
        var feature = Normalize(featureName);
        // Splitting on the comma drops an assembly-qualified suffix. A result without a feature
        // name matches on its test name alone.
        return (Normalize(result.TestName) == name || Normalize(ArgumentsRegex.Replace(result.TestName, "")) == name)
               && (string.IsNullOrEmpty(result.FeatureName)
                   || new[] { result.FeatureName, result.FeatureName.Split(',')[0].Split('.').Last() }
                       .Select(Normalize).Any(f => f == feature || f == feature + "feature"));
    }

    /// <summary>
    /// Keeps only letters and digits, lower-cased, so 'Add two-numbers!' becomes 'addtwonumbers'.
    /// </summary>
    private static string Normalize(string value) => new(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// An outcome missing from the array gets index -1, which is the largest value as a uint, so it
    /// ranks after Passed. For example, Passed and Failed combine to Failed.
    /// </summary>
    private static string CombineOutcomes(IEnumerable<string> outcomes) =>
        outcomes.MinBy(o => (uint)Array.IndexOf(OutcomesWorstFirst, o))!;

    /// <summary>
    /// '#12' refers to an id. Any other text, '#abc' included, is compared with the name ignoring
    /// case.
    /// </summary>
    private static bool IsReference(string reference, int id, string name) =>
        reference.StartsWith('#') && int.TryParse(reference[1..], out var referencedId) ? referencedId == id : name.Equals(reference, StringComparison.OrdinalIgnoreCase);

    /// <summary>The plan and the test points of <c>testSuite</c> and of the suites of the <c>hierarchies</c>.</summary>
    private (int PlanId, List<TestPoint> Points) GetTargetPoints(IRemoteConnection connection)
    {
        var suiteConfig = Config.TestSuite;
        var plans = connection.GetTestPlans();
        // Without a given plan, the suites of every plan are searched, so a suite name shared
        // across plans is reported as ambiguous.
        if (suiteConfig?.TestPlan is { } planReference)
        {
            plans = plans.Where(p => IsReference(planReference, p.Id, p.Name)).ToList();
            if (plans.Count == 0)
                throw new SpecSyncConfigurationException($"The test plan '{planReference}' was not found.");
        }
        var suites = plans.SelectMany(p => connection.GetTestSuites(p.Id)).ToList();

        TestSuite FindSuite(string reference)
        {
            var found = suites.Where(s => IsReference(reference, s.Id, s.Name)).ToList();
            return found.Count switch
            {
                1 => found[0],
                0 => throw new SpecSyncConfigurationException($"The test suite '{reference}' was not found."),
                _ => throw new SpecSyncConfigurationException($"Several test suites are named '{reference}'. Specify the test plan with '--testPlan'.")
            };
        }
        // Prepend puts each suite before its descendants, which are found depth-first by
        // ParentSuiteId.
        IEnumerable<TestSuite> WithSuitesBelow(TestSuite suite) =>
            suites.Where(s => s.ParentSuiteId == suite.Id).SelectMany(WithSuitesBelow).Prepend(suite);

        var targets = new List<TestSuite>();
        if (suiteConfig?.Id != null || suiteConfig?.TitleSearch != null)
            targets.Add(FindSuite(suiteConfig.Id != null ? "#" + suiteConfig.Id : suiteConfig.TitleSearch!));
        foreach (var hierarchy in Config.Hierarchies ?? [])
            targets.AddRange(WithSuitesBelow(FindSuite(hierarchy)));
        if (targets.Count == 0)
            throw new SpecSyncConfigurationException("No test suite to publish the results to is specified. Use the '--testSuite' or '--hierarchy' option (or 'publishTestResults/testSuite', 'publishTestResults/hierarchies').");
        // All targets must be in one plan because the run belongs to a single plan.
        var planIds = targets.Select(s => s.PlanId).Distinct().ToList();
        if (planIds.Count > 1)
            throw new SpecSyncConfigurationException("The target test suites are in several test plans. Specify the test plan with '--testPlan'.");
        // A suite reached twice, for example through two hierarchies, is queried only once.
        return (planIds[0], targets.DistinctBy(s => s.Id).SelectMany(s => connection.GetTestPoints(s.PlanId, s.Id)).ToList());
    }

    /// <summary>The configuration of <c>testConfiguration</c>, or the one the test points use.</summary>
    private TestConfiguration? GetConfiguration(IRemoteConnection connection, List<TestPoint> points)
    {
        // A given configuration is looked up by id when one is set, and otherwise by name ignoring
        // case.
        if (Config.TestConfiguration is { } given)
        {
            var all = connection.GetTestConfigurations();
            return all.FirstOrDefault(c => given.Id != null ? c.Id == given.Id : c.Name.Equals(given.Name, StringComparison.OrdinalIgnoreCase))
                   ?? throw new SpecSyncConfigurationException($"The test configuration '{(given.Id != null ? "#" + given.Id : given.Name)}' was not found. The configurations are: {string.Join(", ", all.Select(c => c.Name))}.");
        }
        // Without a given configuration, it is inferred from the points and must be the only one
        // they use.
        var used = points.DistinctBy(p => p.ConfigurationId).Select(p => new TestConfiguration { Id = p.ConfigurationId, Name = p.ConfigurationName }).ToList();
        if (used.Count > 1)
            throw new SpecSyncConfigurationException($"The test points of the target suites use several test configurations ({string.Join(", ", used.Select(c => c.Name))}). Specify one with '--testConfiguration'.");
        return used.FirstOrDefault();
    }

    private TestRun BuildTestRun(int planId, List<TestResult> testResults, (string FilePath, LocalTestRun Run) firstFile)
    {
        var settings = Config.TestRunSettings;
        // A runType of 'Manual', in any case, makes a manual run; any other value, or none, makes
        // an automated one.
        var run = new TestRun
        {
            Name = settings.GetValueOrNull("name") ?? firstFile.Run.Name ?? _fileSystem.Path.GetFileNameWithoutExtension(firstFile.FilePath),
            Comment = settings.GetValueOrNull("comment"),
            PlanId = planId,
            PointIds = testResults.Select(r => r.TestPointId).ToList(),
            Automated = !"Manual".Equals(settings.GetValueOrNull("runType"), StringComparison.OrdinalIgnoreCase),
            BuildId = settings.GetValueOrNull("buildId"),
            BuildNumber = settings.GetValueOrNull("buildNumber"),
            BuildFlavor = settings.GetValueOrNull("buildFlavor"),
            BuildPlatform = settings.GetValueOrNull("buildPlatform")
        };
        // The pipeline ids come from the Azure Pipelines environment variables only when no
        // buildId setting was given and pipeline association is not disabled.
        if (run.BuildId == null && !Config.DisablePipelineAssociation)
        {
            run.BuildId = Environment.GetEnvironmentVariable("BUILD_BUILDID");
            run.ReleaseUri = Environment.GetEnvironmentVariable("RELEASE_RELEASEURI");
            run.ReleaseEnvironmentUri = Environment.GetEnvironmentVariable("RELEASE_ENVIRONMENTURI");
        }
        return run;
    }
}
