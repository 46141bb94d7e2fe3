/*
 * Immutable record bundling a migration flag, manifest path, normalized-path count and warnings.
 */
using System.Collections.Generic;

namespace HMBackToNatureRecomp.Module.Manifests;

public sealed record DiscManifestMigrationResult(
    bool Migrated,
    string ManifestPath,
    int NormalizedPathCount,
    IReadOnlyList<string> Warnings);
