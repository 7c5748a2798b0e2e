/*
 * Talks to an Azure DevOps project over its REST API. Each public method builds a project-scoped
 * URL with Api, sends a JSON or JSON Patch body through the central Send, and maps the JToken
 * answer to the plain model classes. Send turns unreachable servers, failed sign-ins, error
 * statuses and non-JSON answers into SpecSyncException. It returns null for empty bodies or, when
 * asked, for a 404. Paged test plan lists go through GetAll, which follows the continuation-token
 * header.
 */
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SpecSync.Integration.AzureDevOps;

#nullable enable

/// <summary>The connection to an Azure DevOps project through its REST API (version 7.1).</summary>
public class AdoRemoteConnection : IRemoteConnection
{
    private const string JsonPatch = "application/json-patch+json";
    /// <summary>
    /// Date strings in answers stay strings instead of being turned into DateTime, so field values
    /// read back as the server wrote them.
    /// </summary>
    private static readonly JsonSerializerSettings ReadSettings = new() { DateParseHandling = DateParseHandling.None };
    private readonly HttpClient _httpClient;
    private readonly string _collectionUrl;

    public string ProjectUrl { get; }
    public string ProjectName { get; }

    /// <param name="httpClient">Carries the authentication header.</param>
    public AdoRemoteConnection(HttpClient httpClient, string collectionUrl, string projectName)
    {
        _httpClient = httpClient;
        _collectionUrl = collectionUrl.TrimEnd('/');
        ProjectName = projectName;
        // The project name is escaped as one path segment, so "My Project" becomes "My%20Project".
        ProjectUrl = $"{_collectionUrl}/{Uri.EscapeDataString(projectName)}";
    }

    /// <summary>Throws a <see cref="SpecSyncException"/> when the project cannot be reached or does not exist.</summary>
    public void CheckProject()
    {
        // Uses the collection-level projects API; a 404, or an empty body, yields null and becomes
        // the not-found message, while other failures throw from Send.
        if (Send(HttpMethod.Get, $"{_collectionUrl}/_apis/projects/{Uri.EscapeDataString(ProjectName)}?api-version=7.1", allowNotFound: true) == null)
            throw new SpecSyncException($"The project '{ProjectName}' was not found at '{_collectionUrl}'.");
    }

    /// <summary>
    /// Fields with null values are left out, since a new item has nothing to remove. The literal
    /// '$' before the type is part of the endpoint path, e.g. wit/workitems/$Test%20Case.
    /// </summary>
    public WorkItem CreateWorkItem(string workItemType, IDictionary<string, object?> fields) =>
        ToWorkItem(Send(HttpMethod.Post, Api($"wit/workitems/${Uri.EscapeDataString(workItemType)}"), Patch(fields.Where(f => f.Value != null)), JsonPatch)!);

    /// <summary>
    /// Unlike create, null values are kept here and become "remove" operations that clear the
    /// field.
    /// </summary>
    public WorkItem UpdateWorkItem(int id, IDictionary<string, object?> fields) =>
        ToWorkItem(Send(HttpMethod.Patch, Api($"wit/workitems/{id}"), Patch(fields), JsonPatch)!);

    /// <summary>
    /// Relations come back only when expanded; without them the result's Relations list is empty. A
    /// 404 gives null.
    /// </summary>
    public WorkItem? GetWorkItem(int id, bool includeRelations = false) =>
        Send(HttpMethod.Get, Api($"wit/workitems/{id}{(includeRelations ? "?$expand=relations" : "")}"), allowNotFound: true) is { } json ? ToWorkItem(json) : null;

    /// <summary>
    /// Duplicate ids are sent once and the rest go in batches of at most 200, so 450 ids make three
    /// requests of 200, 200 and 50, and no ids make no request. With errorPolicy=omit, missing
    /// items come back as non-object entries, which the Where drops.
    /// </summary>
    public List<WorkItem> GetWorkItems(IEnumerable<int> ids, bool includeRelations = false) =>
        ids.Distinct().Chunk(200)
            .SelectMany(batch => Send(HttpMethod.Get, Api($"wit/workitems?ids={string.Join(",", batch)}&errorPolicy=omit{(includeRelations ? "&$expand=relations" : "")}"))!["value"]!)
            .Where(item => item.Type == JTokenType.Object)
            .Select(ToWorkItem)
            .ToList();

    public List<int> QueryWorkItemIds(string wiql) =>
        Send(HttpMethod.Post, Api("wit/wiql"), new JObject { ["query"] = wiql })!["workItems"]!.Select(w => (int)w["id"]!).ToList();

    public List<TestPlan> GetTestPlans() =>
        GetAll(Api("testplan/plans")).Select(p => new TestPlan { Id = (int)p["id"]!, Name = (string?)p["name"] ?? "" }).ToList();

