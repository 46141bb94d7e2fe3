/*
 * Copies memory cards and quick-saves stored under older naming schemes to names built from
 * CanonicalModuleId. It never overwrites an existing destination and leaves the source files in
 * place. The public entry point resolves the base save directory, migrates memory cards for slots
 * 1 and 2, and then migrates quick-saves from the saves folder. It returns how many files were
 * copied along with any warnings. Both steps copy through TryAtomicCopyIfMissing, which writes a
 * temporary file beside the destination and renames it into place, so copy failures become
 * warnings rather than exceptions.
 */
using System.IO;
using Foundation.Core;
using reStation.Core.Bios;

namespace HMBackToNatureRecomp.Module.Saves;

/// <summary>
/// Counts only files actually copied; Warnings holds the copy failures that were also sent to
/// logWarn.
/// </summary>
public sealed record SaveMigrationReport(
    int CopiedMemcards,
    int CopiedQuickSaves,
    IReadOnlyList<string> Warnings);

public static class SaveMigrationHelper
{
    private const string CanonicalModuleId = "meadowvalley-backtoearth-slateone-04";
    private const string LegacyModuleId = "hmbacktonature-recomp";
    private const string SerialNumber = "SLUS-01115";

    public static SaveMigrationReport MigrateLegacySavesAndMemcardsIfNeeded(
        string dataDir,
        string? saveDirOverride,
        Action<string>? logInfo = null,
        Action<string>? logWarn = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDir, nameof(dataDir));
        // This full path is also the root that memory-card candidate paths are checked against.
        var resolvedDataDir = Path.GetFullPath(dataDir);
        var baseSaveDir = ResolveBaseSaveDir(resolvedDataDir, saveDirOverride);
        var memcardsDir = Path.Combine(baseSaveDir, "memcards");
        var savesDir = Path.Combine(baseSaveDir, "saves");

        var warnings = new List<string>();
        // Memory cards are migrated before quick-saves, and the two steps add to the same warnings
        // list.
        var copiedMemcards = MigrateMemcards(resolvedDataDir, memcardsDir, savesDir, logInfo, logWarn, warnings);
        var copiedQuickSaves = MigrateQuickSaves(savesDir, logInfo, logWarn, warnings);

