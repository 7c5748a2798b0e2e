/*
 * Defines the contract for an open remote project. A factory opens an IRemoteConnection, whose
 * calls read and write work items, list test plans, suites, points and configurations, and create,
 * fill and complete test runs. The classes below are plain data holders passed through those
 * calls.
 */
namespace SpecSync.Integration;

#nullable enable

public interface IRemoteConnectionFactory
{
    IRemoteConnection OpenRemoteConnection();
}

/// <summary>
/// An open connection to the project at <c>remote/projectUrl</c>. The calls throw
/// <see cref="SpecSyncException"/> when the server refuses them.
/// </summary>
public interface IRemoteConnection
{
    string ProjectUrl { get; }
    string ProjectName { get; }

    /// <summary>
    /// Field values are keyed by field name; the Azure DevOps connection leaves out null values
    /// here.
    /// </summary>
    WorkItem CreateWorkItem(string workItemType, IDictionary<string, object?> fields);
    /// <summary>
    /// In the Azure DevOps connection, a null value removes the field from the work item.
    /// </summary>
    WorkItem UpdateWorkItem(int id, IDictionary<string, object?> fields);
    /// <summary>Null when the work item does not exist.</summary>
    WorkItem? GetWorkItem(int id, bool includeRelations = false);
    /// <summary>The existing ones of the work items; missing ids are left out.</summary>
    List<WorkItem> GetWorkItems(IEnumerable<int> ids, bool includeRelations = false);
    /// <summary>
    /// Runs a WIQL query and returns only the matching ids.
    /// </summary>
    List<int> QueryWorkItemIds(string wiql);

    List<TestPlan> GetTestPlans();
    List<TestSuite> GetTestSuites(int planId);
    List<TestPoint> GetTestPoints(int planId, int suiteId);
    List<TestConfiguration> GetTestConfigurations();

    /// <summary>
    /// The Azure DevOps connection sets Id and State on the given object and returns that same
    /// object.
    /// </summary>
    TestRun CreateTestRun(TestRun run);
    void AddTestResults(int runId, IEnumerable<TestResult> results);
    void AddTestRunAttachment(int runId, string fileName, byte[] content);
    void CompleteTestRun(int runId);

    /// <summary>Null when the clone operation does not exist.</summary>
    CloneOperation? GetCloneOperation(int cloneOperationId);
}

/// <summary>
/// A work item as read from the server; Rev is its revision number, 0 when the answer had none.
/// </summary>
public class WorkItem
{
    public int Id { get; set; }
    public int Rev { get; set; }
    /// <summary>
    /// The Azure DevOps connection fills this with case-insensitive keys, while the default
    /// dictionary created here compares case-sensitively.
    /// </summary>
    public Dictionary<string, object?> Fields { get; set; } = new();
    public List<WorkItemRelation> Relations { get; set; } = new();

    /// <summary>
    /// Gives the value's ToString form, so an integer 5 becomes "5"; both a missing field and a
    /// null value give null.
    /// </summary>
    public string? GetField(string name) => Fields.TryGetValue(name, out var value) ? value?.ToString() : null;
}

public class WorkItemRelation
{
    public const string ClonedTo = "System.LinkTypes.Related";

    public string Rel { get; set; } = "";
    public string Url { get; set; } = "";
    public Dictionary<string, object?> Attributes { get; set; } = new();

    /// <summary>The id of the linked work item: the last segment of <see cref="Url"/>.</summary>
    public int? TargetId => int.TryParse(Url.TrimEnd('/').Split('/').Last(), out var id) ? id : null;
}

public class TestPlan
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

public class TestSuite
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int PlanId { get; set; }
    /// <summary>
    /// Null when the server sent no parent suite.
    /// </summary>
    public int? ParentSuiteId { get; set; }
}

public class TestPoint
{
    public int Id { get; set; }
    public int TestCaseId { get; set; }
    public int ConfigurationId { get; set; }
    public string ConfigurationName { get; set; } = "";
}

public class TestConfiguration
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

public class TestRun
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Comment { get; set; }
    public int PlanId { get; set; }
    public List<int> PointIds { get; set; } = new();
    public bool Automated { get; set; }
    public string? BuildId { get; set; }
    public string? BuildNumber { get; set; }
    public string? BuildFlavor { get; set; }
    public string? BuildPlatform { get; set; }
    public string? ReleaseUri { get; set; }
    public string? ReleaseEnvironmentUri { get; set; }
    /// <summary>
    /// Sent as "InProgress" when null at creation, then replaced by the state the server returns.
    /// </summary>
    public string? State { get; set; }
}

public class TestResult
{
    /// <summary>
    /// Zero or less means the result is posted without a test point.
    /// </summary>
    public int TestPointId { get; set; }
    public int TestCaseId { get; set; }
    public string? TestCaseTitle { get; set; }
    public string Outcome { get; set; } = "";
    public double DurationInMs { get; set; }
    public string? ErrorMessage { get; set; }
    public string? Comment { get; set; }
}

public class CloneOperation
{
    public int Id { get; set; }
    public int SourcePlanId { get; set; }
    public int DestinationPlanId { get; set; }
    public string? State { get; set; }
}
