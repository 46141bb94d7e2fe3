using System.Buffers.Binary;
using HMBackToNatureRecomp.Module.Contracts;

namespace HMBackToNatureRecomp.Module.Overlays;

/// <summary>
/// Value snapshot of dual-Slot overlay selection state parsed from an OVLY chunk.
/// </summary>
/// <param name="FormatVersion">OVLY chunk format version.</param>
/// <param name="ActiveGameOverlayId">Active RPGHM.GameOverlayID ARM64 ($80128B6C).</param>
/// <param name="SlotAExeId">EXEID embedded in Slot A headers, or null when Slot A is unused.</param>
/// <param name="SlotAOverlayId">Overlay ID embedded in Slot A headers, or 0 when unused.</param>
/// <param name="SlotBExeId">EXEID embedded in Slot B headers, or null when Slot B is unused.</param>
/// <param name="SlotBOverlayId">Overlay ID embedded in Slot B headers, or 0 when unused.</param>
public readonly record struct DualSlotOverlaySnapshot(
    ushort FormatVersion,
    byte ActiveGameOverlayId,
    int? SlotAExeId,
    byte SlotAOverlayId,
    int? SlotBExeId,
    byte SlotBOverlayId);

/// <summary>
/// Serializes and validates the engine-owned OVLY chunk that carries dual-Slot overlay EXEID/overlay ID state across the save bridge.
/// </summary>
public static class DualSlotOverlayChunkCodec
{
    public const string RstxChunkTag = "OVLY";
    public const uint ChunkMagic = 0x564F4D48; // "HMOV" little-endian
    public const ushort ChunkFormatVersion = 1;
    public const int ChunkSizeBytes = 24;

    private const byte SlotFlagA = 0x01;
    private const byte SlotFlagB = 0x02;

    /// <summary>
    /// Builds the canonical OVLY payload from committed slot specs and the current active overlay byte.
    /// </summary>
    public static byte[] Serialize(
        byte activeGameOverlayId,
        Slus01115BinarySpec? slotASpec,
        Slus01115BinarySpec? slotBSpec)
    {
        // Layout: magic 0..3, version 4..5, active overlay 6, flags 7, Slot A ExeId 8..11 and
        // overlay ID 12, Slot B ExeId 16..19 and overlay ID 20; bytes 13..15 and 21..23 stay zero
        // and are never read back.
        byte[] payload = new byte[ChunkSizeBytes];
        Span<byte> span = payload.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(span[..4], ChunkMagic);
        BinaryPrimitives.WriteUInt16LittleEndian(span[4..6], ChunkFormatVersion);
        span[6] = activeGameOverlayId;
        byte flags = 0;
        if (slotASpec != null)
        {
            flags |= SlotFlagA;
        }

        if (slotBSpec != null)
        {
            flags |= SlotFlagB;
        }

        span[7] = flags;
        // An empty slot is written as ExeId -1 with overlay ID 0, because TryValidateSlotEntry
        // rejects an inactive slot whose ExeId is anything else.
        BinaryPrimitives.WriteInt32LittleEndian(span[8..12], slotASpec?.ExeId ?? -1);
        span[12] = slotASpec?.OverlayId ?? 0;
        BinaryPrimitives.WriteInt32LittleEndian(span[16..20], slotBSpec?.ExeId ?? -1);
        span[20] = slotBSpec?.OverlayId ?? 0;
        return payload;
    }

