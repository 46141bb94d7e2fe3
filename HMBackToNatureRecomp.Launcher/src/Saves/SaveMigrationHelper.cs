/*
 * Copies legacy memory-card and quick-save files to canonical names under a save root, without
 * deleting or overwriting anything. The public entry point resolves that root from the data
 * directory and an optional override, then runs the memory-card pass before the quick-save pass.
 * Both passes share one warnings list, which ends up in the returned report. Each pass looks only
 * for non-empty source files, skips destinations that already exist, and passes every copy to
 * TryAtomicCopyIfMissing, which writes a temporary file and then moves it into place. Once the
 * canonical files exist, later runs copy nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Foundation.Core;

namespace HMBackToNatureRecomp.Launcher.Saves;

/// <summary>
/// Idempotent legacy-to-canonical migration for sibling save names and fixed-size memory cards.
/// Always copies into the canonical <c>alrevia-backtoearth-zenlenor-04_</c> namespace and never
/// performs destructive legacy behavior.
/// </summary>
internal static class SaveMigrationHelper
{
    private const string CanonicalModuleId = "alrevia-backtoearth-zenlenor-04";
    private const string LegacyModuleId = "hmbacktonature-recomp";
    private const string SerialNumber = "SLUS-01115";

    public static SaveMigrationReport MigrateLegacySavesAndMemcardsIfNeeded(
        string dataDir,
        string saveDirOverride,
        Action<string> logInfo = null,
        Action<string> logWarn = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDir, nameof(dataDir));
        string resolvedDataDir = Path.GetFullPath(dataDir);
        string baseSaveDir = ResolveBaseSaveDir(resolvedDataDir, saveDirOverride);
        string memcardsDir = Path.Combine(baseSaveDir, "memcards");
        string savesDir = Path.Combine(baseSaveDir, "saves");
        var warnings = new List<string>();
        // The memory-card pass also searches savesDir, so it has to run before quick-saves are
        // counted.
        int memcardsMigrated = MigrateMemcards(resolvedDataDir, memcardsDir, savesDir, logInfo, logWarn, warnings);
        int quickSavesMigrated = MigrateQuickSaves(savesDir, logInfo, logWarn, warnings);
        return new SaveMigrationReport(memcardsMigrated, quickSavesMigrated, warnings);
    }

    /// <summary>
    /// A null override makes the data directory itself the save root.
    /// </summary>
    public static SaveMigrationReport MigrateLegacySavesAndMemcardsIfNeeded(
        string dataDir,
        Action<string> logInfo = null,
        Action<string> logWarn = null)
    {
        return MigrateLegacySavesAndMemcardsIfNeeded(dataDir, null, logInfo, logWarn);
    }

    /// <summary>
    /// A blank override yields the data directory. A rooted override is normalized, and a relative
    /// one is joined to the data directory, so " backups " becomes dataDir/backups. Either result
    /// is then checked against the data directory.
    /// </summary>
    private static string ResolveBaseSaveDir(string resolvedDataDir, string saveDirOverride)
    {
        if (string.IsNullOrWhiteSpace(saveDirOverride))
        {
            return resolvedDataDir;
        }

        string trimmed = saveDirOverride.Trim();
        string candidate = Path.IsPathRooted(trimmed)
            ? Path.GetFullPath(trimmed)
            : Path.Combine(resolvedDataDir, trimmed);
        return AppEnvironment.AssertPathContained(candidate, resolvedDataDir);
    }

    private static int MigrateMemcards(
        string resolvedDataDir,
        string memcardsDir,
        string savesDir,
        Action<string> logInfo,
        Action<string> logWarn,
        List<string> warnings)
    {
        int migrated = 0;
        // Only the two card slots, 1 and 2, are migrated.
        for (int slot = 1; slot <= 2; slot++)
        {
            string canonicalPath = AppEnvironment.AssertPathContained(
                Path.Combine(memcardsDir, $"memcard_{CanonicalModuleId}_slot{slot}.mcr"),
                memcardsDir);
            // An existing canonical card means the slot is done, so no legacy candidate is looked
            // up.
            if (File.Exists(canonicalPath))
            {
                continue;
            }

            // The array order sets priority: the legacy module name first, then the serial-number
            // name, then the bare slot name.
            string[] candidateNames =
            {
                $"memcard_{LegacyModuleId}_slot{slot}.mcr",
                $"memcard_{SerialNumber}_slot{slot}.mcr",
                $"memcard_slot{slot}.mcr",
            };
            string source = TryFindFirstValidCandidate(resolvedDataDir, new[] { memcardsDir, savesDir }, candidateNames);
            if (source != null && TryAtomicCopyIfMissing(source, canonicalPath, logWarn, warnings))
            {
                migrated++;
                logInfo?.Invoke($"[SAVE_MIGRATED] Copied legacy memory card '{source}' -> '{canonicalPath}'.");
            }
        }

        return migrated;
    }

    /// <summary>
    /// The outer loop runs over names and the inner one over directories. A higher-priority name
    /// found in savesDir therefore beats a lower-priority name in memcardsDir. Missing directories
    /// are skipped. The method returns null when no candidate is a non-empty file.
    /// </summary>
    private static string TryFindFirstValidCandidate(string resolvedDataDir, string[] searchDirs, string[] candidateNames)
    {
        foreach (string candidateName in candidateNames)
        {
            foreach (string searchDir in searchDirs)
            {
                if (!Directory.Exists(searchDir))
                {
                    continue;
                }

                string candidatePath = AppEnvironment.AssertPathContained(Path.Combine(searchDir, candidateName), resolvedDataDir);
                if (IsValidNonEmptyFile(candidatePath))
                {
                    return candidatePath;
                }
            }
        }

        return null;
    }

    private static int MigrateQuickSaves(
        string savesDir,
        Action<string> logInfo,
        Action<string> logWarn,
        List<string> warnings)
    {
        if (!Directory.Exists(savesDir))
        {
            return 0;
        }

        int migrated = 0;
        // Both prefixes can map to the same canonical destination. The legacy module prefix is
        // processed first, so its file wins, and the serial-number copy then finds the destination
        // present.
        foreach (string legacyPrefix in new[] { LegacyModuleId, SerialNumber })
        {
            // With the legacy module prefix, the pattern is "hmbacktonature-recomp_slot*.rst".
            string[] files = Directory.GetFiles(savesDir, legacyPrefix + "_slot*.rst", SearchOption.TopDirectoryOnly);
            // Sorting makes the copy order deterministic.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (string file in files)
            {
                string source = AppEnvironment.AssertPathContained(file, savesDir);
                if (!IsValidNonEmptyFile(source))
                {
                    continue;
                }

                string fileName = Path.GetFileName(source);
                int prefixLength = legacyPrefix.Length + 1;
                // For example, "SLUS-01115_slot3.rst" has prefixLength 11, giving suffix
                // "slot3.rst" and destination "alrevia-backtoearth-zenlenor-04_slot3.rst".
                string suffix = fileName.Substring(prefixLength, fileName.Length - prefixLength);
                string destination = AppEnvironment.AssertPathContained(
                    Path.Combine(savesDir, CanonicalModuleId + "_" + suffix),
                    savesDir);
                if (!File.Exists(destination) && TryAtomicCopyIfMissing(source, destination, logWarn, warnings))
                {
                    migrated++;
                    logInfo?.Invoke($"[SAVE_MIGRATED] Copied legacy quick-save '{source}' -> '{destination}'.");
                }
            }
        }

        return migrated;
    }

    private static bool IsValidNonEmptyFile(string path)
    {
        var info = new FileInfo(path);
        // Zero-length files count as absent, so an empty legacy file never becomes the canonical
        // one.
        return info != null && info.Exists && info.Length > 0L;
    }

    /// <summary>
    /// Returns true only when this call created destPath. If it already existed, or a copy raced
    /// in, the result is false with no warning.
    /// </summary>
    private static bool TryAtomicCopyIfMissing(string sourcePath, string destPath, Action<string> logWarn, List<string> warnings)
    {
        if (File.Exists(destPath))
        {
            return false;
        }

        // A unique temporary name beside the destination keeps the final Move within one
        // directory. It also means concurrent runs never share a temporary file.
        string tempPath = $"{destPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            string destDir = Path.GetDirectoryName(destPath);
            if (!string.IsNullOrEmpty(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            File.Copy(sourcePath, tempPath, true);
            // The destination is checked again after the copy, because another writer may have
            // created it meanwhile.
            if (File.Exists(destPath))
            {
                return false;
            }

            // With overwrite false, Move throws if the destination appeared after the check. That
            // IOException is caught by the filter below as a quiet false.
            File.Move(tempPath, destPath, false);
            return true;
        }
        catch (IOException) when (File.Exists(destPath))
        {
            return false;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // Other IO or access failures become warnings, both collected for the report and
            // logged.
            string message = $"[SAVE_MIGRATION_WARN] Failed to copy '{sourcePath}' -> '{destPath}': {ex.Message}";
            warnings.Add(message);
            logWarn?.Invoke(message);
            return false;
        }
        finally
        {
            // Any leftover temporary file is removed on every exit path. After a successful Move
            // none remains. A failed delete is ignored so it cannot mask the result.
            if (File.Exists(tempPath))
            {
                try
                {
                    File.Delete(tempPath);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
