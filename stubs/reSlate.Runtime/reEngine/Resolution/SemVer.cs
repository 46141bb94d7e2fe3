// Stand-in for the runtime suite's semantic version (reEngine.Core.Resolution): SemVer 2.0
// parsing and precedence.
using System.Globalization;

namespace reEngine.Core.Resolution;

/// <summary>
/// <c>major.minor.patch[-prerelease][+build]</c> per SemVer 2.0. Build metadata is checked but
/// dropped: it takes no part in precedence and is not printed.
/// </summary>
public readonly struct SemVer : IComparable<SemVer>
{
    private SemVer(int major, int minor, int patch, string? prerelease)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
        Prerelease = prerelease;
    }

    public int Major { get; }

    public int Minor { get; }

    public int Patch { get; }

    /// <summary>The pre-release part without its '-', or null for a release.</summary>
    public string? Prerelease { get; }

    /// <summary>0.3.0: engines below it may be used without a <c>.ready</c> marker.</summary>
    public static SemVer Track030Threshold { get; } = new(0, 3, 0, null);

    public static bool TryParse(string? text, out SemVer version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var s = text.Trim();
        var plus = s.IndexOf('+');
        if (plus >= 0)
        {
            if (!AreValidIdentifiers(s[(plus + 1)..], numericNoLeadingZero: false))
                return false;
            s = s[..plus];
        }

        string? pre = null;
        var dash = s.IndexOf('-');
        if (dash >= 0)
        {
            pre = s[(dash + 1)..];
            if (!AreValidIdentifiers(pre, numericNoLeadingZero: true))
                return false;
            s = s[..dash];
        }

        var core = s.Split('.');
        if (core.Length != 3 ||
            !TryParseNumber(core[0], out var major) ||
            !TryParseNumber(core[1], out var minor) ||
            !TryParseNumber(core[2], out var patch))
            return false;

        version = new SemVer(major, minor, patch, pre);
        return true;
    }

    /// <summary>
    /// SemVer 2.0 precedence: major, minor, patch; a pre-release sorts before its release;
    /// pre-release identifiers compare one by one, numeric ones as numbers and below alphanumeric
    /// ones, and a shorter list first when all shared ones are equal.
    /// </summary>
    public int CompareTo(SemVer other)
    {
        var c = Major.CompareTo(other.Major);
        if (c != 0) return c;
        c = Minor.CompareTo(other.Minor);
        if (c != 0) return c;
        c = Patch.CompareTo(other.Patch);
        if (c != 0) return c;

        if (Prerelease is null || other.Prerelease is null)
            return (Prerelease is null ? 1 : 0).CompareTo(other.Prerelease is null ? 1 : 0);

        var a = Prerelease.Split('.');
        var b = other.Prerelease.Split('.');
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            var aNum = IsNumeric(a[i]);
            var bNum = IsNumeric(b[i]);
            if (aNum && bNum)
            {
                // Numeric identifiers have no leading zeros, so the longer one is larger.
                c = a[i].Length != b[i].Length ? a[i].Length.CompareTo(b[i].Length) : string.CompareOrdinal(a[i], b[i]);
            }
            else if (aNum != bNum)
            {
                c = aNum ? -1 : 1;
            }
            else
            {
                c = string.CompareOrdinal(a[i], b[i]);
            }

            if (c != 0) return Math.Sign(c);
        }

        return a.Length.CompareTo(b.Length);
    }

    public override string ToString() =>
        Prerelease is null ? $"{Major}.{Minor}.{Patch}" : $"{Major}.{Minor}.{Patch}-{Prerelease}";

    private static bool TryParseNumber(string part, out int value)
    {
        value = 0;
        return IsNumeric(part) && (part.Length == 1 || part[0] != '0') &&
               int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }

    private static bool AreValidIdentifiers(string dotted, bool numericNoLeadingZero)
    {
        foreach (var id in dotted.Split('.'))
        {
            if (id.Length == 0 || !id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
                return false;
            if (numericNoLeadingZero && IsNumeric(id) && id.Length > 1 && id[0] == '0')
                return false;
        }

        return true;
    }

    private static bool IsNumeric(string id) => id.Length > 0 && id.All(char.IsAsciiDigit);
}
