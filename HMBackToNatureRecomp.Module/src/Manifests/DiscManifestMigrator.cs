/*
 * Migrates a disc manifest JSON file in the gamedata folder under the data directory to the
 * current layout and checks the result. MigrateIfNeeded reads and parses the file and asks
 * NeedsMigration whether any legacy trait is present. If none is, it only runs VerifyDiscMetadata
 * to collect warnings. Otherwise it first writes a history backup of the original text. It then
 * builds a new root from normalized known keys, migrated file entries and deep clones of every
 * unknown root key, verifies that root and writes it atomically. Paths go through
 * NormalizePreloadRelativePath and AppEnvironment.AssertPathContained against the data directory,
 * and the result reports how many values were normalized plus all warnings.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Foundation.Core;
using HMBackToNatureRecomp.Module.Settings;
using HMBackToNatureRecomp.Launcher.Settings;

namespace HMBackToNatureRecomp.Module.Manifests;

/// <summary>
/// Additive migration for inserted-disc metadata (legacy ownership-disc manifest v1). Contained,
/// preserves unknown/plugin keys, history backup before rewrite — never deletes sibling data.
/// </summary>
public static class DiscManifestMigrator
{
    /// <summary>
    /// The order matters: ResolvePrimaryImagePath tries extensions in this sequence, so a .cue in a
    /// directory wins over any .chd, .iso, .bin or .img there.
    /// </summary>
    private static readonly string[] ImageExtensions = [".cue", ".chd", ".iso", ".bin", ".img"];

    /// <summary>All known disc manifest root capability keys; everything else is preserved as-is.</summary>
    private static readonly HashSet<string> KnownRootKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "schemaVersion",
        "moduleId",
        "serialNumber",
        "productCode",
        "volumeId",
        "primaryImagePath",
        "cueSheetPath",
        "verifiedAtUtc",
        "ingestedAtUtc",
        "preloadRomDir",
        "files"
    };

    /// <summary>
    /// Empty, legacy or differently cased module ids are all rewritten to exactly this casing.
    /// </summary>
    private const string DefaultModuleId = "meadowvalley-backtoearth-zenlenor-04";
    private const string DefaultSerialNumber = "SLUS-01115";
    /// <summary>
    /// Used when a manifest has no preloadRomDir; its "data/" prefix is dropped by
    /// ResolveUnderDataDir when the data directory itself is named data.
    /// </summary>
    private const string DefaultPreloadRomDir = "data/rom";
    private const string LegacyModuleId = "hmbacktonature-recomp";

    /// <summary>
    /// Converts legacy disc paths to forward-slash relative paths; rejects absolute, drive-rooted,
    /// or parent-traversal segments (fail-closed).
    /// </summary>
    public static string NormalizePreloadRelativePath(string rawPath)
    {
        // Null, empty or whitespace input throws ArgumentException before any normalization.
        ArgumentException.ThrowIfNullOrWhiteSpace(rawPath);

        // For example " .\roms\disc.cue " becomes "./roms/disc.cue".
        var normalized = rawPath.Trim().Replace('\\', '/');
        // Rejects drive-letter forms such as "C:foo" even when not fully qualified, "//host" forms
        // produced by the backslash conversion, and anything the platform treats as fully
        // qualified.
        if ((normalized.Length >= 2 && char.IsLetter(normalized[0]) && normalized[1] == ':')
            || normalized.StartsWith("//", StringComparison.Ordinal)
            || Path.IsPathFullyQualified(rawPath.Trim()))
        {
            throw new InvalidOperationException(
                $"Fail-Closed Containment Violation: path '{rawPath}' must be relative.");
        }

        // Strips repeated "./" and leading "/" prefixes, e.g. "././/roms" becomes "roms".
        while (normalized.StartsWith("./", StringComparison.Ordinal) || normalized.StartsWith('/'))
        {
            normalized = normalized.StartsWith("./", StringComparison.Ordinal) ? normalized[2..] : normalized[1..];
        }

        // Trailing slashes are removed so "roms/" and "roms" compare equal.
        normalized = normalized.Trim('/');
        // Everything from the first ';' on is dropped, e.g. "DISC.BIN;1" becomes "DISC.BIN".
        var semi = normalized.IndexOf(';');
        if (semi >= 0)
        {
            normalized = normalized[..semi];
        }

        // Checked after stripping, so inputs like "./" or ";1" that end up empty also throw, as
        // does any path with a ".." segment.
        if (string.IsNullOrWhiteSpace(normalized) || normalized.Split('/').Any(static seg => seg == ".."))
        {
            throw new InvalidOperationException(
                $"Fail-Closed Containment Violation: invalid relative path '{rawPath}'.");
        }

        return normalized;
    }

    /// <summary>
    /// Resolves <paramref name="preloadRelativeDir"/> under the contained data root using
    /// <see cref="AppEnvironment.AssertPathContained"/> (SPEC: 3-Layer Path Isolation).
    /// </summary>
    public static string ResolveContainedPreloadRomDir(string dataDir, string? preloadRelativeDir = null)
    {
        // Null or whitespace throws ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDir);

        // The root is made absolute so the containment check and the combine below work on a full
        // path.
        var resolvedDataDir = Path.GetFullPath(dataDir);
        // Null or whitespace preloadRelativeDir falls back to "data/rom"; other values are
        // normalized and may throw.
        var relative = NormalizePreloadRelativePath(
            string.IsNullOrWhiteSpace(preloadRelativeDir) ? DefaultPreloadRomDir : preloadRelativeDir);
        return ResolveUnderDataDir(resolvedDataDir, relative);
    }

    private static string ResolveUnderDataDir(string resolvedDataDir, string normalizedRelative)
    {
        // When the data directory's last segment is "data", a leading "data/" is removed to avoid
        // a doubled folder: "/app/data" with "data/rom" yields "/app/data/rom". Trailing
        // separators are trimmed first, so "/app/data/" matches too.
        var segment = normalizedRelative;
        if (string.Equals(Path.GetFileName(resolvedDataDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), "data",
                StringComparison.OrdinalIgnoreCase)
            && segment.StartsWith("data/", StringComparison.OrdinalIgnoreCase))
        {
            segment = segment[5..];
        }

        // The caller receives the value returned by the containment check against the data root.
        return AppEnvironment.AssertPathContained(
            Path.GetFullPath(Path.Combine(resolvedDataDir, segment.Replace('/', Path.DirectorySeparatorChar))),
            resolvedDataDir);
    }

    /// <summary>
    /// The result's first value is true only when the file was rewritten; its count adds primary
    /// path, preload directory and entry normalizations.
    /// </summary>
    public static DiscManifestMigrationResult MigrateIfNeeded(string dataDir, Action<string>? logInfo = null, Action<string>? logWarn = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDir);

        var resolvedDataDir = Path.GetFullPath(dataDir);
        var gameDataDir = Path.Combine(resolvedDataDir, "gamedata");
        var path = Path.Combine(gameDataDir, "disc_manifest.json");
        // Containment is asserted before anything is read from disk.
        AppEnvironment.AssertPathContained(path, resolvedDataDir);

        var warnings = new List<string>();
        // A missing manifest is not an error: nothing is written and no warning is produced.
        if (!File.Exists(path))
        {
            return new DiscManifestMigrationResult(false, path, 0, warnings);
        }

        var text = File.ReadAllText(path);
        // When parsing fails the file is left untouched; a warning is recorded only if the parser
        // supplied one.
        if (!SettingsMigrator.TryParseObject(text, "disc_manifest.json", out var root, out var parseWarning))
        {
            if (parseWarning != null)
            {
                warnings.Add(parseWarning);
                logWarn?.Invoke(parseWarning);
            }

            return new DiscManifestMigrationResult(false, path, 0, warnings);
        }

        // An up-to-date manifest is verified but never rewritten.
        var needsMigration = NeedsMigration(root);
        if (!needsMigration)
        {
            VerifyDiscMetadata(root, resolvedDataDir, gameDataDir, warnings, logWarn);
            return new DiscManifestMigrationResult(false, path, 0, warnings);
        }

        // The backup is taken from the original text before any path resolution, which can throw
        // on paths outside the data root.
        var backup = SettingsMigrator.WriteHistoryBackup(resolvedDataDir, "disc_manifest.v1", text);

        // Serial precedence is serialNumber, then productCode, then the default serial.
        var serial = SettingsMigrator.GetString(root, "serialNumber")
                     ?? SettingsMigrator.GetString(root, "productCode")
                     ?? DefaultSerialNumber;
        var moduleId = NormalizeModuleId(SettingsMigrator.GetString(root, "moduleId"));

        // normCount starts with the primary image path change, if any.
        var primaryPath = ResolvePrimaryImagePath(root, resolvedDataDir, gameDataDir, out var normCount);
        // The cue path is normalized the same way but is not counted.
        var cuePath = NormalizeOptionalContainedPath(SettingsMigrator.GetString(root, "cueSheetPath"), resolvedDataDir, gameDataDir);

        var (filesArray, fileNormCount) = MigrateEntries(root);

        // Built from scratch, so legacy keys such as productCode and ingestedAtUtc are dropped.
        // verifiedAtUtc falls back to ingestedAtUtc, then to the current UTC time in round-trip
        // "O" format.
        var target = new JsonObject
        {
            ["schemaVersion"] = 1,
            ["moduleId"] = moduleId,
            ["serialNumber"] = serial,
            ["volumeId"] = SettingsMigrator.GetString(root, "volumeId") ?? string.Empty,
            ["primaryImagePath"] = primaryPath ?? string.Empty,
            ["verifiedAtUtc"] = SettingsMigrator.GetString(root, "verifiedAtUtc")
                                ?? SettingsMigrator.GetString(root, "ingestedAtUtc")
                                ?? DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            ["files"] = filesArray
        };

        // Omitted when empty or when NormalizeOptionalContainedPath rejected it as a _meta path.
        if (!string.IsNullOrWhiteSpace(cuePath))
        {
            target["cueSheetPath"] = cuePath;
        }

        // Kept only when present. A change adds one to the count, e.g. "data\rom" becomes
        // "data/rom".
        var preloadRaw = SettingsMigrator.GetString(root, "preloadRomDir");
        if (preloadRaw != null)
        {
            target["preloadRomDir"] = NormalizePreloadRelativePath(preloadRaw);
            if (!string.Equals(preloadRaw, target["preloadRomDir"]!.GetValue<string>(), StringComparison.Ordinal))
            {
                normCount++;
            }
        }

        // Unknown keys are deep-cloned because a JsonNode cannot belong to two parents. Known keys
        // match case-insensitively, so "ModuleId" is skipped too.
        foreach (var (key, value) in root)
        {
            if (KnownRootKeys.Contains(key))
            {
                continue;
            }

            target[key] = value?.DeepClone();
        }

        // Verification runs on the migrated object; its warnings are reported but do not stop the
        // write.
        VerifyDiscMetadata(target, resolvedDataDir, gameDataDir, warnings, logWarn);

        SettingsMigrator.WriteFileAtomically(path, target.ToJsonString(SettingsMigrator.WriteOptions));
        var totalNorm = normCount + fileNormCount;

        logInfo?.Invoke($"[DISC_MANIFEST_MIGRATED] Migrated '{path}' (backup: '{backup}', normalized: {totalNorm}).");
        return new DiscManifestMigrationResult(true, path, totalNorm, warnings);
    }

    /// <summary>
    /// Returns true as soon as any legacy trait is found; each check below is independent.
    /// </summary>
    private static bool NeedsMigration(JsonObject root)
    {
        var moduleId = SettingsMigrator.GetString(root, "moduleId");
        // Case variants of the default id, such as all upper case, trigger migration so the casing
        // gets fixed. A missing primaryImagePath key also triggers it.
        if (string.IsNullOrWhiteSpace(moduleId)
            || string.Equals(moduleId, LegacyModuleId, StringComparison.OrdinalIgnoreCase)
            || (string.Equals(moduleId, DefaultModuleId, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(moduleId, DefaultModuleId, StringComparison.Ordinal))
            || string.IsNullOrWhiteSpace(SettingsMigrator.GetString(root, "serialNumber"))
            || SettingsMigrator.TryFindProperty(root, "productCode", out _)
            || SettingsMigrator.TryFindProperty(root, "ingestedAtUtc", out _)
            || !SettingsMigrator.TryFindProperty(root, "primaryImagePath", out _))
        {
            return true;
        }

        // A preloadRomDir not already in normalized form triggers migration; an absolute or
        // traversal value throws here instead.
        var preloadRaw = SettingsMigrator.GetString(root, "preloadRomDir");
        if (preloadRaw != null && !string.Equals(preloadRaw, NormalizePreloadRelativePath(preloadRaw), StringComparison.Ordinal))
        {
            return true;
        }

        // A relative primary path triggers migration because the migrated form is an absolute full
        // path.
        var primary = SettingsMigrator.GetString(root, "primaryImagePath");
        if (primary != null && !Path.IsPathRooted(primary))
        {
            return true;
        }

        // Entries trigger migration when they use the discPath or sha256 keys, or when
        // relativeFile holds a backslash, a leading slash, a "./" prefix or a ';'. Non-object
        // entries are ignored.
        if (SettingsMigrator.TryFindProperty(root, "files", out var filesNode) && filesNode is JsonArray arr)
        {
            foreach (var node in arr)
            {
                if (node is not JsonObject e)
                {
                    continue;
                }

                if (SettingsMigrator.TryFindProperty(e, "discPath", out _)
                    || SettingsMigrator.TryFindProperty(e, "sha256", out _))
                {
                    return true;
                }

                var rel = SettingsMigrator.GetString(e, "relativeFile");
                if (rel != null
                    && (rel.Contains('\\') || rel.StartsWith('/') || rel.StartsWith("./", StringComparison.Ordinal)
                        || rel.Contains(';')))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static void VerifyDiscMetadata(
        JsonObject root,
        string resolvedDataDir,
        string gameDataDir,
        List<string> warnings,
        Action<string>? logWarn)
    {
        var serial = SettingsMigrator.GetString(root, "serialNumber");
        // Compared case-insensitively; a missing serial is reported as "<missing>".
        if (!string.Equals(serial, DefaultSerialNumber, StringComparison.OrdinalIgnoreCase))
        {
            AddWarn($"[DISC_SERIAL_MISMATCH] Expected '{DefaultSerialNumber}', got '{serial ?? "<missing>"}'.", warnings, logWarn);
        }

        var primary = SettingsMigrator.GetString(root, "primaryImagePath");
        // Relative primary paths always trigger migration, so this is reached only with a rooted
        // path or none. The file must exist inside the data root.
        if (string.IsNullOrWhiteSpace(primary) || !File.Exists(AppEnvironment.AssertPathContained(Path.GetFullPath(primary), resolvedDataDir)))
        {
            AddWarn(
                $"[DISC_REINGEST_REQUIRED] Manifest ({serial ?? DefaultSerialNumber}) lacks verified raw disc image under '{gameDataDir}' or '{DefaultPreloadRomDir}'; re-ingest {DefaultSerialNumber}.",
                warnings,
                logWarn);
        }

        // Without a files array there is nothing more to check.
        if (!SettingsMigrator.TryFindProperty(root, "files", out var filesNode) || filesNode is not JsonArray arr)
        {
            return;
        }

        foreach (var node in arr)
        {
            if (node is not JsonObject entry)
            {
                continue;
            }

            var hex = SettingsMigrator.GetString(entry, "sha256Hex");
            // An empty hash is allowed; a non-empty one must be exactly 64 hex digits in either
            // case.
            if (!string.IsNullOrWhiteSpace(hex) && (hex.Length != 64 || !hex.All(Uri.IsHexDigit)))
            {
                AddWarn($"[DISC_METADATA_INVALID] Entry '{SettingsMigrator.GetString(entry, "relativeFile") ?? "?"}' has malformed sha256Hex.", warnings, logWarn);
            }
        }
    }

    /// <summary>
    /// Returns a new array, which is empty when files is missing, so the migrated root always has
    /// "files". The count covers entries that used legacy keys or whose path changed.
    /// </summary>
    private static (JsonArray Array, int NormCount) MigrateEntries(JsonObject root)
    {
        var arr = new JsonArray();
        var n = 0;
        if (!SettingsMigrator.TryFindProperty(root, "files", out var filesNode) || filesNode is not JsonArray src)
        {
            return (arr, 0);
        }

        foreach (var node in src)
        {
            // Non-object entries are dropped from the output array.
            if (node is not JsonObject e)
            {
                continue;
            }

            var legacyInner = SettingsMigrator.TryFindProperty(e, "discPath", out _)
                              || SettingsMigrator.TryFindProperty(e, "sha256", out _);
            // relativeFile takes precedence over the legacy discPath.
            var rawRel = SettingsMigrator.GetString(e, "relativeFile")
                         ?? SettingsMigrator.GetString(e, "discPath")
                         ?? string.Empty;
            // An empty path stays empty instead of throwing; a non-empty invalid one still throws.
            var cleanRel = string.IsNullOrWhiteSpace(rawRel) ? string.Empty : NormalizePreloadRelativePath(rawRel);
            if (legacyInner || !string.Equals(rawRel, cleanRel, StringComparison.Ordinal))
            {
                n++;
            }

            // sha256Hex takes precedence over the legacy sha256, and the hash is lowercased.
            var sha = (SettingsMigrator.GetString(e, "sha256Hex") ?? SettingsMigrator.GetString(e, "sha256") ?? string.Empty)
                .ToLowerInvariant();

            var cleaned = new JsonObject
            {
                ["relativeFile"] = cleanRel,
                ["sha256Hex"] = sha
            };

            // The four path and hash keys are skipped case-insensitively so stale variants cannot
            // overwrite the cleaned values.
            foreach (var (key, value) in e)
            {
                if (string.Equals(key, "relativeFile", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(key, "discPath", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(key, "sha256Hex", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(key, "sha256", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                cleaned[key] = value?.DeepClone();
            }

            arr.Add(cleaned);
        }

        return (arr, n);
    }

    /// <summary>
    /// normCount is 1 when the manifest path was rewritten during normalization, otherwise 0.
    /// </summary>
    private static string? ResolvePrimaryImagePath(JsonObject root, string resolvedDataDir, string gameDataDir, out int normCount)
    {
        normCount = 0;
        var raw = SettingsMigrator.GetString(root, "primaryImagePath");
        var fromManifest = NormalizeOptionalContainedPath(raw, resolvedDataDir, gameDataDir);
        if (fromManifest != null && !string.Equals(fromManifest, raw, StringComparison.Ordinal))
        {
            normCount++;
        }

        // The manifest path is used only if that file exists; otherwise the folders are searched.
        if (fromManifest != null && File.Exists(fromManifest))
        {
            return fromManifest;
        }

        var preload = ResolveContainedPreloadRomDir(
            resolvedDataDir,
            SettingsMigrator.GetString(root, "preloadRomDir"));

        // Resolution order: manifest → gamedata → preload dir; within a dir, CUE before loose images.
        foreach (var dir in new[] { gameDataDir, preload })
        {
            // Missing folders are skipped.
            if (!Directory.Exists(dir))
            {
                continue;
            }

            foreach (var ext in ImageExtensions)
            {
                // The search covers subfolders and excludes anything under gamedata/_meta. Sorting
                // makes the choice deterministic, so the alphabetically first match of the current
                // extension wins.
                var found = Array.FindAll(
                    Directory.GetFiles(dir, "*" + ext, SearchOption.AllDirectories),
                    p => !IsExcludedMetaPath(gameDataDir, p));
                Array.Sort(found, StringComparer.OrdinalIgnoreCase);
                if (found.Length != 0)
                {
                    return AppEnvironment.AssertPathContained(found[0], resolvedDataDir);
                }
            }
        }

        // When nothing was found, the possibly missing manifest path is returned, or null, and
        // VerifyDiscMetadata later warns about it.
        return fromManifest;
    }

    /// <summary>
    /// A rooted raw path is used as given after containment. A "data/..." path is resolved under
    /// the data root and a "gamedata/..." path is joined to the data root. Anything else goes under
    /// gamedata, e.g. "disc/game.cue" becomes &lt;data&gt;/gamedata/disc/game.cue.
    /// </summary>
    private static string? NormalizeOptionalContainedPath(string? raw, string resolvedDataDir, string gameDataDir)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        string candidate;
        if (Path.IsPathRooted(raw))
        {
            candidate = AppEnvironment.AssertPathContained(Path.GetFullPath(raw), resolvedDataDir);
        }
        else
        {
            var normalized = NormalizePreloadRelativePath(raw);
            if (normalized.StartsWith("data/", StringComparison.OrdinalIgnoreCase))
            {
                candidate = ResolveUnderDataDir(resolvedDataDir, normalized);
            }
            else if (normalized.StartsWith("gamedata/", StringComparison.OrdinalIgnoreCase))
            {
                candidate = AppEnvironment.AssertPathContained(
                    Path.GetFullPath(Path.Combine(resolvedDataDir, normalized.Replace('/', Path.DirectorySeparatorChar))),
                    resolvedDataDir);
            }
            else
            {
                candidate = AppEnvironment.AssertPathContained(
                    Path.GetFullPath(Path.Combine(gameDataDir, normalized.Replace('/', Path.DirectorySeparatorChar))),
                    resolvedDataDir);
            }
        }

        // Paths inside gamedata/_meta are treated as absent.
        return IsExcludedMetaPath(gameDataDir, candidate) ? null : candidate;
    }

    private static bool IsExcludedMetaPath(string gameDataDir, string p)
    {
        // Both separators are checked because GetRelativePath returns the platform's separator.
        var rel = Path.GetRelativePath(gameDataDir, p);
        return rel.StartsWith("_meta\\", StringComparison.OrdinalIgnoreCase)
               || rel.StartsWith("_meta/", StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeModuleId(string? raw)
    {
        // Legacy ids and any casing of the default id map to the exact default; other ids are
        // kept, trimmed.
        if (string.IsNullOrWhiteSpace(raw)
            || string.Equals(raw.Trim(), LegacyModuleId, StringComparison.OrdinalIgnoreCase)
            || string.Equals(raw.Trim(), DefaultModuleId, StringComparison.OrdinalIgnoreCase))
        {
            return DefaultModuleId;
        }

        return raw.Trim();
    }

    /// <summary>
    /// Each warning is both added to the result list and logged, if a logger was given.
    /// </summary>
    private static void AddWarn(string msg, List<string> warnings, Action<string>? logWarn)
    {
        warnings.Add(msg);
        logWarn?.Invoke(msg);
    }
}
