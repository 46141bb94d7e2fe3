namespace HMBackToNatureRecomp.Module.Overlays;

/// <summary>
/// Result from validating dual-Slot ARM64 regions against the Unified Engine Manifest.
/// </summary>
/// <param name="IsValid">True when every enabled protected region matches ComputeAnchored; false otherwise.</param>
/// <param name="SlotAValid">Slot A hash validity; null when Slot A is disabled.</param>
/// <param name="SlotBValid">Slot B hash validity; null when Slot B is disabled.</param>
/// <param name="OverlapWindowExcluded">Always true: $800B00BC..$800B00DF is excluded for both slots.</param>
/// <param name="SlotAActualSha256">Lowercase hex SHA256 for Slot A full-vs-anchored comparison; empty if not computed.</param>
/// <param name="SlotBActualSha256">Lowercase hex SHA256 for Slot B full-vs-anchored comparison; empty if not computed.</param>
/// <param name="Error">Human-readable failure summary when <see cref="IsValid"/> is false.</param>
public sealed record DualSlotVerificationResult(
    bool IsValid,
    bool? SlotAValid,
    bool? SlotBValid,
    bool OverlapWindowExcluded,
    string SlotAActualSha256,
    string SlotBActualSha256,
    string Error);
