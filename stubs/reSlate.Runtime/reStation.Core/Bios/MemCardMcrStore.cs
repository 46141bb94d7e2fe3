// Stand-in for the reSlate runtime's memory-card store: where save files live under the data folder.
using Foundation.Core;

namespace reStation.Core.Bios;

public static class MemCardMcrStore
{
    /// <summary>
    /// The folder that holds the <c>memcards</c> and <c>saves</c> folders: the data folder itself
    /// when no override is given, else the override (relative paths resolve under the data folder).
    /// The result must lie inside the data folder; anything else throws the containment violation.
    /// </summary>
    public static string ResolveSaveBaseDir(string resolvedDataDir, string? saveDirOverride)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(resolvedDataDir);
        var dataDir = Path.GetFullPath(resolvedDataDir);
        if (string.IsNullOrWhiteSpace(saveDirOverride))
        {
            return dataDir;
        }

        var candidate = Path.GetFullPath(saveDirOverride.Trim(), dataDir);
        return AppEnvironment.AssertPathContained(candidate, dataDir);
    }
}
