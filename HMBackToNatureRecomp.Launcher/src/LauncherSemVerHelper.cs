/*
 * Picks the newest installed engine build that meets a minimum version by scanning version-named
 * directories under a root, and supplies the version ordering it uses. TryResolveSideBySideLeaf
 * walks the tracks in order and, for each alias of the engine id, filters candidate directories on
 * parse, track, minimum, readiness, an optional manifest and a player executable.
 * CompareEcosystemSemVer drives both the minimum check and the choice between candidates, with
 * GetSuffixRank placing hotfix suffixes above the plain release.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using reEngine.Core.Resolution;
using System.Globalization;
using System.Collections.Generic;
using System;

namespace HMBackToNatureRecomp.Launcher
{
    internal static class LauncherSemVerHelper
    {
        internal static int CompareEcosystemSemVer(SemVer a, SemVer b)
        {
            var c = a.Major.CompareTo(b.Major);
            if (c != 0) return c;
            c = a.Minor.CompareTo(b.Minor);
            if (c != 0) return c;
            c = a.Patch.CompareTo(b.Patch);
            if (c != 0) return c;
            // Plain pre-release < GA < hotfix suffixes; hotfixes ascend by sequence.
            var ra = GetSuffixRank(a.Prerelease, out var seqA);
            var rb = GetSuffixRank(b.Prerelease, out var seqB);
            c = ra.CompareTo(rb);
            if (c != 0) return c;
            // Within one rank, pre-releases and releases fall back to SemVer's own ordering, while
            // hotfixes compare by number: 1.2.3-hf.2 against 1.2.3-hf.10 gives equal ranks 2, then
            // 2 < 10, so hf.10 is newer.
            return ra != 2 ? a.CompareTo(b) : seqA.CompareTo(seqB);
        }

        internal static (string? Executable, SemVer? Version) TryResolveSideBySideLeaf(
            string rootDir, string engineId, IReadOnlyList<string> tracks, string minVerStr)
        {
            if (!SemVer.TryParse(minVerStr, out var min)) return (null, null);
            string? winner = null;
            SemVer? winnerVersion = null;
            var winnerIsSlate = false;

            foreach (var track in tracks)
            {
                foreach (var id in EngineAliasCatalog.GetEquivalentIds(engineId))
                {
                    // Looks inside a subdirectory named after the alias if one exists, otherwise
                    // scans the root itself, so the root can be scanned once per alias.
                    var scanRoot = Directory.Exists(Path.Combine(rootDir, id)) ? Path.Combine(rootDir, id) : rootDir;
                    if (!Directory.Exists(scanRoot)) continue;
                    var isSlate = string.Equals(id, "reSlate", StringComparison.OrdinalIgnoreCase);

                    foreach (var dir in Directory.EnumerateDirectories(scanRoot))
                    {
                        var leaf = Path.GetFileName(dir);
                        if (leaf.StartsWith(".staging-", StringComparison.OrdinalIgnoreCase)) continue;
                        if (!SemVer.TryParse(leaf, out var version)) continue;
                        if (!EngineTrackMatcher.IsTrackCompatible(track, version)) continue;
                        if (CompareEcosystemSemVer(version, min) < 0) continue;
                        if (!IsReadyEngineDir(dir, version)) continue;
                        if (!MatchesManifestVersion(dir, track, minVerStr)) continue;

                        var exe = FindPlayerExeInLeaf(dir);
                        if (exe == null) continue;
                        // The first qualifying candidate wins; later ones replace it only when
                        // strictly newer, or equal and found under the reSlate alias while the
                        // current winner was not.
                        var comparison = winnerVersion == null ? 1 : CompareEcosystemSemVer(version, winnerVersion.Value);
                        if (comparison > 0 || (comparison == 0 && isSlate && !winnerIsSlate))
                        {
                            winnerVersion = version;
                            winner = exe;
                            winnerIsSlate = isSlate;
                        }
                    }
                }
                // Tracks act as a priority list: once a track yields a winner, later tracks are
                // not scanned even if they hold newer versions.
                if (winner != null) break;
            }

            return (winner, winnerVersion);
        }

        /// <summary>
        /// Returns the first existing path in this fixed order, checking each name in the leaf
        /// before its app subfolder, or null if none exists.
        /// </summary>
        internal static string? FindPlayerExeInLeaf(string leafDir) =>
            new[]
            {
                Path.Combine(leafDir, "reSlate.Player.exe"), Path.Combine(leafDir, "app", "reSlate.Player.exe"),
                Path.Combine(leafDir, "reSlate.exe"), Path.Combine(leafDir, "app", "reSlate.exe"),
                Path.Combine(leafDir, "reStation.Player.exe"), Path.Combine(leafDir, "app", "reStation.Player.exe"),
                Path.Combine(leafDir, "reStation.exe"), Path.Combine(leafDir, "app", "reStation.exe")
            }.FirstOrDefault(File.Exists);

        internal static bool MatchesManifestVersion(string leafDir, string track, string minVerStr)
        {
            var manifest = Path.Combine(leafDir, "engine.manifest.json");
            // A missing manifest or an unparsable minimum does not reject the directory.
            if (!File.Exists(manifest) || !SemVer.TryParse(minVerStr, out var min)) return true;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(manifest));
                // A version that is missing, unparsable, off-track or below the minimum rejects
                // the directory; read, access and JSON errors, including a non-string version,
                // also count as a mismatch.
                return doc.RootElement.TryGetProperty("version", out var v) &&
                       SemVer.TryParse(v.GetString(), out var actual) &&
                       EngineTrackMatcher.IsTrackCompatible(track, actual) &&
                       CompareEcosystemSemVer(actual, min) >= 0;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { return false; }
        }

        /// <summary>
        /// Treats a directory with a .ready marker as ready; without one, it is accepted only if it
        /// has no top-level .part files and its version is below Track030Threshold.
        /// </summary>
        private static bool IsReadyEngineDir(string dir, SemVer version) =>
            File.Exists(Path.Combine(dir, ".ready")) ||
            (!Directory.EnumerateFiles(dir, "*.part", SearchOption.TopDirectoryOnly).Any() &&
             version.CompareTo(SemVer.Track030Threshold) < 0);

        /// <summary>
        /// Returns rank 1 for no suffix, 2 for hf.N and 0 for anything else, including a malformed
        /// hf suffix; hfNumber carries N only at rank 2.
        /// </summary>
        private static int GetSuffixRank(string? pre, out int hfNumber)
        {
            hfNumber = 0;
            if (string.IsNullOrWhiteSpace(pre)) return 1;
            if (pre.StartsWith("hf.", StringComparison.OrdinalIgnoreCase))
            {
                // "hf.N" only: require ALL remaining chars to be digits (NumberStyles.None rejects "07x",
                // " 7").
                var digits = pre[3..];
                if (int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out hfNumber)) return 2;
            }
            return 0;
        }
    }
}
