// Stand-in replacement for the Azure DevOps REST API used by specsync's tests and tries (not Azure DevOps itself).
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SpecSync.Stubs.AzureDevOps;

#nullable enable

internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length == 0 || args[0].StartsWith('-'))
        {
            Console.Error.WriteLine("Usage: dotnet run --project stubs/AzureDevOps -- <data.json> [--urls http://127.0.0.1:5000]");
            return 2;
        }
        var urlsIndex = Array.IndexOf(args, "--urls");
        await using var server = AdoStubServer.Create(args[0], urlsIndex > 0 && urlsIndex + 1 < args.Length ? args[urlsIndex + 1] : "http://127.0.0.1:5000");
        await server.StartAsync();
        Console.WriteLine($"Azure DevOps stand-in listening on {server.Url} (data file: {Path.GetFullPath(args[0])}); Ctrl+C stops it.");
        await server.App.WaitForShutdownAsync();
        return 0;
    }
}

/// <summary>An error answer of the stand-in: status code and message.</summary>
public class StubException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

/// <summary>
/// The stand-in server. Usage from a test: <c>await using var server = AdoStubServer.Create(dataFile, "http://127.0.0.1:0");
/// await server.StartAsync();</c> then use <see cref="Url"/> and read <see cref="Data"/> (lock it while the server runs calls).
/// </summary>
public sealed class AdoStubServer : IAsyncDisposable
{
    private const string Api = "{collection}/{project}/_apis/";
    private readonly string _dataFile;

    public WebApplication App { get; }
    public AdoData Data { get; }
    /// <summary>The address it listens on, with the real port once started (e.g. http://127.0.0.1:5000).</summary>
    public string Url => App.Urls.First();

    public static AdoStubServer Create(string dataFile, string url) => new(dataFile, url);

    private AdoStubServer(string dataFile, string url)
    {
        _dataFile = dataFile;
        Data = AdoData.Load(dataFile);
        Data.Prepare();
        Save();
        var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
        builder.WebHost.UseKestrelCore().UseUrls(url);
        builder.Services.AddRoutingCore();
        App = builder.Build();
        App.Use(Authenticate);
        MapCalls();
    }

    public Task StartAsync() => App.StartAsync();