    /// <summary>
    /// A suite whose answer has no parentSuite object gets a null ParentSuiteId.
    /// </summary>
    public List<TestSuite> GetTestSuites(int planId) =>
        GetAll(Api($"testplan/Plans/{planId}/suites")).Select(s => new TestSuite
        {
            Id = (int)s["id"]!,
            Name = (string?)s["name"] ?? "",
            PlanId = planId,
            ParentSuiteId = s["parentSuite"] is JObject parent ? (int?)parent["id"] : null
        }).ToList();

    public List<TestPoint> GetTestPoints(int planId, int suiteId) =>
        GetAll(Api($"testplan/Plans/{planId}/Suites/{suiteId}/TestPoint")).Select(p => new TestPoint
        {
            Id = (int)p["id"]!,
            TestCaseId = (int)p["testCaseReference"]!["id"]!,
            ConfigurationId = (int)p["configuration"]!["id"]!,
            ConfigurationName = (string?)p["configuration"]!["name"] ?? ""
        }).ToList();

    public List<TestConfiguration> GetTestConfigurations() =>
        GetAll(Api("testplan/configurations")).Select(c => new TestConfiguration { Id = (int)c["id"]!, Name = (string?)c["name"] ?? "" }).ToList();

    /// <summary>Creates the run and returns it with <see cref="TestRun.Id"/> and <see cref="TestRun.State"/> set by the server.</summary>
    public TestRun CreateTestRun(TestRun run)
    {
        // The plan id is sent as a string and a build object only when BuildId is set; the state
        // defaults to "InProgress" when none is given.
        var json = Send(HttpMethod.Post, Api("test/runs"), new JObject
        {
            ["name"] = run.Name,
            ["comment"] = run.Comment,
            ["plan"] = new JObject { ["id"] = run.PlanId.ToString() },
            ["pointIds"] = new JArray(run.PointIds),
            ["automated"] = run.Automated,
            ["build"] = run.BuildId == null ? null : new JObject { ["id"] = run.BuildId },
            ["buildNumber"] = run.BuildNumber,
            ["buildFlavor"] = run.BuildFlavor,
            ["buildPlatform"] = run.BuildPlatform,
            ["releaseUri"] = run.ReleaseUri,
            ["releaseEnvironmentUri"] = run.ReleaseEnvironmentUri,
            ["state"] = run.State ?? "InProgress"
        })!;
        // The passed-in run object itself is updated with the server's id and state and returned,
        // so callers holding it see the new values.
        run.Id = (int)json["id"]!;
        run.State = (string?)json["state"] ?? run.State;
        return run;
    }

    public void AddTestResults(int runId, IEnumerable<TestResult> results)
    {
        // Each result is posted as completed; a TestPointId of zero or less sends no test point,
        // leaving only the test case reference.
        var body = new JArray(results.Select(r => new JObject
        {
            ["testPoint"] = r.TestPointId > 0 ? new JObject { ["id"] = r.TestPointId.ToString() } : null,
            ["testCase"] = new JObject { ["id"] = r.TestCaseId.ToString() },
            ["testCaseTitle"] = r.TestCaseTitle,
            ["outcome"] = r.Outcome,
            ["durationInMs"] = r.DurationInMs,
            ["errorMessage"] = r.ErrorMessage,
            ["comment"] = r.Comment,
            ["state"] = "Completed"
        }));
        // An empty result set makes no request.
        if (body.Count > 0) Send(HttpMethod.Post, Api($"test/Runs/{runId}/results"), body);
    }

    /// <summary>
    /// The attachment endpoint uses a preview API version, and the bytes travel base64-encoded
    /// inside the JSON body.
    /// </summary>
    public void AddTestRunAttachment(int runId, string fileName, byte[] content) =>
        Send(HttpMethod.Post, Api($"test/Runs/{runId}/attachments", "7.1-preview.1"), new JObject
        {
            ["stream"] = Convert.ToBase64String(content),
            ["fileName"] = fileName,
            ["attachmentType"] = "GeneralAttachment"
        });

    public void CompleteTestRun(int runId) =>
        Send(HttpMethod.Patch, Api($"test/runs/{runId}"), new JObject { ["state"] = "Completed" });

    /// <summary>
    /// State stays null when the answer has no cloneOperationResponse; a 404 gives a null
    /// operation.
    /// </summary>
    public CloneOperation? GetCloneOperation(int cloneOperationId) =>
        Send(HttpMethod.Get, Api($"testplan/Plans/CloneOperation/{cloneOperationId}"), allowNotFound: true) is { } json
            ? new CloneOperation
            {
                Id = cloneOperationId,
                SourcePlanId = (int)json["sourceTestPlan"]!["id"]!,
                DestinationPlanId = (int)json["destinationTestPlan"]!["id"]!,
                State = (string?)json["cloneOperationResponse"]?["state"]
            }
            : null;

    /// <summary>
    /// Appends the API version with '&amp;' when the path already has a query, so
    /// "wit/workitems/5?$expand=relations" ends in "&amp;api-version=7.1"; otherwise it uses '?'.
    /// </summary>
    private string Api(string pathAndQuery, string apiVersion = "7.1") =>
        $"{ProjectUrl}/_apis/{pathAndQuery}{(pathAndQuery.Contains('?') ? '&' : '?')}api-version={apiVersion}";

