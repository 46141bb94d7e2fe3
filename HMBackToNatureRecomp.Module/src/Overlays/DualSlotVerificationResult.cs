namespace HMBackToNatureRecomp.Module.Overlays;

/// <summary>
/// Result from verifying the active dual-slot overlays' .text against guest RAM.
/// </summary>
/// <param name="IsValid">True when every occupied slot matches its expected .text hash; false otherwise.</param>
/// <param name="SlotAValid">Slot A hash validity; null when Slot A is empty.</param>
/// <param name="SlotBValid">Slot B hash validity; null when Slot B is empty.</param>
/// <param name="IsPart11CoResident">True when Part 11 (ExeId 3) sits in Slot A while Slot B is occupied.</param>
/// <param name="SlotAActualTextSha256">Lowercase hex SHA256 of Slot A's .text in RAM; null if empty or out of range.</param>
/// <param name="SlotBActualTextSha256">Lowercase hex SHA256 of Slot B's .text in RAM; null if empty or out of range.</param>
/// <param name="DiagnosticMessage">Human-readable failure summary when <see cref="IsValid"/> is false; empty otherwise.</param>
public sealed record DualSlotVerificationResult(
    bool IsValid,
    bool? SlotAValid,
    bool? SlotBValid,
    bool IsPart11CoResident,
    string? SlotAActualTextSha256,
    string? SlotBActualTextSha256,
    string DiagnosticMessage);
