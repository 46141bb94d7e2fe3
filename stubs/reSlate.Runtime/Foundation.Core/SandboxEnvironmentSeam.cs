// Stand-in for the runtime suite's sandbox seam (Foundation.Core): a sandbox root taken from the
// FOUNDATION_SANDBOX_ROOT environment variable, and the containment-violation test.
namespace Foundation.Core;

/// <summary>The sandbox the process runs in; <see cref="RootDirectory"/> is null when none is active.</summary>
public sealed record SandboxContext(string? RootDirectory)
{
    public bool IsSandboxActive => RootDirectory is not null;
}

public static class SandboxEnvironmentSeam
{
    /// <summary>Environment variable naming the sandbox root folder; unset or blank means no sandbox.</summary>
    public const string SandboxRootVariable = "FOUNDATION_SANDBOX_ROOT";

    /// <summary>Reads the sandbox root from <see cref="SandboxRootVariable"/> now (not cached).</summary>
    public static SandboxContext ResolveCurrent()
    {
        var raw = Environment.GetEnvironmentVariable(SandboxRootVariable);
        return new SandboxContext(string.IsNullOrWhiteSpace(raw) ? null : Path.GetFullPath(raw.Trim()));
    }

    /// <summary>
    /// True when <paramref name="path"/> is the sandbox root or lies under it. An inactive sandbox
    /// confines nothing, so every path is within it.
    /// </summary>
    public static bool IsPathWithinSandbox(string path, SandboxContext sandbox)
    {
        ArgumentNullException.ThrowIfNull(sandbox);
        if (sandbox.RootDirectory is null)
            return true;

        try
        {
            AppEnvironment.AssertPathContained(path, sandbox.RootDirectory);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>True for the exception <see cref="AppEnvironment.AssertPathContained"/> throws, also when wrapped.</summary>
    public static bool IsContainmentViolation(Exception ex)
    {
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is InvalidOperationException &&
                current.Message.Contains("Containment Violation", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}