    /// <summary>
    /// Parses and validates an OVLY chunk, including EXEID-to-Slot and embedded overlay-ID consistency.
    /// </summary>
    public static bool TryDeserialize(
        ReadOnlySpan<byte> payload,
        out DualSlotOverlaySnapshot snapshot,
        out string error)
    {
        snapshot = default;
        // The length check must come first so the fixed slices below cannot run past the end of
        // the payload.
        if (payload.Length != ChunkSizeBytes)
        {
            error = $"Invalid OVLY chunk length {payload.Length}; expected {ChunkSizeBytes} bytes.";
            return false;
        }

        uint magic = BinaryPrimitives.ReadUInt32LittleEndian(payload[..4]);
        if (magic != ChunkMagic)
        {
            error = $"Invalid OVLY chunk magic 0x{magic:X8}; expected 0x{ChunkMagic:X8}.";
            return false;
        }

        ushort version = BinaryPrimitives.ReadUInt16LittleEndian(payload[4..6]);
        if (version != ChunkFormatVersion)
        {
            error = $"Unsupported OVLY chunk version {version}; expected {ChunkFormatVersion}.";
            return false;
        }

        byte flags = payload[7];
        // Any bit outside A and B fails, so 0x04 is rejected even when the slot data is
        // consistent.
        if ((flags & ~(SlotFlagA | SlotFlagB)) != 0)
        {
            error = $"Unsupported OVLY slot flags 0x{flags:X2}.";
            return false;
        }

        int slotAExeId = BinaryPrimitives.ReadInt32LittleEndian(payload[8..12]);
        byte slotAOverlayId = payload[12];
        int slotBExeId = BinaryPrimitives.ReadInt32LittleEndian(payload[16..20]);
        byte slotBOverlayId = payload[20];

        if (!TryValidateSlotEntry(
                flags,
                SlotFlagA,
                "A",
                slotAExeId,
                slotAOverlayId,
                out int? resolvedSlotAExeId,
                out error))
        {
            return false;
        }

        if (!TryValidateSlotEntry(
                flags,
                SlotFlagB,
                "B",
                slotBExeId,
                slotBOverlayId,
                out int? resolvedSlotBExeId,
                out error))
        {
            return false;
        }

        // Byte 6 is copied as is, with no check against either slot.
        snapshot = new DualSlotOverlaySnapshot(
            version,
            payload[6],
            resolvedSlotAExeId,
            slotAOverlayId,
            resolvedSlotBExeId,
            slotBOverlayId);
        error = string.Empty;
        return true;
    }

    private static bool TryValidateSlotEntry(
        byte flags,
        byte slotBit,
        string expectedSlot,
        int exeId,
        byte expectedOverlayId,
        out int? resolvedExeId,
        out string error)
    {
        resolvedExeId = null;
        if ((flags & slotBit) == 0)
        {
            // For an inactive slot, only the -1 ExeId is enforced; its overlay byte is not checked
            // and still reaches the snapshot.
            if (exeId != -1)
            {
                error = $"OVLY slot {expectedSlot} is marked inactive yet carries ExeId {exeId}.";
                return false;
            }

            error = string.Empty;
            return true;
        }

        // An active slot passes only if its ExeId resolves to an overlay spec in this same slot
        // whose overlay ID matches byte 12 or 20.
        Slus01115BinarySpec? spec = Slus01115ModuleConstants.TryGetBinaryByExeId(exeId);
        if (spec == null || !spec.IsOverlay)
        {
            error = $"OVLY slot {expectedSlot} references invalid overlay ExeId {exeId}.";
            return false;
        }

        string normalizedSlot = NormalizeSlotTag(spec.Slot);
        if (!string.Equals(normalizedSlot, expectedSlot, StringComparison.Ordinal))
        {
            error = $"OVLY ExeId {exeId} ('{spec.PartName}') belongs to Slot {normalizedSlot}, not Slot {expectedSlot}.";
            return false;
        }

        if (spec.OverlayId != expectedOverlayId)
        {
            error = $"OVLY slot {expectedSlot} ExeId {exeId} overlay ID mismatch: header has 0x{expectedOverlayId:X2}, expected 0x{spec.OverlayId:X2}.";
            return false;
        }

        resolvedExeId = exeId;
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " slot a " gives "A"; any other tag is
    /// returned trimmed in its original case, and null gives an empty string.
    /// </summary>
    internal static string NormalizeSlotTag(string? rawSlot) => rawSlot?.Trim().ToUpperInvariant() switch
    {
        "A" or "SLOT A" => "A",
        "B" or "SLOT B" => "B",
        _ => rawSlot?.Trim() ?? string.Empty,
    };
}
