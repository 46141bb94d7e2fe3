// Stand-in for the runtime suite's engine version resolver (reEngine.Core.Resolution): picks the
// highest ready engine leaf under an engines root that a module manifest accepts.
using System.Text.Json;
using reEngine.Core.Manifests;

namespace reEngine.Core.Resolution;

/// <summary>An installed engine leaf.</summary>
public sealed record ResolvedEngine(string EngineId, SemVer Version, string ExecutablePath);

/// <summary>The outcome of <see cref="EngineVersionResolver.ResolveForManifest"/>.</summary>
public sealed record EngineResolutionResult(ResolvedEngine? SelectedEngine)
{
    public bool Found => SelectedEngine is not null;
}

public sealed class EngineVersionResolver
{
    // Probe order inside a leaf: reSlate names before reStation, the leaf itself before "app".
    private static readonly string[] PlayerProbes =
    {
        "reSlate.Player.exe", Path.Combine("app", "reSlate.Player.exe"),
        "reSlate.exe", Path.Combine("app", "reSlate.exe"),
        "reStation.Player.exe", Path.Combine("app", "reStation.Player.exe"),
        "reStation.exe", Path.Combine("app", "reStation.exe"),
    };

    /// <summary>
    /// Scans <c>&lt;enginesRoot&gt;/&lt;alias&gt;/&lt;version&gt;/</c> for every alias of the
    /// manifest's engine. A leaf counts when its folder name is a version on one of the manifest's
    /// tracks (<see cref="RecompPackageManifest.SupportedEngineTracks"/>, else
    /// <see cref="RecompPackageManifest.CompatibleEngineTrack"/>; none given means any track), not
    /// below <see cref="RecompPackageManifest.EngineVersion"/> (blank means no minimum; an
    /// unparsable one matches nothing), holds a <c>.ready</c> marker and a player executable, and
    /// its <c>engine.manifest.json</c>, if any, names a version that passes the same track and
    /// minimum checks (an unreadable one, or one without a version, refuses the leaf). The
    /// highest version wins; on a tie, the earlier alias.
    /// </summary>
    public EngineResolutionResult ResolveForManifest(string enginesRoot, RecompPackageManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (string.IsNullOrWhiteSpace(enginesRoot) || !Directory.Exists(enginesRoot))
            return new EngineResolutionResult(null);

        SemVer? minimum = null;
        if (!string.IsNullOrWhiteSpace(manifest.EngineVersion))
        {
            if (!SemVer.TryParse(manifest.EngineVersion, out var min))
                return new EngineResolutionResult(null);
            minimum = min;
        }

        var tracks = manifest.SupportedEngineTracks?.Where(t => !string.IsNullOrWhiteSpace(t)).ToList() ?? new List<string>();
        if (tracks.Count == 0 && !string.IsNullOrWhiteSpace(manifest.CompatibleEngineTrack))
            tracks.Add(manifest.CompatibleEngineTrack);

        bool Accepts(SemVer v) =>
            (tracks.Count == 0 || tracks.Any(t => EngineTrackMatcher.IsTrackCompatible(t, v))) &&
            (minimum is not { } m || v.CompareTo(m) >= 0);

        ResolvedEngine? best = null;
        foreach (var engineId in EngineAliasCatalog.GetEquivalentIds(manifest.EngineId ?? string.Empty))
        {
            var aliasDir = Path.Combine(Path.GetFullPath(enginesRoot), engineId);
            if (!Directory.Exists(aliasDir))
                continue;

            // Sorted, so that of two leaves with equal precedence (e.g. "0.4.0" and "0.4.0+b1")
            // the same one wins on every file system.
            foreach (var leaf in Directory.EnumerateDirectories(aliasDir).Order(StringComparer.Ordinal))
            {
                if (!SemVer.TryParse(Path.GetFileName(leaf), out var version) || !Accepts(version))
                    continue;
                if (!File.Exists(Path.Combine(leaf, ".ready")) || !LeafManifestAccepted(leaf, Accepts))
                    continue;

                var exe = PlayerProbes.Select(p => Path.Combine(leaf, p)).FirstOrDefault(File.Exists);
                if (exe is null)
                    continue;

                if (best is null || version.CompareTo(best.Version) > 0)
                    best = new ResolvedEngine(engineId, version, exe);
            }
        }

        return new EngineResolutionResult(best);
    }

    private static bool LeafManifestAccepted(string leaf, Func<SemVer, bool> accepts)
    {
        var path = Path.Combine(leaf, "engine.manifest.json");
        if (!File.Exists(path))
            return true;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.TryGetProperty("version", out var v) &&
                   SemVer.TryParse(v.GetString(), out var version) && accepts(version);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return false;
        }
    }
}
