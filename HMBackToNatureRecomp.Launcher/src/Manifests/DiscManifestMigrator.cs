/*
 * Migrates and checks the disc manifest JSON kept in the data directory's gamedata folder.
 * MigrateIfNeeded reads and parses the file, then asks NeedsMigration whether it still has an
 * older shape. If not, it only runs VerifyDiscMetadata and returns warnings. If so, it first
 * writes a history backup of the raw text, builds a new root with canonical keys, contained paths
 * and renamed file-entry fields, copies unknown keys, verifies the result and writes it
 * atomically. The path helpers turn relative paths into forward-slash form, reject absolute or
 * ".." paths and resolve them under the data directory.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Foundation.Core;
using HMBackToNatureRecomp.Launcher.Settings;

namespace HMBackToNatureRecomp.Launcher.Manifests;

/// <summary>
/// Normalizes schema-1 disc_manifest.json: SLUS-01115, meadowvalley-backtoearth-slateone-04, data/rom.
/// </summary>
internal static class DiscManifestMigrator
{
    /// <summary>
    /// Written when the stored module id is blank, equals LegacyModuleId, or differs from this
    /// value only in letter case.
    /// </summary>
    private const string DefaultModuleId = "meadowvalley-backtoearth-slateone-04";
    private const string DefaultSerialNumber = "SLUS-01115";
    private const string DefaultPreloadRomDir = "data/rom";
    private const string LegacyModuleId = "hmbacktonature-recomp";

    /// <summary>
    /// The search in ResolvePrimaryImagePath goes through these extensions in this order within
    /// each directory, so any .cue file wins over a .bin file, whatever their names.
    /// </summary>
    private static readonly string[] ImageExtensions = { ".cue", ".chd", ".iso", ".bin", ".img" };

    /// <summary>
    /// Root keys the migration rebuilds or folds away. productCode and ingestedAtUtc only feed
    /// serialNumber and verifiedAtUtc. The match ignores case, so a key such as "ModuleId" is
    /// dropped rather than copied through.
    /// </summary>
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
        "files",
    };

    /// <summary>
    /// Example: " .\roms\disc.bin;1 " becomes "./roms/disc.bin;1", loses "./" to give
    /// "roms/disc.bin;1", and is cut at ';' to give "roms/disc.bin".
    /// </summary>
    public static string NormalizePreloadRelativePath(string rawPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rawPath);
        var p = rawPath.Trim().Replace('\\', '/');
        // After backslashes become '/', this rejects a drive prefix like "C:" and a "//" share
        // prefix, and it also tests the original trimmed text. A single leading '/' is not
        // rejected here; the loop below strips it, so "/roms" yields "roms".
        if ((p.Length >= 2 && char.IsLetter(p[0]) && p[1] == ':') ||
            p.StartsWith("//", StringComparison.Ordinal) ||
            Path.IsPathFullyQualified(rawPath.Trim()))
        {
            throw new InvalidOperationException(
                $"Fail-Closed Containment Violation: path '{rawPath}' must be relative.");
        }

        while (p.StartsWith("./", StringComparison.Ordinal) || p.StartsWith('/'))
            p = p.StartsWith("./", StringComparison.Ordinal) ? p[2..] : p[1..];

        p = p.Trim('/');
        var semi = p.IndexOf(';');
        if (semi >= 0)
            p = p[..semi];

        // Rejects input that is empty once stripped, such as "./" or ";x". It also rejects any
        // ".." segment, but not "." segments in the middle of a path.
        if (string.IsNullOrWhiteSpace(p) || p.Split('/').Any(seg => seg == ".."))
        {
            throw new InvalidOperationException(
                $"Fail-Closed Containment Violation: invalid relative path '{rawPath}'.");
        }

        return p;
    }

    /// <summary>
    /// A null or blank relative directory falls back to DefaultPreloadRomDir, so the default is
    /// "data/rom" under the data directory.
    /// </summary>
    public static string ResolveContainedPreloadRomDir(string dataDir, string? preloadRelativeDir = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDir);
        var resolvedDataDir = Path.GetFullPath(dataDir);
        var normalized = NormalizePreloadRelativePath(
            string.IsNullOrWhiteSpace(preloadRelativeDir) ? DefaultPreloadRomDir : preloadRelativeDir);
        return ResolveUnderDataDir(resolvedDataDir, normalized);
    }

    private static string ResolveUnderDataDir(string resolvedDataDir, string normalizedRelative)
    {
        var rel = normalizedRelative;
        // If the data directory is itself named "data", a leading "data/" is dropped. For example,
        // "data/rom" under "/x/data" then gives "/x/data/rom" instead of "/x/data/data/rom".
        if (string.Equals(
                Path.GetFileName(resolvedDataDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
                "data",
                StringComparison.OrdinalIgnoreCase) &&
            rel.StartsWith("data/", StringComparison.OrdinalIgnoreCase))
        {
            rel = rel[5..];
        }

        var combined = Path.Combine(resolvedDataDir, rel.Replace('/', Path.DirectorySeparatorChar));
        // The joined path is made absolute and passed through AppEnvironment.AssertPathContained
        // with the data directory as the root, and that call's result is returned.
        return AppEnvironment.AssertPathContained(Path.GetFullPath(combined), resolvedDataDir);
    }

    /// <summary>
    /// The result carries whether the file was rewritten, the manifest path, how many values were
    /// normalized, and the warnings that were collected.
    /// </summary>
    public static DiscManifestMigrationResult MigrateIfNeeded(
        string dataDir,
        Action<string>? logInfo = null,
        Action<string>? logWarn = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDir);
        var resolvedDataDir = Path.GetFullPath(dataDir);
        var gameDataDir = Path.Combine(resolvedDataDir, "gamedata");
        var discPath = Path.Combine(gameDataDir, "disc_manifest.json");
        AppEnvironment.AssertPathContained(discPath, resolvedDataDir);

        var warnings = new List<string>();
        // A missing manifest is not an error. It returns "not migrated" with no warnings.
        if (!File.Exists(discPath))
            return new DiscManifestMigrationResult(false, discPath, 0, warnings);

        var raw = File.ReadAllText(discPath);
        // If parsing fails, the file is left untouched. A warning is recorded only when the parser
        // gives a message.
        if (!SettingsMigrator.TryParseObject(raw, "disc_manifest.json", out var root, out var parseError))
        {
            if (parseError is not null)
            {
                warnings.Add(parseError);
                logWarn?.Invoke(parseError);
            }

            return new DiscManifestMigrationResult(false, discPath, 0, warnings);
        }

        if (!NeedsMigration(root))
        {
            VerifyDiscMetadata(root, resolvedDataDir, gameDataDir, warnings, logWarn);
            return new DiscManifestMigrationResult(false, discPath, 0, warnings);
        }

        // The backup is written before any value is normalized, so a later exception still leaves
        // a copy of the original text, even though the manifest itself is not rewritten.
        var backupPath = SettingsMigrator.WriteHistoryBackup(resolvedDataDir, "disc_manifest.v1", raw);
        // serialNumber wins over the older productCode, and DefaultSerialNumber is used when
        // neither is present.
        var serial = SettingsMigrator.GetString(root, "serialNumber")
                     ?? SettingsMigrator.GetString(root, "productCode")
                     ?? DefaultSerialNumber;
        var moduleId = NormalizeModuleId(SettingsMigrator.GetString(root, "moduleId"));
        var primary = ResolvePrimaryImagePath(root, resolvedDataDir, gameDataDir, out var normCount);
        var cue = NormalizeOptionalContainedPath(SettingsMigrator.GetString(root, "cueSheetPath"), resolvedDataDir, gameDataDir);
        var (files, fileNorm) = MigrateEntries(root);

        // verifiedAtUtc falls back to ingestedAtUtc and then to the current UTC time in round-trip
        // "O" format. A missing primary image is stored as an empty string.
        var migrated = new JsonObject
        {
            ["schemaVersion"] = 1,
            ["moduleId"] = moduleId,
            ["serialNumber"] = serial,
            ["volumeId"] = SettingsMigrator.GetString(root, "volumeId") ?? string.Empty,
            ["primaryImagePath"] = primary ?? string.Empty,
            ["verifiedAtUtc"] = SettingsMigrator.GetString(root, "verifiedAtUtc")
                                ?? SettingsMigrator.GetString(root, "ingestedAtUtc")
                                ?? DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            ["files"] = files,
        };

        if (!string.IsNullOrWhiteSpace(cue))
            migrated["cueSheetPath"] = cue;

        // NormalizePreloadRelativePath throws on an absolute or ".." value, and the exception
        // leaves MigrateIfNeeded after the backup is written but before the rewrite. A value that
        // changes counts as one normalization.
        var preloadRaw = SettingsMigrator.GetString(root, "preloadRomDir");
        if (preloadRaw is not null)
        {
            migrated["preloadRomDir"] = NormalizePreloadRelativePath(preloadRaw);
            if (!string.Equals(preloadRaw, migrated["preloadRomDir"]!.GetValue<string>(), StringComparison.Ordinal))
                normCount++;
        }

        // Values are deep-cloned because a System.Text.Json node can belong to only one parent.
        foreach (var (key, value) in root)
        {
            if (!KnownRootKeys.Contains(key))
                migrated[key] = value?.DeepClone();
        }

        // Verification runs on the rebuilt object, so the warnings describe what will be written
        // and not the old content.
        VerifyDiscMetadata(migrated, resolvedDataDir, gameDataDir, warnings, logWarn);

        SettingsMigrator.WriteFileAtomically(discPath, migrated.ToJsonString(SettingsMigrator.WriteOptions));
        var normalized = normCount + fileNorm;
        logInfo?.Invoke($"[DISC_MANIFEST_MIGRATED] Migrated '{discPath}' (backup: '{backupPath}', normalized: {normalized}).");
        return new DiscManifestMigrationResult(true, discPath, normalized, warnings);
    }

    /// <summary>
    /// Returns true for a blank, legacy or wrongly cased module id, a blank serial, a leftover
    /// productCode or ingestedAtUtc key, or a missing primaryImagePath. The later checks cover
    /// non-canonical paths and old file-entry fields.
    /// </summary>
    private static bool NeedsMigration(JsonObject root)
    {
        var moduleId = SettingsMigrator.GetString(root, "moduleId");
        if (string.IsNullOrWhiteSpace(moduleId) ||
            string.Equals(moduleId, LegacyModuleId, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(moduleId, DefaultModuleId, StringComparison.OrdinalIgnoreCase) && moduleId != DefaultModuleId ||
            string.IsNullOrWhiteSpace(SettingsMigrator.GetString(root, "serialNumber")) ||
            SettingsMigrator.TryFindProperty(root, "productCode", out _) ||
            SettingsMigrator.TryFindProperty(root, "ingestedAtUtc", out _) ||
            !SettingsMigrator.TryFindProperty(root, "primaryImagePath", out _))
        {
            return true;
        }

        var preload = SettingsMigrator.GetString(root, "preloadRomDir");
        // If the stored value is absolute or contains "..", normalizing it here throws, so the
        // check itself can fail.
        if (preload is not null && !string.Equals(preload, NormalizePreloadRelativePath(preload), StringComparison.Ordinal))
            return true;

        var primary = SettingsMigrator.GetString(root, "primaryImagePath");
        // A relative primary path triggers migration, which rewrites it as an absolute path inside
        // the data directory.
        if (primary is not null && !Path.IsPathRooted(primary))
            return true;

        // A manifest without a files array passes once the root checks pass.
        if (!SettingsMigrator.TryFindProperty(root, "files", out var filesNode) || filesNode is not JsonArray files)
            return false;

        foreach (var item in files)
        {
            if (item is not JsonObject obj)
                continue;

            // "discPath" and "sha256" are the older field names that MigrateEntries renames.
            if (SettingsMigrator.TryFindProperty(obj, "discPath", out _) ||
                SettingsMigrator.TryFindProperty(obj, "sha256", out _))
            {
                return true;
            }

            var rel = SettingsMigrator.GetString(obj, "relativeFile");
            // These are the shapes that NormalizePreloadRelativePath would change. A ".." segment
            // is not looked for here.
            if (rel is not null && (rel.Contains('\\') || rel.StartsWith('/') ||
                                    rel.StartsWith("./", StringComparison.Ordinal) || rel.Contains(';')))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only reports problems as warnings. It never changes the manifest.
    /// </summary>
    private static void VerifyDiscMetadata(
        JsonObject root,
        string resolvedDataDir,
        string gameDataDir,
        List<string> warnings,
        Action<string>? logWarn)
    {
        var serial = SettingsMigrator.GetString(root, "serialNumber");
        // The comparison ignores case. A missing serial is shown as "<missing>".
        if (!string.Equals(serial, DefaultSerialNumber, StringComparison.OrdinalIgnoreCase))
        {
            AddWarn(
                $"[DISC_SERIAL_MISMATCH] Expected '{DefaultSerialNumber}', got '{serial ?? "<missing>"}'.",
                warnings,
                logWarn);
        }

        var primary = SettingsMigrator.GetString(root, "primaryImagePath");
        // GetFullPath resolves a relative value against the current working directory. Unmigrated
        // manifests reach this point only with a rooted primary path, and migrated ones get an
        // absolute path or an empty string.
        if (string.IsNullOrWhiteSpace(primary) || !File.Exists(AppEnvironment.AssertPathContained(Path.GetFullPath(primary), resolvedDataDir)))
        {
            AddWarn(
                $"[DISC_REINGEST_REQUIRED] Manifest ({serial ?? DefaultSerialNumber}) lacks verified raw disc image under '{gameDataDir}' " +
                $"or '{DefaultPreloadRomDir}'; re-ingest {DefaultSerialNumber}.",
                warnings,
                logWarn);
        }

        if (!SettingsMigrator.TryFindProperty(root, "files", out var filesNode) || filesNode is not JsonArray files)
            return;

        foreach (var node in files)
        {
            if (node is not JsonObject obj)
                continue;

            var hash = SettingsMigrator.GetString(obj, "sha256Hex");
            // A SHA-256 digest is 64 hex characters. An empty or missing hash is not reported.
            if (!string.IsNullOrWhiteSpace(hash) &&
                (hash.Length != 64 || !hash.All(Uri.IsHexDigit)))
            {
                AddWarn(
                    $"[DISC_METADATA_INVALID] Entry '{SettingsMigrator.GetString(obj, "relativeFile") ?? "?"}' " +
                    "has malformed sha256Hex.",
                    warnings,
                    logWarn);
            }
        }
    }

    /// <summary>
    /// Builds a new files array and counts the entries that used an old field name or had a
    /// relativeFile that changed when normalized. Items that are not objects are dropped.
    /// </summary>
    private static (JsonArray Files, int Count) MigrateEntries(JsonObject root)
    {
        var output = new JsonArray();
        var count = 0;
        if (!SettingsMigrator.TryFindProperty(root, "files", out var filesNode) || filesNode is not JsonArray files)
            return (output, 0);

        foreach (var node in files)
        {
            if (node is not JsonObject obj)
                continue;

            var hadAlias = SettingsMigrator.TryFindProperty(obj, "discPath", out _) ||
                           SettingsMigrator.TryFindProperty(obj, "sha256", out _);
            // relativeFile takes priority over discPath. An entry with neither keeps an empty
            // relativeFile rather than throwing.
            var rel = SettingsMigrator.GetString(obj, "relativeFile")
                      ?? SettingsMigrator.GetString(obj, "discPath")
                      ?? string.Empty;
            var normalized = string.IsNullOrWhiteSpace(rel) ? string.Empty : NormalizePreloadRelativePath(rel);
            if (hadAlias || !string.Equals(rel, normalized, StringComparison.Ordinal))
                count++;

            // The hash is lowercased, but that change is not counted as a normalization.
            var hash = SettingsMigrator.GetString(obj, "sha256Hex")
                       ?? SettingsMigrator.GetString(obj, "sha256")
                       ?? string.Empty;
            var entry = new JsonObject
            {
                ["relativeFile"] = normalized,
                ["sha256Hex"] = hash.ToLowerInvariant(),
            };

            // The comparison ignores case, so old or new field names in any casing are never
            // copied twice.
            foreach (var (key, value) in obj)
            {
                if (!key.Equals("relativeFile", StringComparison.OrdinalIgnoreCase) &&
                    !key.Equals("discPath", StringComparison.OrdinalIgnoreCase) &&
                    !key.Equals("sha256Hex", StringComparison.OrdinalIgnoreCase) &&
                    !key.Equals("sha256", StringComparison.OrdinalIgnoreCase))
                {
                    entry[key] = value?.DeepClone();
                }
            }

            output.Add(entry);
        }

        return (output, count);
    }

    /// <summary>
    /// Uses the stated path if that file exists. Otherwise it searches gamedata and then the
    /// preload directory, going through ImageExtensions in order, and takes the first match after a
    /// case-insensitive sort. If nothing is found, it returns the normalized path even though it is
    /// missing, or null if no path was given.
    /// </summary>
    private static string? ResolvePrimaryImagePath(
        JsonObject root,
        string resolvedDataDir,
        string gameDataDir,
        out int normCount)
    {
        normCount = 0;
        var raw = SettingsMigrator.GetString(root, "primaryImagePath");
        var normalized = NormalizeOptionalContainedPath(raw, resolvedDataDir, gameDataDir);
        // A count is added only when the stated path changed form. Replacing it with a file found
        // by the search is not counted.
        if (normalized is not null && !string.Equals(normalized, raw, StringComparison.Ordinal))
            normCount++;

        if (normalized is not null && File.Exists(normalized))
            return normalized;

        var preloadDir = ResolveContainedPreloadRomDir(resolvedDataDir, SettingsMigrator.GetString(root, "preloadRomDir"));
        foreach (var candidateDir in new[] { gameDataDir, preloadDir })
        {
            if (!Directory.Exists(candidateDir))
                continue;

            foreach (var ext in ImageExtensions)
            {
                // The search includes subdirectories but skips anything under gamedata/_meta.
                var found = Directory.GetFiles(candidateDir, "*" + ext, SearchOption.AllDirectories)
                    .Where(p => !IsExcludedMetaPath(gameDataDir, p))
                    .ToArray();
                // Sorting makes the choice independent of the order in which the file system lists
                // files.
                Array.Sort(found, StringComparer.OrdinalIgnoreCase);
                if (found.Length > 0)
                    return AppEnvironment.AssertPathContained(found[0], resolvedDataDir);
            }
        }

        return normalized;
    }

    /// <summary>
    /// A rooted path is made absolute. "data/..." goes through ResolveUnderDataDir, "gamedata/..."
    /// is joined to the data directory, and anything else is joined to gamedata, so "disc.cue"
    /// gives "&lt;data&gt;/gamedata/disc.cue". A blank input or a result inside gamedata/_meta
    /// gives null.
    /// </summary>
    private static string? NormalizeOptionalContainedPath(string? raw, string resolvedDataDir, string gameDataDir)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        string resolved;
        if (Path.IsPathRooted(raw))
        {
            resolved = AppEnvironment.AssertPathContained(Path.GetFullPath(raw), resolvedDataDir);
        }
        else
        {
            var normalized = NormalizePreloadRelativePath(raw);
            if (normalized.StartsWith("data/", StringComparison.OrdinalIgnoreCase))
            {
                resolved = ResolveUnderDataDir(resolvedDataDir, normalized);
            }
            else if (normalized.StartsWith("gamedata/", StringComparison.OrdinalIgnoreCase))
            {
                var combined = Path.Combine(resolvedDataDir, normalized.Replace('/', Path.DirectorySeparatorChar));
                resolved = AppEnvironment.AssertPathContained(Path.GetFullPath(combined), resolvedDataDir);
            }
            else
            {
                resolved = AppEnvironment.AssertPathContained(
                    Path.GetFullPath(Path.Combine(gameDataDir, normalized.Replace('/', Path.DirectorySeparatorChar))),
                    resolvedDataDir);
            }
        }

        return IsExcludedMetaPath(gameDataDir, resolved) ? null : resolved;
    }

    /// <summary>
    /// Both separators are tested because GetRelativePath returns the platform's separator. A path
    /// outside gamedata starts with ".." and so is never excluded.
    /// </summary>
    private static bool IsExcludedMetaPath(string gameDataDir, string p) =>
        Path.GetRelativePath(gameDataDir, p).StartsWith("_meta\\", StringComparison.OrdinalIgnoreCase) ||
        Path.GetRelativePath(gameDataDir, p).StartsWith("_meta/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Trims the value and maps the legacy id or any casing of the default id to DefaultModuleId.
    /// Other ids are kept, trimmed.
    /// </summary>
    private static string NormalizeModuleId(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw) ||
            string.Equals(raw.Trim(), LegacyModuleId, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(raw.Trim(), DefaultModuleId, StringComparison.OrdinalIgnoreCase))
        {
            return DefaultModuleId;
        }

        return raw.Trim();
    }

    private static void AddWarn(string msg, List<string> warnings, Action<string>? logWarn)
    {
        warnings.Add(msg);
        logWarn?.Invoke(msg);
    }
}
