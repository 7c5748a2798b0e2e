using System.Reflection;

namespace SpecSync.Utils;

#nullable enable

public static class AppEnvironment
{
    private static readonly Assembly _assembly = typeof(AppEnvironment).Assembly;

    public static string? DotNetRuntimeIdentifier { get; set; }

    public static string ProductVersion { get; } =
        _assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? _assembly.GetName().Version?.ToString() ?? "0.0.0";

    public static string ProductCopyright { get; } = _assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";

    /// <summary>Running on an Azure DevOps build agent (<c>TF_BUILD=True</c>).</summary>
    public static bool IsAzureDevOpsBuildServer =>
        string.Equals(Environment.GetEnvironmentVariable("TF_BUILD"), "True", StringComparison.OrdinalIgnoreCase);

    /// <summary>The outcome is reported to the build agent with a logging command instead of the exit code.</summary>
    public static bool UseBuildServerControl => IsAzureDevOpsBuildServer;

    public static string GetProductSummary() =>
        $"SpecSync for Azure DevOps v{ProductVersion}" + (DotNetRuntimeIdentifier == null ? "" : $" ({DotNetRuntimeIdentifier})");
}
