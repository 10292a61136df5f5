using System.Reflection;

namespace Dordatra.Tests;

/// <summary>Where the checkout and the PowerShell 7 that the README's command installs are.</summary>
static class Repo
{
    public static readonly string Root = typeof(Repo).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .First(a => a.Key == "RepoRoot").Value!;

    public static string File(params string[] parts) => Path.Combine([Root, .. parts]);

    /// <summary>pwsh from <c>.tools/pwsh</c>.</summary>
    public static string Pwsh => File(".tools", "pwsh", OperatingSystem.IsWindows() ? "pwsh.exe" : "pwsh");
}
