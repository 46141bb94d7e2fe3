/*
 * Keeps track of which registered overlay binary occupies Slot A and which occupies Slot B, and
 * mirrors a one-byte active overlay ID. ActivateOverlay and ClearSlot change the slot assignments.
 * Guest stores arrive through RecordGuestRamWrite, which sorts each store by address range; a
 * store that hits a slot's text sets that slot's dirty flag. VerifyActiveSlotsInRam compares the
 * SHA-256 of each assigned slot's text in RAM with the registry hash and clears both dirty flags
 * only when neither slot mismatches. The same state is serialized into an OVLY chunk through the
 * codec and restored from one, and a restore also clears the dirty flags.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Security.Cryptography;
using HMBackToNatureRecomp.Module.Contracts;
using Slus01115BinarySpec = HMBackToNatureRecomp.Module.Contracts.Slus01115BinarySpec;

namespace HMBackToNatureRecomp.Module.Overlays;

/// <summary>
/// Runtime-side authority for which two SLUS-01115 overlay images occupy Overlay Slot A and
/// Overlay Slot B.
/// Tracks the active guest <c>ExeId</c> per slot, the <c>_game_overlayID</c> BSS assignment, and any
/// guest-driven overwrite of overlay instruction RAM via <c>RecordGuestRamWrite</c>.
/// </summary>
public sealed class DualSlotOverlayTracker
{
    /// <summary>
    /// Dictionary key for the overlay payload in the quick-save chunk bag;
    /// CreateQuickSaveExtraChunks writes under it and TryRestoreFromQuickSaveChunks reads it back.
    /// </summary>
    public const string RstxChunkTag = "OVLY";
    public const uint ChunkMagic = DualSlotOverlayChunkCodec.ChunkMagic;
    public const ushort ChunkFormatVersion = DualSlotOverlayChunkCodec.ChunkFormatVersion;
    public const int ChunkSizeBytes = DualSlotOverlayChunkCodec.ChunkSizeBytes;

    /// <summary>
    /// Masking with this value turns a guest address into a physical offset, e.g. 0x8012DE1C &amp;
    /// 0x001FFFFF = 0x0012DE1C, so cached and uncached mirrors land on the same offset.
    /// </summary>
    private const uint PsxRamMask = 0x001F_FFFF;

    /// <summary>Start of the resident text window in physical RAM.</summary>
    private const uint ResidentPhysStart = 0x0001_1270u;

    /// <summary>
    /// Exclusive end of the resident window; any write that starts below it and reaches past
    /// ResidentPhysStart is reported as resident text.
    /// </summary>
    private const uint ResidentPhysEnd = 0x0004_8B10u;

    /// <summary>Lower bound of overlay <c>.text</c> bands.</summary>
    private const uint MinOverlayPhysStart = 0x000B_7E20u;

    /// <summary>
    /// Writes that start at or above this offset are classified as None before any slot check runs.
    /// </summary>
    private const uint MaxProtectedPhysEnd = 0x0013_8000u;

    public Slus01115BinarySpec? ActiveSlotASpec { get; private set; }

    public Slus01115BinarySpec? ActiveSlotBSpec { get; private set; }

    public int? ActiveSlotAExeId => ActiveSlotASpec?.ExeId;

    public int? ActiveSlotBExeId => ActiveSlotBSpec?.ExeId;

    /// <summary>Overlay ID mirrored from guest <c>_game_overlayID</c>.</summary>
    public byte ActiveGameOverlayId { get; private set; }

    /// <summary>
    /// Set when a recorded write overlaps this slot's text, and cleared by activation, clearing,
    /// restore or a successful verification; a write that overlaps both slots marks only Slot A.
    /// </summary>
    public bool IsSlotATextDirty { get; private set; }

    public bool IsSlotBTextDirty { get; private set; }

    /// <summary>Count of guest RAM writes ignored in the Part 11 / Slot B shared BSS overlap window.</summary>
    public long ProtectedOverlapWritesIgnored { get; private set; }

    /// <summary>
    /// Evaluates the same test that VerifyActiveSlotsInRam copies into its result.
    /// </summary>
    public bool IsPart11CoResidentWithSlotB =>
        ActiveSlotASpec?.ExeId == Slus01115ModuleConstants.CorePart11ExeId && ActiveSlotBSpec is not null;

    /// <summary>
    /// Returns the tracker to its constructed state, with both slots empty, overlay ID 0, flags
    /// false and the counter at zero.
    /// </summary>
    public void Reset()
    {
        ActiveSlotASpec = null;
        ActiveSlotBSpec = null;
        ActiveGameOverlayId = 0;
        IsSlotATextDirty = false;
        IsSlotBTextDirty = false;
        ProtectedOverlapWritesIgnored = 0;
    }

    /// <summary>
    /// Activates an overlay into its slot (mirrors staging a new <c>.text</c> image before
    /// <c>ran_overlay</c> / <c>execute_overlay</c>).
    /// </summary>
    public Slus01115BinarySpec ActivateOverlay(int exeId)
    {
        // All validation happens before any property is assigned, so a throw leaves the tracker
        // unchanged.
        Slus01115BinarySpec? spec = Slus01115ModuleConstants.TryGetBinaryByExeId(exeId);
        if (spec is null)
        {
            throw new ArgumentOutOfRangeException(nameof(exeId), exeId, $"Unknown SLUS-01115 binary ExeId {exeId}.");
        }

        if (!spec.IsOverlay)
        {
            throw new ArgumentException($"Binary '{spec.PartName}' (ExeId {exeId}) is resident, not an overlay.", nameof(exeId));
        }

        // Only the normalized tags "A" and "B", compared ordinally, are accepted; any other tag
        // throws after validation, so no state changes.
        string slot = DualSlotOverlayChunkCodec.NormalizeSlotTag(spec.Slot);
        if (string.Equals(slot, "A", System.StringComparison.Ordinal))
        {
            ActiveSlotASpec = spec;
            IsSlotATextDirty = false;
        }
        else if (string.Equals(slot, "B", System.StringComparison.Ordinal))
        {
            ActiveSlotBSpec = spec;
            IsSlotBTextDirty = false;
        }
        else
        {
            throw new InvalidOperationException($"Overlay '{spec.PartName}' has unsupported slot '{spec.Slot}'.");
        }

        // Activation sets the mirrored overlay ID from the spec and leaves the other slot's
        // assignment and dirty flag untouched.
        ActiveGameOverlayId = spec.OverlayId;
        return spec;
    }

    /// <summary>Clears one slot assignment (used by <c>stop_overlay</c> style presentation).</summary>
    public void ClearSlot(string slot)
    {
        // ActiveGameOverlayId is left as is; the error message quotes the raw argument, not the
        // normalized tag.
        string normalized = DualSlotOverlayChunkCodec.NormalizeSlotTag(slot);
        if (string.Equals(normalized, "A", System.StringComparison.Ordinal))
        {
            ActiveSlotASpec = null;
            IsSlotATextDirty = false;
        }
        else if (string.Equals(normalized, "B", System.StringComparison.Ordinal))
        {
            ActiveSlotBSpec = null;
            IsSlotBTextDirty = false;
        }
        else
        {
            throw new ArgumentException("Slot must be 'A' or 'B', got '" + slot + "'.", nameof(slot));
        }
    }

    /// <summary>Reads guest <c>_game_overlayID</c> from BSS physical RAM when accessible.</summary>
    public byte SyncGameOverlayIdFromRam(ReadOnlySpan<byte> ram)
    {
        // The masked offset is at most 0x1FFFFF, so it is never negative; when RAM is too short to
        // hold four bytes there, the previous ID is kept and returned.
        int physical = ToPhysicalRamOffset(Slus01115ModuleConstants.ActiveOverlayIdAddr);
        if (physical + sizeof(int) <= ram.Length)
        {
            // Reads a little-endian 32-bit value and keeps only its low byte, e.g. bytes 05 01 00
            // 00 give 0x105, which is stored as 5.
            ActiveGameOverlayId = (byte)BinaryPrimitives.ReadInt32LittleEndian(ram.Slice(physical, sizeof(int)));
        }

        return ActiveGameOverlayId;
    }

    /// <summary>True when <paramref name="guestAddress"/> lies in the Slot B BSS tail shared with Part 11.</summary>
    public static bool IsInSlotBBssOverlapWindow(uint guestAddress, int length = 1)
    {
        if (length <= 0)
        {
            return false;
        }

        // Both ranges are half-open: guestAddress 0x8012DE1C with length 4 spans 0x12DE1C to
        // 0x12DE20 and overlaps, while 0x8012DE20 starts at overlapEnd and does not.
        uint start = guestAddress & PsxRamMask;
        uint end = start + (uint)length;
        uint overlapStart = 0x0012_DDE8u;
        uint overlapEnd = 0x0012_DE20u;
        return start < overlapEnd && end > overlapStart;
    }

    /// <summary>
    /// Records a guest store into PSX RAM and classifies its impact on resident text, slot text
    /// or the Slot B BSS overlap window.
    /// </summary>
    public OverlayRamWriteImpact RecordGuestRamWrite(uint guestAddress, int length)
    {
        if (length <= 0)
        {
            return OverlayRamWriteImpact.None;
        }

        // A positive int length converts to uint unchanged; zero and negative lengths were already
        // rejected as None.
        return RecordPhysicalRamWrite(guestAddress & PsxRamMask, unchecked((uint)length));
    }

    /// <summary>Records a PSX physical-RAM write (without <c>0x80000000</c> virtual mirror).</summary>
    public OverlayRamWriteImpact RecordPhysicalRamWrite(uint physAddr, uint length)
    {
        // Each check below returns at once, so the order matters: out-of-range writes first, then
        // gap filtering, resident text, Slot A, Slot B and finally the overlap window.
        if (length == 0 || physAddr >= MaxProtectedPhysEnd)
        {
            return OverlayRamWriteImpact.None;
        }

        uint end = physAddr + length;
        // Filters writes that end at or below ResidentPhysStart and writes lying entirely in the
        // gap between the resident window and MinOverlayPhysStart, e.g. offset 0x50000 with length
        // 0x10.
        if (end <= ResidentPhysStart || (physAddr >= ResidentPhysEnd && end <= MinOverlayPhysStart))
        {
            return OverlayRamWriteImpact.None;
        }

        int ln = (int)length;

        // Any write that starts in the resident window is reported as resident, even when it runs
        // on into overlay bands, e.g. 0x12000 with length 4.
        if (physAddr < ResidentPhysEnd)
        {
            return OverlayRamWriteImpact.ResidentTextOverwritten;
        }

        uint virtualAddr = 0x80000000 | physAddr;
        Slus01115BinarySpec? specA = ActiveSlotASpec;
        // Restoring the 0x80000000 bit has no effect on matching, because RangesOverlap masks both
        // addresses back to physical.
        if (specA is not null && RangesOverlap(virtualAddr, ln, specA.TextStartAddress, specA.TextSizeBytes))
        {
            IsSlotATextDirty = true;
            return OverlayRamWriteImpact.SlotATextOverwritten;
        }

        Slus01115BinarySpec? specB = ActiveSlotBSpec;
        // Reached only when Slot A was not hit, so Slot B's dirty flag is never set by a write
        // already attributed to Slot A.
        if (specB is not null && RangesOverlap(virtualAddr, ln, specB.TextStartAddress, specB.TextSizeBytes))
        {
            IsSlotBTextDirty = true;
            return OverlayRamWriteImpact.SlotBTextOverwritten;
        }

        // Checked after slot text, so a store that overlaps both a slot's text and the window
        // counts as a text overwrite and does not increment the counter.
        if (IsInSlotBBssOverlapWindow(virtualAddr, ln))
        {
            ProtectedOverlapWritesIgnored++;
            return OverlayRamWriteImpact.ProtectedSlotBBssOverlap;
        }

        return OverlayRamWriteImpact.None;
    }

    /// <summary>Computes lowercase hex SHA-256 of the overlay <c>.text</c> slice in PSX RAM.</summary>
    public static bool TryComputeTextSha256Hex(ReadOnlySpan<byte> ram, Slus01115BinarySpec spec, out string sha256Hex)
    {
        ArgumentNullException.ThrowIfNull(spec);

        // The length is checked against RAM before slicing, so a short RAM buffer makes the method
        // return false and never throw.
        int offset = ToPhysicalRamOffset(spec.TextStartAddress);
        if (spec.TextSizeBytes <= 0 || offset < 0 || offset + spec.TextSizeBytes > ram.Length)
        {
            sha256Hex = string.Empty;
            return false;
        }

        // An overlay whose text range touches the shared window is treated as unhashable, which in
        // turn makes VerifySlotText report it as invalid.
        if (spec.IsOverlay && IsInSlotBBssOverlapWindow(spec.TextStartAddress, spec.TextSizeBytes))
        {
            sha256Hex = string.Empty;
            return false;
        }

        Span<byte> hash = stackalloc byte[SHA256.HashSizeInBytes];
        SHA256.HashData(ram.Slice(offset, spec.TextSizeBytes), hash);
        sha256Hex = Convert.ToHexString(hash).ToLowerInvariant();
        return true;
    }

    /// <summary>
    /// Attempts to identify which registered overlay matches the bytes currently in a slot text region.
    /// Returns <see langword="null"/> when nothing matches.
    /// </summary>
    public static Slus01115BinarySpec? IdentifyOverlayInSlotFromRam(ReadOnlySpan<byte> ram, string slot)
    {
        string slotTag = DualSlotOverlayChunkCodec.NormalizeSlotTag(slot);
        // Candidates are scanned in registry order and the first hash match wins; resident
        // binaries, the other slot's overlays and any candidate whose text cannot be hashed are
        // skipped. Tracker state is not read or changed.
        foreach (Slus01115BinarySpec candidate in Slus01115ModuleConstants.Binaries)
        {
            if (!candidate.IsOverlay ||
                !string.Equals(DualSlotOverlayChunkCodec.NormalizeSlotTag(candidate.Slot), slotTag, System.StringComparison.Ordinal))
            {
                continue;
            }

            if (!TryComputeTextSha256Hex(ram, candidate, out string actual))
            {
                continue;
            }

            if (string.Equals(actual, candidate.TextSha256Hex, System.StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>Verifies active slot assignments against guest RAM (integrity check).</summary>
    public DualSlotVerificationResult VerifyActiveSlotsInRam(ReadOnlySpan<byte> ram)
    {
        // Each result is three-state: null when no overlay is assigned, false when the hash is
        // unavailable or differs, and true when it matches. Both hashes are computed before
        // anything is reported.
        bool? slotAValid = VerifySlotText(ram, ActiveSlotASpec, out string? slotAActualSha);
        bool? slotBValid = VerifySlotText(ram, ActiveSlotBSpec, out string? slotBActualSha);
        bool part11CoResident =
            ActiveSlotASpec?.ExeId == Slus01115ModuleConstants.CorePart11ExeId && ActiveSlotBSpec is not null;

        // Slot A is checked first, so when both slots mismatch only Slot A's diagnostic is
        // returned. An empty slot (null) never counts as a failure.
        if (slotAValid == false)
        {
            return new DualSlotVerificationResult(
                IsValid: false,
                SlotAValid: slotAValid,
                SlotBValid: slotBValid,
                IsPart11CoResident: part11CoResident,
                SlotAActualTextSha256: slotAActualSha,
                SlotBActualTextSha256: slotBActualSha,
                DiagnosticMessage:
                    $"Slot A overlay '{ActiveSlotASpec!.PartName}' .text SHA-256 mismatch (expected {ActiveSlotASpec.TextSha256Hex}, got {slotAActualSha ?? "<out-of-range>"}).");
        }

        if (slotBValid == false)
        {
            return new DualSlotVerificationResult(
                IsValid: false,
                SlotAValid: slotAValid,
                SlotBValid: slotBValid,
                IsPart11CoResident: part11CoResident,
                SlotAActualTextSha256: slotAActualSha,
                SlotBActualTextSha256: slotBActualSha,
                DiagnosticMessage:
                    $"Slot B overlay '{ActiveSlotBSpec!.PartName}' .text SHA-256 mismatch (expected {ActiveSlotBSpec.TextSha256Hex}, got {slotBActualSha ?? "<out-of-range>"}).");
        }

        // Dirty flags are cleared only on this path, so a failed verification keeps them set.
        IsSlotATextDirty = false;
        IsSlotBTextDirty = false;
        return new DualSlotVerificationResult(
            IsValid: true,
            SlotAValid: slotAValid,
            SlotBValid: slotBValid,
            IsPart11CoResident: part11CoResident,
            SlotAActualTextSha256: slotAActualSha,
            SlotBActualTextSha256: slotBActualSha,
            DiagnosticMessage: string.Empty);
    }

    /// <summary>Builds the <c>OVLY</c> trailer chunk.</summary>
    public byte[] SerializeOverlayChunk()
    {
        return DualSlotOverlayChunkCodec.Serialize(ActiveGameOverlayId, ActiveSlotASpec, ActiveSlotBSpec);
    }

    /// <summary>Builds extra quick-save chunks (<c>'OVLY'</c> trailer tag).</summary>
    public Dictionary<string, byte[]> CreateQuickSaveExtraChunks()
    {
        // The ordinal comparer makes lookups in the returned bag case-sensitive.
        return new Dictionary<string, byte[]>(System.StringComparer.Ordinal)
        {
            [RstxChunkTag] = SerializeOverlayChunk(),
        };
    }

    /// <inheritdoc cref="DualSlotOverlayChunkCodec.TryDeserialize" />
    public static bool TryDeserializeOverlayChunk(ReadOnlySpan<byte> payload, out DualSlotOverlaySnapshot snapshot, out string error)
    {
        return DualSlotOverlayChunkCodec.TryDeserialize(payload, out snapshot, out error);
    }

    /// <summary>Restores tracker state from an <c>OVLY</c> chunk payload.</summary>
    public bool TryRestoreFromOverlayChunk(ReadOnlySpan<byte> payload, out string error)
    {
        // State is assigned only after deserialization succeeds, so a bad payload leaves the
        // tracker unchanged.
        if (!DualSlotOverlayChunkCodec.TryDeserialize(payload, out DualSlotOverlaySnapshot snapshot, out error))
        {
            return false;
        }

        // Reads each ExeId from the snapshot and maps it back to a spec. An ExeId the registry
        // does not know leaves that slot empty, and this is not reported as an error.
        ActiveSlotASpec = snapshot.SlotAExeId is { } slotAExeId
            ? Slus01115ModuleConstants.TryGetBinaryByExeId(slotAExeId)
            : null;
        ActiveSlotBSpec = snapshot.SlotBExeId is { } slotBExeId
            ? Slus01115ModuleConstants.TryGetBinaryByExeId(slotBExeId)
            : null;
        ActiveGameOverlayId = snapshot.ActiveGameOverlayId;
        IsSlotATextDirty = false;
        IsSlotBTextDirty = false;
        return true;
    }

    /// <summary>Restores from a quick save trailer chunk bag (<c>OVLY</c> required).</summary>
    public bool TryRestoreFromQuickSaveChunks(IReadOnlyDictionary<string, byte[]> chunks, out string error)
    {
        ArgumentNullException.ThrowIfNull(chunks);
        // A missing key and a null payload produce the same error; a present payload is passed to
        // TryRestoreFromOverlayChunk unchanged.
        if (!chunks.TryGetValue(RstxChunkTag, out byte[]? payload) || payload is null)
        {
            error = "Save-state trailer is missing required 'OVLY' chunk.";
            return false;
        }

        return TryRestoreFromOverlayChunk(payload, out error);
    }

    private static bool? VerifySlotText(ReadOnlySpan<byte> ram, Slus01115BinarySpec? spec, out string? actualSha)
    {
        actualSha = null;
        if (spec is null)
        {
            return null;
        }

        bool computed = TryComputeTextSha256Hex(ram, spec, out string sha);
        // actualSha stays null when the text could not be hashed, which the diagnostic messages
        // show as "<out-of-range>".
        actualSha = computed ? sha : null;
        return computed && string.Equals(sha, spec.TextSha256Hex, System.StringComparison.OrdinalIgnoreCase);
    }

    private static int ToPhysicalRamOffset(uint guestAddress) => unchecked((int)(guestAddress & PsxRamMask));

    private static bool RangesOverlap(uint addrA, int lenA, uint addrB, int lenB)
    {
        if (lenA <= 0 || lenB <= 0)
        {
            return false;
        }

        // Masking both sides lets a virtual text start address be compared with a physical write
        // address; both ranges are half-open, so ranges that only touch at an end do not overlap.
        uint startA = addrA & PsxRamMask;
        uint endA = startA + unchecked((uint)lenA);
        uint startB = addrB & PsxRamMask;
        uint endB = startB + unchecked((uint)lenB);
        return startA < endB && endA > startB;
    }
}
