/*
 * Holds the outcome of a settings migration: the target file, an optional backup and the warnings.
 */
namespace HMBackToNatureRecomp.Launcher.Settings;

internal sealed record SettingsMigrationReport(
    bool Migrated,
    string ConfigFilePath,
    string? BackupPath,
    IReadOnlyList<string> Warnings);
