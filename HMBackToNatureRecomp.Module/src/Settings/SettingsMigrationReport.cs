using System.Collections.Generic;

namespace HMBackToNatureRecomp.Module.Settings;

/// <summary>
/// Outcome of the persisted-config migration pass.
/// </summary>
/// <param name="Migrated">
/// <c>True</c> when the loaded configuration was rewritten by a migration.
/// </param>
/// <param name="ConfigFilePath">
/// Path to the configuration file, or <c>null</c> when there is none.
/// </param>
/// <param name="BackupPath">
/// Path to the backup of the pre-migration file, or <c>null</c> when no
/// backup was written.
/// </param>
/// <param name="Warnings">
/// Diagnostic strings the host can surface.
/// </param>
public sealed record SettingsMigrationReport(
    bool Migrated,
    string? ConfigFilePath,
    string? BackupPath,
    IReadOnlyList<string> Warnings);
