// Stand-in for the runtime suite's semantic version (reEngine.Core.Resolution): SemVer 2.0
// parsing and precedence, done by the Semver package.
using Semver;

namespace reEngine.Core.Resolution;

/// <summary>
/// <c>major.minor.patch[-prerelease][+build]</c> per SemVer 2.0, each number within an int. Build
/// metadata is checked but dropped: it takes no part in precedence and is not printed.
/// </summary>
public readonly struct SemVer : IComparable<SemVer>
{
    private readonly SemVersion _version;

    private SemVer(SemVersion version) => _version = version;

    public int Major => (int)_version.Major;

    public int Minor => (int)_version.Minor;

    public int Patch => (int)_version.Patch;

    /// <summary>The pre-release part without its '-', or null for a release.</summary>
    public string? Prerelease => _version.IsPrerelease ? _version.Prerelease : null;

    /// <summary>0.3.0: engines below it may be used without a <c>.ready</c> marker.</summary>
    public static SemVer Track030Threshold { get; } = new(new SemVersion(0, 3, 0));

    /// <summary>Surrounding white space is allowed.</summary>
    public static bool TryParse(string? text, out SemVer version)
    {
        version = default;
        if (!SemVersion.TryParse(text, SemVersionStyles.AllowWhitespace, out var parsed) ||
            parsed.Major > int.MaxValue || parsed.Minor > int.MaxValue || parsed.Patch > int.MaxValue)
            return false;

        version = new SemVer(parsed.WithoutMetadata());
        return true;
    }

    /// <summary>SemVer 2.0 precedence.</summary>
    public int CompareTo(SemVer other) => SemVersion.ComparePrecedence(_version, other._version);

    public override string ToString() => _version.ToString();
}