    /// <summary>
    /// Builds a JSON Patch document: a null value becomes a "remove" of /fields/&lt;name&gt;, and
    /// any other value becomes an "add" serialized with JToken.FromObject.
    /// </summary>
    private static JArray Patch(IEnumerable<KeyValuePair<string, object?>> fields) =>
        new(fields.Select(f => f.Value == null
            ? new JObject { ["op"] = "remove", ["path"] = $"/fields/{f.Key}" }
            : new JObject { ["op"] = "add", ["path"] = $"/fields/{f.Key}", ["value"] = JToken.FromObject(f.Value) }));

    /// <summary>
    /// A missing rev reads as 0 and a missing relations array as an empty list.
    /// </summary>
    private static WorkItem ToWorkItem(JToken json) => new()
    {
        Id = (int)json["id"]!,
        Rev = (int?)json["rev"] ?? 0,
        Fields = ToDictionary(json["fields"]),
        Relations = (json["relations"] as JArray)?.Select(r => new WorkItemRelation
        {
            Rel = (string?)r["rel"] ?? "",
            Url = (string?)r["url"] ?? "",
            Attributes = ToDictionary(r["attributes"])
        }).ToList() ?? new()
    };

    /// <summary>
    /// Keys compare case-insensitively. Scalar values are unwrapped to their .NET value, while
    /// nested objects and arrays stay JTokens. Anything that is not a JSON object gives an empty
    /// dictionary.
    /// </summary>
    private static Dictionary<string, object?> ToDictionary(JToken? json) =>
        (json as JObject)?.Properties().ToDictionary(p => p.Name, p => p.Value is JValue value ? value.Value : (object?)p.Value, StringComparer.OrdinalIgnoreCase)
        ?? new(StringComparer.OrdinalIgnoreCase);

    /// <summary>All items of a list call, following the continuation tokens of the paged test plan calls.</summary>
    private List<JToken> GetAll(string url)
    {
        var items = new List<JToken>();
        string? continuationToken = null;
        do
        {
            // Every URL from Api already carries a query, so the token is appended with '&'. A
            // page without a "value" array adds nothing, and the loop ends when a response has no
            // continuation header.
            var pageUrl = continuationToken == null ? url : $"{url}&continuationToken={Uri.EscapeDataString(continuationToken)}";
            items.AddRange(Send(HttpMethod.Get, pageUrl, null, "application/json", false, out continuationToken)?["value"] ?? new JArray());
        } while (continuationToken != null);
        return items;
    }

    private JToken? Send(HttpMethod method, string url, JToken? body = null, string contentType = "application/json", bool allowNotFound = false) =>
        Send(method, url, body, contentType, allowNotFound, out _);

    private JToken? Send(HttpMethod method, string url, JToken? body, string contentType, bool allowNotFound, out string? continuationToken)
    {
        using var request = new HttpRequestMessage(method, url);
        if (body != null) request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, contentType);
        HttpResponseMessage response;
        try
        {
            // The synchronous HttpClient.Send blocks the caller; connection failures and timeouts
            // (TaskCanceledException) are rethrown as SpecSyncException naming the server.
            response = _httpClient.Send(request);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new SpecSyncException($"The server '{_collectionUrl}' is not reachable: {ex.Message}", ex);
        }
        using (response)
        {
            continuationToken = response.Headers.TryGetValues("x-ms-continuationtoken", out var tokens) ? tokens.FirstOrDefault() : null;
            var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // Azure DevOps answers 203 with a sign-in page to requests it cannot authenticate.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.NonAuthoritativeInformation)
                throw new SpecSyncException($"Authentication to '{ProjectUrl}' failed. Please check the user name/personal access token and password.");
            // This check comes after the authentication test, so a 401 or 203 still throws even
            // when allowNotFound is set.
            if (response.StatusCode == HttpStatusCode.NotFound && allowNotFound)
                return null;
            if (!response.IsSuccessStatusCode)
                throw new SpecSyncException($"The request '{method} {url}' failed with {(int)response.StatusCode} ({response.ReasonPhrase}): {ErrorMessage(text)}");
            // An empty body yields null. A body that is not JSON, such as an HTML page from a
            // wrong URL, throws with a hint to check the project URL.
            try { return text.Length == 0 ? null : JsonConvert.DeserializeObject<JToken>(text, ReadSettings); }
            catch (JsonException ex) { throw new SpecSyncException($"The answer to '{method} {url}' is not JSON; is '{ProjectUrl}' an Azure DevOps project URL?", ex); }
        }
    }

    private static string ErrorMessage(string responseText)
    {
        // Uses the "message" property of a JSON error body, and the raw text when the body is not
        // JSON or has no message.
        try { return (string?)JObject.Parse(responseText)["message"] ?? responseText; }
        catch (JsonException) { return responseText; }
    }
}
