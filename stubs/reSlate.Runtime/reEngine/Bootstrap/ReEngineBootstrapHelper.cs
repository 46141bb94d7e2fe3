// Stand-in for the runtime suite's install-location helper (reEngine.Core.Bootstrap).
namespace reEngine.Core.Bootstrap;

public static class ReEngineBootstrapHelper
{
    /// <summary>The per-user suite install folder: <c>&lt;LocalApplicationData&gt;/Programs/IxriDor</c>.</summary>
    public static string ResolveDefaultSuiteInstallDir() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "Programs",
            "IxriDor");

    /// <summary>
    /// The engines folder of a reEngine install: the <c>engines</c> folder beside the reEngine
    /// folder (<c>&lt;suite&gt;/reEngine</c> gives <c>&lt;suite&gt;/engines</c>). A reEngine folder at
    /// a file-system root has no parent, so its own <c>engines</c> folder is used.
    /// </summary>
    public static string ResolveEnginesRootDir(string reEngineDir)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reEngineDir);
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(reEngineDir));
        return Path.Combine(Directory.GetParent(full)?.FullName ?? full, "engines");
    }
}
