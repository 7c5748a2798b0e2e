/*
 * Packs the test assembly itself as a NuGet package that contains TestResultFormatPlugin, then
 * puts it in a local "packages" folder that the configuration names as the package source. The
 * plugin's format must appear in the list from "publish-test-results -f ?" only when the
 * configured version is found. A version that is missing gives exit code 100 and lists the
 * versions that are available.
 */
using BoDi;
using NuGet.Packaging;
using NuGet.Versioning;
using SpecSync.Plugins;
using SpecSync.PublishTestResults.Loaders;
using Xunit;

namespace SpecSync.Tests;

/// <summary>The plugin of the tests: the test assembly itself, packed by <see cref="PluginTests"/>.</summary>
public class TestResultFormatPlugin : ISpecSyncPlugin
{
    /// <summary>
    /// The loader is registered as a named ITestResultLoader, and its ServiceDescription is the
    /// line the format list prints.
    /// </summary>
    public void Initialize(IObjectContainer container) =>
        container.RegisterInstanceAs<ITestResultLoader>(new Loader(), "pluginTestFormat");

    private class Loader : ITestResultLoader
    {
        public string ServiceDescription => "PLUGINTESTFORMAT: results of the tests' own plugin";
        /// <summary>
        /// CanProcess is always false and Load returns an empty run, so the loader only shows up in
        /// the list.
        /// </summary>
        public bool CanProcess(string filePath) => false;
        public LocalTestRun Load(string filePath) => new();
    }
}

public class PluginTests
{
    private const string PackageId = "SpecSync.Tests.Plugin";

    private static void PackPlugin(string folder)
    {
        // The version 1.2.0 must match the file name below and the version in Config("1.2.0") for
        // the package to be found.
        var builder = new PackageBuilder { Id = PackageId, Version = NuGetVersion.Parse("1.2.0"), Description = "Test plugin" };
        builder.Authors.Add("tests");
        var assemblyPath = typeof(TestResultFormatPlugin).Assembly.Location;
        // The assembly is placed under lib/net10.0/ inside the package, next to no other files.
        builder.Files.Add(new PhysicalPackageFile { SourcePath = assemblyPath, TargetPath = "lib/net10.0/" + Path.GetFileName(assemblyPath) });
        Directory.CreateDirectory(folder);
        // The file name follows the pattern "<id>.<version>.nupkg" inside the source folder.
        using var stream = File.Create(Path.Combine(folder, $"{PackageId}.1.2.0.nupkg"));
        builder.Save(stream);
    }

    private static string Config(string version) =>
        $$"""{ "toolSettings": { "plugins": [ { "packageId": "{{PackageId}}", "packageVersion": "{{version}}", "packageSource": "packages" } ] } }""";

    [Fact]
    public void A_plugin_package_named_in_the_configuration_adds_its_test_result_format()
    {
        using var folder = new TempFolder();
        // This baseline has no plugin configured, so the format must be absent.
        folder.Write("specsync.json", "{}");
        var (exitCode, output) = Cli.Run(folder.Path, ["publish-test-results", "-f", "?"]);
        Assert.Equal(0, exitCode);
        Assert.DoesNotContain("PLUGINTESTFORMAT", output);

        PackPlugin(Path.Combine(folder.Path, "packages"));
        folder.Write("specsync.json", Config("1.2.0"));
        (exitCode, output) = Cli.Run(folder.Path, ["publish-test-results", "-f", "?", "--verbose"]);

        Assert.Equal(0, exitCode);
        // The saved package carries no signature; the verbose output reports this but the exit
        // code stays 0.
        Assert.Contains("not author-signed", output);
        Assert.Contains("Available test result formats:", output);
        Assert.Contains("PLUGINTESTFORMAT: results of the tests' own plugin", output);
    }

    [Fact]
    public void A_plugin_package_that_is_not_found_is_a_configuration_error()
    {
        using var folder = new TempFolder();
        PackPlugin(Path.Combine(folder.Path, "packages"));
        folder.Write("specsync.json", Config("9.9.9"));

        var (exitCode, output) = Cli.Run(folder.Path, ["publish-test-results", "-f", "?"]);

        Assert.Equal(100, exitCode);
        // Only 1.2.0 exists in the source, so 9.9.9 fails and the error lists the version that was
        // found.
        Assert.Contains($"'{PackageId}' (version 9.9.9) was not found", output);
        Assert.Contains("Available versions: 1.2.0", output);
        Assert.DoesNotContain("PLUGINTESTFORMAT", output);
    }
}
