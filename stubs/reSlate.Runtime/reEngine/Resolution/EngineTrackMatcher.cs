// Stand-in for the runtime suite's engine track matcher (reEngine.Core.Resolution).
using System.Globalization;

namespace reEngine.Core.Resolution;

public static class EngineTrackMatcher
{
    /// <summary>
    /// A track <c>M.m.x</c> takes every version with that major and minor (pre-releases
    /// included); a track that is a full version takes only that version (equal precedence).
    /// Anything else matches nothing.
    /// </summary>
    public static bool IsTrackCompatible(string track, SemVer version)
    {
        if (string.IsNullOrWhiteSpace(track))
            return false;

        var t = track.Trim();
        var parts = t.Split('.');
        if (parts.Length == 3 && parts[2] is "x" or "X")
        {
            return int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major) &&
                   int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var minor) &&
                   version.Major == major && version.Minor == minor;
        }

        return SemVer.TryParse(t, out var exact) && exact.CompareTo(version) == 0;
    }
}
