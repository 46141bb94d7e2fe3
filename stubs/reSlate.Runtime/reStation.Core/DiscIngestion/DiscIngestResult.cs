// Stand-in for the reSlate runtime's disc-ingestion result.
namespace reStation.Core.DiscIngestion;

/// <param name="Success">The image was read, verified and extracted, and its manifest written.</param>
/// <param name="Manifest">The written manifest on success, else null.</param>
/// <param name="FailureReason">Why the ingest failed, else null.</param>
public sealed record DiscIngestResult(bool Success, DiscManifest? Manifest, string? FailureReason);
