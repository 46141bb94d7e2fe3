// Stand-in for the runtime suite's known-folder lookup (Foundation.Core): OS folders, mapped into
// an active sandbox.
namespace Foundation.Core;

public static class KnownFolderPaths
{
    /// <summary>
    /// The OS path of <paramref name="folder"/>, mapped into <paramref name="sandbox"/> when it is
    /// active; a null sandbox means the current one (<see cref="SandboxEnvironmentSeam.ResolveCurrent"/>).
    /// Null when the OS has no such folder.
    /// </summary>
    public static string? GetFolderPath(Environment.SpecialFolder folder, SandboxContext? sandbox)
    {
        var hostPath = Environment.GetFolderPath(folder, Environment.SpecialFolderOption.DoNotVerify);
        if (string.IsNullOrWhiteSpace(hostPath))
            return null;

        sandbox ??= SandboxEnvironmentSeam.ResolveCurrent();
        return sandbox.IsSandboxActive ? MapHostPathToSandbox(hostPath, sandbox) : Path.GetFullPath(hostPath);
    }

    /// <summary>
    /// Re-roots a host path under the sandbox root: <c>/home/u/x</c> becomes
    /// <c>&lt;sandbox&gt;/home/u/x</c>, <c>C:\Users\u</c> becomes <c>&lt;sandbox&gt;\C\Users\u</c>. A
    /// path already inside the sandbox, or any path when no sandbox is active, is returned in full
    /// form. Null for a blank path.
    /// </summary>
    public static string? MapHostPathToSandbox(string hostPath, SandboxContext sandbox)
    {
        ArgumentNullException.ThrowIfNull(sandbox);
        if (string.IsNullOrWhiteSpace(hostPath))
            return null;

        var full = Path.GetFullPath(hostPath);
        if (sandbox.RootDirectory is null || SandboxEnvironmentSeam.IsPathWithinSandbox(full, sandbox))
            return full;

        var pathRoot = Path.GetPathRoot(full) ?? string.Empty;
        // The drive or share name becomes a plain folder ("C:\" -> "C"); a "/" root adds nothing.
        var rootSegment = pathRoot.Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Replace(":", string.Empty)
            .Replace(Path.DirectorySeparatorChar, '_').Replace(Path.AltDirectorySeparatorChar, '_');
        var rest = full[pathRoot.Length..];
        return Path.GetFullPath(Path.Combine(sandbox.RootDirectory, rootSegment, rest));
    }
}