        return new SaveMigrationReport(copiedMemcards, copiedQuickSaves, warnings);
    }

    private static string ResolveBaseSaveDir(string resolvedDataDir, string? saveDirOverride)
    {
        // Without an override, the memcards and saves folders sit directly under the data
        // directory.
        if (string.IsNullOrWhiteSpace(saveDirOverride))
        {
            return resolvedDataDir;
        }

        return MemCardMcrStore.ResolveSaveBaseDir(resolvedDataDir, saveDirOverride);
    }

    public static SaveMigrationReport MigrateLegacySavesAndMemcardsIfNeeded(
        string dataDir,
        Action<string>? logInfo = null,
        Action<string>? logWarn = null)
    {
        return MigrateLegacySavesAndMemcardsIfNeeded(dataDir, saveDirOverride: null, logInfo, logWarn);
    }

    private static int MigrateMemcards(
        string resolvedDataDir,
        string memcardsDir,
        string savesDir,
        Action<string>? logInfo,
        Action<string>? logWarn,
        List<string> warnings)
    {
        var copied = 0;
        // Slots 1 and 2 are handled independently, and a slot whose canonical card already exists
        // is left untouched.
        for (var slot = 1; slot <= 2; slot++)
        {
            var canonicalDest = AppEnvironment.AssertPathContained(
                Path.Combine(memcardsDir, $"memcard_{CanonicalModuleId}_slot{slot}.mcr"),
                memcardsDir);

            if (File.Exists(canonicalDest))
            {
                continue;
            }

            // Names are tried in this order, so the legacy module name beats the serial-based
            // name, which beats the bare slot name.
            var candidateNames = new[]
            {
                $"memcard_{LegacyModuleId}_slot{slot}.mcr",
                $"memcard_{SerialNumber}_slot{slot}.mcr",
                $"memcard_slot{slot}.mcr"
            };

            // Each name is looked for in memcards first and then in saves before the next name is
            // tried.
            var source = TryFindFirstValidCandidate(resolvedDataDir, new[] { memcardsDir, savesDir }, candidateNames);
            if (source is null)
            {
                continue;
            }

            if (TryAtomicCopyIfMissing(source, canonicalDest, logWarn, warnings))
            {
                copied++;
                logInfo?.Invoke($"[SAVE_MIGRATED] Copied legacy memory card '{source}' -> '{canonicalDest}'.");
            }
        }

        return copied;
    }

    private static string? TryFindFirstValidCandidate(string resolvedDataDir, string[] searchDirs, string[] candidateNames)
    {
        foreach (var name in candidateNames)
        {
            foreach (var searchDir in searchDirs)
            {
                if (!Directory.Exists(searchDir))
                {
                    continue;
                }

                var candidate = Path.Combine(searchDir, name);
                // Checked against the data directory rather than the directory being searched; the
                // path returned here is the one that gets tested and returned.
                var contained = AppEnvironment.AssertPathContained(candidate, resolvedDataDir);
                if (IsValidNonEmptyFile(contained))
                {
                    return contained;
                }
            }
        }

        return null;
    }

    private static int MigrateQuickSaves(
        string savesDir,
        Action<string>? logInfo,
        Action<string>? logWarn,
        List<string> warnings)
    {
        if (!Directory.Exists(savesDir))
        {
            return 0;
        }

        var copied = 0;
        // The legacy module id is handled before the serial number, so if both have the same slot
        // file, the legacy one is copied and the serial one is then skipped because the
        // destination exists.
        foreach (var legacyPrefix in new[] { LegacyModuleId, SerialNumber })
        {
            // Only top-level files matching prefix_slot*.rst are picked up; sorting with an
            // ordinal case-insensitive comparer gives a fixed copy order.
            var legacyFiles = Directory.GetFiles(savesDir, legacyPrefix + "_slot*.rst", SearchOption.TopDirectoryOnly);
            Array.Sort(legacyFiles, StringComparer.OrdinalIgnoreCase);

            foreach (var legacyFile in legacyFiles)
            {
                var containedLegacy = AppEnvironment.AssertPathContained(legacyFile, savesDir);
                if (!IsValidNonEmptyFile(containedLegacy))
                {
                    continue;
                }

                var fileName = Path.GetFileName(containedLegacy);
                // Drops the prefix and its underscore: SLUS-01115_slot3.rst gives slot3.rst, which
                // is copied to the canonical id followed by _slot3.rst.
                var suffix = fileName[(legacyPrefix.Length + 1)..];
                var canonicalDest = AppEnvironment.AssertPathContained(
                    Path.Combine(savesDir, $"{CanonicalModuleId}_{suffix}"),
                    savesDir);

                if (File.Exists(canonicalDest))
                {
                    continue;
                }

                if (TryAtomicCopyIfMissing(containedLegacy, canonicalDest, logWarn, warnings))
                {
                    copied++;
                    logInfo?.Invoke($"[SAVE_MIGRATED] Copied legacy quick-save '{containedLegacy}' -> '{canonicalDest}'.");
                }
            }
        }

        return copied;
    }

    private static bool IsValidNonEmptyFile(string path)
    {
        var file = new FileInfo(path);
        // Zero-length files are treated as absent, so an empty legacy file is never migrated.
        return file is not null && file.Exists && file.Length > 0;
    }

    private static bool TryAtomicCopyIfMissing(string sourcePath, string destPath, Action<string>? logWarn, List<string> warnings)
    {
        if (File.Exists(destPath))
        {
            return false;
        }

        // The temporary file sits beside the destination with a random suffix, so the final Move
        // is a rename within one directory and concurrent runs never share a temp name.
        var tempPath = $"{destPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            var destDir = Path.GetDirectoryName(destPath);
            if (!string.IsNullOrEmpty(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            File.Copy(sourcePath, tempPath, overwrite: true);
            // Checks again after the copy in case the destination was created meanwhile.
            if (File.Exists(destPath))
            {
                return false;
            }

            // File.Move without overwrite throws IOException if the destination appeared after the
            // check, and the first catch treats that as a lost race rather than an error.
            File.Move(tempPath, destPath);
            return true;
        }
        catch (IOException) when (File.Exists(destPath))
        {
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            var warning = $"[SAVE_MIGRATION_WARN] Failed to copy '{sourcePath}' -> '{destPath}': {ex.Message}";
            warnings.Add(warning);
            logWarn?.Invoke(warning);
            return false;
        }
        finally
        {
            // After a successful Move the temp path no longer exists, so this only removes
            // leftovers from a failed or abandoned copy.
            if (File.Exists(tempPath))
            {
                try
                {
                    File.Delete(tempPath);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Best-effort cleanup; never turn migration failure into boot failure.
                }
            }
        }
    }
}