    /// <summary>Writes <see cref="Data"/> to the data file (the calls do it after every change).</summary>
    public void Save()
    {
        lock (Data) Data.Save(_dataFile);
    }

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
    }

    private void MapCalls()
    {
        Map("GET", "{collection}/_apis/projects/{project}", c => new { id = c.Project.Id, name = c.Project.Name, state = "wellFormed" });
        Map("POST", Api + "wit/workitems/${type}", CreateWorkItem);
        Map("GET", Api + "wit/workitems/{id:int}", c => WorkItemJson(c, WorkItem(c.Int("id"))));
        Map("GET", Api + "wit/workitems", GetWorkItems);
        Map("PATCH", Api + "wit/workitems/{id:int}", UpdateWorkItem);
        // The answer has no asOf or columns properties, which Azure DevOps includes in a WIQL
        // result.
        Map("POST", Api + "wit/wiql", c => new
        {
            queryType = "flat",
            queryResultType = "workItem",
            workItems = Wiql.Query(Str(c.Body?["query"]) ?? throw new StubException(400, "The query is missing."), Data.WorkItems, c.Project.Name)
                .Select(id => new { id, url = $"{c.CollectionUrl}/_apis/wit/workItems/{id}" })
        });
        Map("GET", Api + "testplan/plans", c => ListOf(Data.TestPlans.Select(p => new { id = p.Id, name = p.Name })));
        Map("GET", Api + "testplan/Plans/{planId:int}/suites", c =>
        {
            var plan = Plan(c.Int("planId"));
            return ListOf(Data.TestSuites.Where(s => s.PlanId == plan.Id).Select(s =>
                new { id = s.Id, name = s.Name, plan = new { id = plan.Id }, parentSuite = s.ParentSuiteId is { } parentId ? new { id = parentId } : null }));
        });
        Map("GET", Api + "testplan/Plans/{planId:int}/Suites/{suiteId:int}/TestPoint", GetTestPoints);
        Map("GET", Api + "testplan/configurations", c => ListOf(Data.TestConfigurations.Select(x => new { id = x.Id, name = x.Name })));
        Map("GET", Api + "testplan/Plans/CloneOperation/{id:int}", c =>
        {
            var op = Data.CloneOperations.FirstOrDefault(o => o.Id == c.Int("id")) ?? throw new StubException(404, $"Clone operation {c.Int("id")} does not exist.");
            // The state is always succeeded here, whereas Azure DevOps clones in the background
            // and may first report queued or in progress.
            return new { cloneOperationResponse = new { opId = op.Id, state = "succeeded" }, sourceTestPlan = new { id = op.SourcePlanId }, destinationTestPlan = new { id = op.DestinationPlanId } };
        });
        Map("POST", Api + "test/runs", CreateTestRun);
        Map("GET", Api + "test/runs/{runId:int}", c => RunJson(c, Run(c)));
        Map("PATCH", Api + "test/runs/{runId:int}", c =>
        {
            var run = Run(c);
            // Only state and comment are taken; Azure DevOps also applies other run fields, such
            // as the name.
            run.State = Str(c.Body?["state"]) ?? run.State;
            run.Comment = Str(c.Body?["comment"]) ?? run.Comment;
            return RunJson(c, run);
        });
        Map("POST", Api + "test/Runs/{runId:int}/results", AddTestResults);
        Map("GET", Api + "test/Runs/{runId:int}/results", c => ListOf(Run(c).Results.Select(r => ResultJson(c, r))));
        Map("POST", Api + "test/Runs/{runId:int}/attachments", AddAttachment);
        Map("GET", Api + "test/Runs/{runId:int}/attachments", c =>
            ListOf(Run(c).Attachments.Select(a => new { id = a.Id, fileName = a.FileName, comment = a.Comment, size = a.Size, url = AttachmentUrl(c, a) })));
    }

    private sealed record Call(HttpContext Http, JsonNode? Body, AdoProject Project, string CollectionUrl)
    {
        public string ProjectUrl => $"{CollectionUrl}/{Uri.EscapeDataString(Project.Name)}";
        public string Route(string name) => (string)Http.Request.RouteValues[name]!;
        public int Int(string name) => int.Parse(Route(name));
        public string? Query(string name) => Http.Request.Query[name].FirstOrDefault();
        public bool ExpandRelations => Query("$expand") is { } e && (e.Equals("relations", StringComparison.OrdinalIgnoreCase) || e.Equals("all", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Maps a call: checks the project, runs the handler under the data lock, saves after changes, answers JSON.</summary>
    private void Map(string method, string pattern, Func<Call, object?> handler) =>
        App.MapMethods(pattern, [method], async (HttpContext http) =>
        {
            var text = await new StreamReader(http.Request.Body).ReadToEndAsync();
            lock (Data)
            {
                try
                {
                    var body = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
                    var request = http.Request;
                    var projectName = (string)request.RouteValues["project"]!;
                    var project = Data.Projects.FirstOrDefault(p => string.Equals(p.Name, projectName, StringComparison.OrdinalIgnoreCase) || p.Id == projectName)
                        ?? throw new StubException(404, $"TF200016: The following project does not exist: {projectName}.");
                    var collectionUrl = $"{request.Scheme}://{request.Host}{request.PathBase}/{Uri.EscapeDataString((string)request.RouteValues["collection"]!)}";
                    var result = handler(new Call(http, body, project, collectionUrl));
                    if (method != "GET") Data.Save(_dataFile);
                    return Results.Json(result, AdoData.JsonOptions);
                }
                catch (Exception e) when (e is StubException or JsonException or FormatException or InvalidOperationException)
                {
                    return Results.Json(new { message = e.Message }, AdoData.JsonOptions, statusCode: (e as StubException)?.Status ?? 400);
                }
            }
        });

    private async Task Authenticate(HttpContext http, Func<Task> next)
    {
        if (IsAuthorized(http.Request.Headers.Authorization.ToString())) await next();
        else
        {
            http.Response.StatusCode = 401;
            http.Response.Headers.WWWAuthenticate = "Basic realm=\"Azure DevOps stand-in\"";
        }
    }

    private bool IsAuthorized(string header)
    {
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return false;
        string credentials;
        try { credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())); }
        catch (FormatException) { return false; }
        var colon = credentials.IndexOf(':');
        if (colon < 0) return false;
        var (user, password) = (credentials[..colon], credentials[(colon + 1)..]);
        // Unlike Azure DevOps, which accepts a personal access token with any user name, this stub
        // treats the password as a token only when the user name is empty.
        lock (Data)
            return user == ""
                ? Data.PersonalAccessTokens.Contains(password)
                : Data.Users.Any(u => string.Equals(u.Name, user, StringComparison.OrdinalIgnoreCase) && u.Password == password);
    }

    /// <summary>
    /// Azure DevOps also fills System.CreatedDate, System.CreatedBy and System.State on creation;
    /// this stub sets only the id, type, project, revision and changed date.
    /// </summary>
    private object CreateWorkItem(Call c)
    {
        var workItem = new AdoWorkItem();
        ApplyPatch(workItem, c.Body);
        if (string.IsNullOrWhiteSpace(workItem.GetField("System.Title"))) throw new StubException(400, "TF401320: The field Title is required.");
        workItem.Id = Data.NextWorkItemId++;
        workItem.SetField("System.Id", workItem.Id);
        workItem.SetField("System.WorkItemType", c.Route("type"));
        workItem.SetField("System.TeamProject", c.Project.Name);
        Touch(workItem);
        Data.WorkItems.Add(workItem);
        return WorkItemJson(c, workItem);
    }

    private object UpdateWorkItem(Call c)
    {
        var workItem = WorkItem(c.Int("id"));
        var changed = new AdoWorkItem { Fields = (JsonObject)workItem.Fields.DeepClone() };
        ApplyPatch(changed, c.Body);
        workItem.Fields = changed.Fields;
        workItem.Rev++;
        Touch(workItem);
        return WorkItemJson(c, workItem);
    }

    private object GetWorkItems(Call c)
    {
        var omit = string.Equals(c.Query("errorPolicy"), "omit", StringComparison.OrdinalIgnoreCase);
        // Azure DevOps refuses more than 200 ids in one call; this stub takes any number.
        var items = (c.Query("ids") ?? throw new StubException(400, "The ids are missing."))
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(int.Parse)
            .Select(id => Data.FindWorkItem(id) is { } w ? WorkItemJson(c, w) : omit ? null : WorkItem(id))
            .ToList();
        return new { count = items.Count, value = items };
    }

    private static void ApplyPatch(AdoWorkItem workItem, JsonNode? body)
    {
        foreach (var operation in body as JsonArray ?? throw new StubException(400, "The body must be a JSON Patch array."))
        {
            var path = Str(operation?["path"]) ?? "";
            // Azure DevOps also accepts relation paths and the test, copy and move operations;
            // this stub answers 400 for them.
            if (!path.StartsWith("/fields/", StringComparison.OrdinalIgnoreCase))
                throw new StubException(400, $"The path '{path}' is not supported.");
            switch (Str(operation?["op"])?.ToLowerInvariant())
            {
                case "add" or "replace": workItem.SetField(path[8..], operation!["value"]?.DeepClone()); break;
                case "remove": workItem.SetField(path[8..], null); break;
                default: throw new StubException(400, $"The operation '{Str(operation?["op"])}' is not supported.");
            }
        }
    }

    private static void Touch(AdoWorkItem workItem)
    {
        workItem.SetField("System.Rev", workItem.Rev);
        workItem.SetField("System.ChangedDate", DateTime.UtcNow.ToString("o"));
    }

    private object WorkItemJson(Call c, AdoWorkItem workItem)
    {
        var json = new JsonObject
        {
            ["id"] = workItem.Id,
            ["rev"] = workItem.Rev,
            ["fields"] = workItem.Fields.DeepClone(),
            ["url"] = $"{c.CollectionUrl}/_apis/wit/workItems/{workItem.Id}"
        };
        if (c.ExpandRelations)
            json["relations"] = JsonSerializer.SerializeToNode(Data.RelationsOf(workItem, c.CollectionUrl).ToList(), AdoData.JsonOptions);
        return json;
    }

    private object GetTestPoints(Call c)
    {
        var plan = Plan(c.Int("planId"));
        var suite = Data.TestSuites.FirstOrDefault(s => s.Id == c.Int("suiteId") && s.PlanId == plan.Id)
            ?? throw new StubException(404, $"Test suite {c.Int("suiteId")} does not exist in test plan {plan.Id}.");
        if (Data.EnsureTestPoints(suite, out var points)) Data.Save(_dataFile);
        return ListOf(points.Select(p => new
        {
            id = p.Id,
            testCaseReference = new { id = p.TestCaseId, name = Data.FindWorkItem(p.TestCaseId)?.GetField("System.Title") },
            configuration = new { id = p.ConfigurationId, name = Data.TestConfigurations.First(x => x.Id == p.ConfigurationId).Name }
        }));
    }

    private object CreateTestRun(Call c)
    {
        var body = c.Body ?? throw new StubException(400, "The test run is missing.");
        var plan = Plan(Id(body["plan"]?["id"]));
        var pointIds = body["pointIds"]?.AsArray().Select(Id).ToList() ?? new();
        var planPointIds = Data.TestPoints.Where(p => Data.TestSuites.Any(s => s.Id == p.SuiteId && s.PlanId == plan.Id)).Select(p => p.Id).ToHashSet();
        if (pointIds.Where(id => !planPointIds.Contains(id)).ToList() is { Count: > 0 } unknown)
            throw new StubException(400, $"The test points {string.Join(", ", unknown)} are not in test plan {plan.Id}.");
        var run = new AdoTestRun
        {
            Id = Data.TestRuns.Select(r => r.Id).DefaultIfEmpty().Max() + 1,
            Name = Str(body["name"]),
            Comment = Str(body["comment"]),
            PlanId = plan.Id,
            PointIds = pointIds,
            Automated = body["automated"]?.GetValue<bool>() ?? false,
            BuildId = Str(body["build"]?["id"]),
            BuildNumber = Str(body["buildNumber"]),
            BuildFlavor = Str(body["buildFlavor"]),
            BuildPlatform = Str(body["buildPlatform"]),
            ReleaseUri = Str(body["releaseUri"]),
            ReleaseEnvironmentUri = Str(body["releaseEnvironmentUri"]),
            State = Str(body["state"]) ?? "InProgress"
        };
        Data.TestRuns.Add(run);
        return RunJson(c, run);
    }

    private object AddTestResults(Call c)
    {
        var run = Run(c);
        var start = run.Results.Count;
        foreach (var r in c.Body as JsonArray ?? throw new StubException(400, "The body must be an array of test results."))
        {
            run.Results.Add(new AdoTestResult
            {
                Id = 100000 + run.Results.Count,
                TestPointId = Id(r?["testPoint"]?["id"]),
                TestCaseId = Id(r?["testCase"]?["id"]),
                TestCaseTitle = Str(r?["testCaseTitle"]),
                Outcome = Str(r?["outcome"]),
                DurationInMs = r?["durationInMs"]?.GetValue<double>() ?? 0,
                ErrorMessage = Str(r?["errorMessage"]),
                Comment = Str(r?["comment"]),
                State = Str(r?["state"]) ?? "Completed"
            });
        }
        return ListOf(run.Results.Skip(start).Select(r => ResultJson(c, r)));
    }

    private object AddAttachment(Call c)
    {
        var run = Run(c);
        var content = Convert.FromBase64String(Str(c.Body?["stream"]) ?? throw new StubException(400, "The stream is missing."));
        var attachment = new AdoAttachment
        {
            Id = Data.TestRuns.SelectMany(r => r.Attachments).Select(a => a.Id).DefaultIfEmpty().Max() + 1,
            FileName = Str(c.Body?["fileName"]) ?? throw new StubException(400, "The fileName is missing."),
            AttachmentType = Str(c.Body?["attachmentType"]),
            Comment = Str(c.Body?["comment"]),
            Size = content.Length,
            Content = Convert.ToBase64String(content)
        };
        run.Attachments.Add(attachment);
        return new { id = attachment.Id, url = AttachmentUrl(c, attachment) };
    }

    /// <summary>The main properties only; the rest is in <see cref="Data"/>.</summary>
    private static object RunJson(Call c, AdoTestRun r) => new
    {
        id = r.Id, name = r.Name, url = $"{c.ProjectUrl}/_apis/test/Runs/{r.Id}", comment = r.Comment, isAutomated = r.Automated,
        state = r.State, plan = new { id = r.PlanId.ToString() }, totalTests = r.Results.Count
    };

    private static object ResultJson(Call c, AdoTestResult r) => new
    {
        id = r.Id, testRun = new { id = c.Route("runId") }, testPoint = new { id = r.TestPointId.ToString() }, testCase = new { id = r.TestCaseId.ToString() },
        testCaseTitle = r.TestCaseTitle, outcome = r.Outcome, durationInMs = r.DurationInMs, errorMessage = r.ErrorMessage, comment = r.Comment, state = r.State
    };

    private static string AttachmentUrl(Call c, AdoAttachment a) => $"{c.ProjectUrl}/_apis/test/Runs/{c.Route("runId")}/Attachments/{a.Id}";

    private AdoWorkItem WorkItem(int id) =>
        Data.FindWorkItem(id) ?? throw new StubException(404, $"TF401232: Work item {id} does not exist, or you do not have permissions to read it.");

    private AdoTestPlan Plan(int id) => Data.TestPlans.FirstOrDefault(p => p.Id == id) ?? throw new StubException(404, $"Test plan {id} does not exist.");

    private AdoTestRun Run(Call c) => Data.TestRuns.FirstOrDefault(r => r.Id == c.Int("runId")) ?? throw new StubException(404, $"Test run {c.Int("runId")} does not exist.");

    private static object ListOf<T>(IEnumerable<T> items)
    {
        var list = items.ToList();
        return new { count = list.Count, value = list };
    }

    private static string? Str(JsonNode? node) => node is JsonValue v && v.TryGetValue(out string? s) ? s : node?.ToJsonString();

    private static int Id(JsonNode? node) => node is JsonValue v && v.TryGetValue(out int i) ? i : int.Parse(Str(node) ?? "0");
}
