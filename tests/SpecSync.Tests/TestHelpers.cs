using SpecSync.CLI;
using SpecSync.IO;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SpecSync.Tests;

/// <summary>
/// A temporary folder that is also the home folder (user configuration) while a test runs.
/// </summary>
public sealed class TempFolder : IDisposable
{
    private readonly string? _originalHome = Environment.GetEnvironmentVariable("HOME");

    public string Path { get; } = Directory.CreateTempSubdirectory("specsync-test-").FullName;

    public TempFolder()
    {
        Environment.SetEnvironmentVariable("HOME", System.IO.Path.Combine(Path, "home"));
    }

    public string Write(string relativePath, string content)
    {
        var path = System.IO.Path.Combine(Path, relativePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    public string Read(string relativePath) => File.ReadAllText(System.IO.Path.Combine(Path, relativePath));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _originalHome);
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

public static class Cli
{
    /// <summary>
    /// Runs the program's handler in the folder with the console captured and the given standard
    /// input; returns the exit code and everything printed.
    /// </summary>
    public static (int ExitCode, string Output) Run(string folder, string[] args, string input = "")
    {
        var (originalOut, originalError, originalIn) = (Console.Out, Console.Error, Console.In);
        var originalFolder = Directory.GetCurrentDirectory();
        var output = new StringWriter();
        try
        {
            Console.SetOut(output);
            Console.SetError(output);
            Console.SetIn(new StringReader(input));
            Directory.SetCurrentDirectory(folder);
            var exitCode = new CliHandler(FileSystem.Instance).Run(args).GetAwaiter().GetResult();
            return (exitCode, output.ToString());
        }
        finally
        {
            Directory.SetCurrentDirectory(originalFolder);
            Console.SetOut(originalOut);
            Console.SetError(originalError);
            Console.SetIn(originalIn);
        }
    }
}

/// <summary>
/// The Azure DevOps replacement started in-process on a free loopback port, with a data file in
/// the folder; it knows the user alice/secret, the token <see cref="Pat"/> and the project MyProject.
/// </summary>
public sealed class AdoStub : IDisposable
{
    public const string Pat = "abcdefghijklmnopqrstuvwxyz0123456789abcdefghijklmnop";

    public SpecSync.Stubs.AzureDevOps.AdoStubServer Server { get; }
    public string ProjectUrl => Server.Url + "/DefaultCollection/MyProject";

    /// <param name="data">JSON properties added to the data file, e.g. <c>"testPlans": [...]</c>.</param>
    public AdoStub(TempFolder folder, string data = "")
    {
        var dataFile = folder.Write("ado-data.json", $$"""
            { "users": [{ "name": "alice", "password": "secret" }], "personalAccessTokens": ["{{Pat}}"],
              "projects": [{ "name": "MyProject", "id": "p1" }]{{(data == "" ? "" : ", " + data)}} }
            """);
        Server = SpecSync.Stubs.AzureDevOps.AdoStubServer.Create(dataFile, "http://127.0.0.1:0");
        Server.StartAsync().GetAwaiter().GetResult();
    }

    /// <summary>A <c>specsync.json</c> for the project, authenticated with the token.</summary>
    public string Config(string moreSettings = "") =>
        $$"""{ "remote": { "projectUrl": "{{ProjectUrl}}", "user": "{{Pat}}" }{{(moreSettings == "" ? "" : ", " + moreSettings)}} }""";

    public void Dispose() => Server.DisposeAsync().AsTask().GetAwaiter().GetResult();
}
