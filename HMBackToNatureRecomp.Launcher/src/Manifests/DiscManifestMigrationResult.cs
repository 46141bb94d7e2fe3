namespace HMBackToNatureRecomp.Launcher.Manifests;

/// <summary>
/// Result of <see cref="DiscManifestMigrator.MigrateIfNeeded" />.
/// </summary>
/// <param name="Migrated">Whether any path was actually rewritten and the manifest file was updated.</param>
/// <param name="ManifestPath">Absolute manifest path that was inspected (and possibly updated).</param>
/// <param name="NormalizedPathCount">Number of absolute host paths that mapped under the old root and were rewritten to the new root.</param>
/// <param name="Warnings">Warnings collected during migration.</param>
internal sealed record DiscManifestMigrationResult(
    bool Migrated,
    string ManifestPath,
    int NormalizedPathCount,
    IReadOnlyList<string> Warnings);
