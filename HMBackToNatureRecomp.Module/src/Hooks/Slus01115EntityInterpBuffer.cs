/*
 * Keeps two snapshots of guest entity positions, the farmer plus each slot of two fixed actor
 * tables, read from the emulated RAM span, and writes positions blended between them back into
 * that RAM. CaptureCurrentFrame fills the current snapshot, CommitCurrentAsPrevious turns it into
 * the baseline, and ApplyInterpolatedEntities overwrites the guest position words with prev +
 * (curr - prev) * alpha. Each write marks its 4 KiB pages in the caller's dirty bitmap. The first
 * capture after construction or Reset seeds the baseline from itself, so an Apply right after it
 * finds no movement and writes nothing.
 */
using System.Buffers.Binary;
using HMBackToNatureRecomp.Module.Contracts;

namespace HMBackToNatureRecomp.Module.Hooks;

/// <summary>
/// Per-frame snapshot + lerp for farmer, coop animal, and barn-NPC positions.
/// CaptureCurrentFrame records entity coords; ApplyInterpolatedEntities blends prev -> curr at render alpha.
/// </summary>
internal sealed class Slus01115EntityInterpBuffer
{
    /// <summary>
    /// Table layout: a slot's flags are a little-endian ushort at base + i*stride + flagsOffset,
    /// and its position is three little-endian int32s at base + i*stride + posOffset.
    /// </summary>
    public const int CoopSlotCount = 10;
    public const int CoopStrideBytes = 180;
    public const int CoopFlagsOffset = 0;
    public const int CoopPosOffset = 48;
    public const int BarnNpcSlotCount = 20;
    public const int BarnNpcStrideBytes = 184;
    public const int BarnNpcFlagsOffset = 2;
    public const int BarnNpcPosOffset = 16;

    /// <summary>
    /// Keeps the low 21 bits of a guest address, giving an offset inside a 2 MiB RAM image.
    /// </summary>
    private const uint PsxRamMask = 0x1FFFFF;
    /// <summary>
    /// An axis that moves by more than this between the two snapshots counts as a teleport, and
    /// that whole vec3 is left as captured.
    /// </summary>
    private const long MaxTeleportDelta = 65536L;

    /// <summary>
    /// The farmer position is read at this offset directly, without the address mask.
    /// </summary>
    private const int FarmerPos = 0x71B00;
    private const uint CoopBaseGuest = Slus01115ModuleConstants.CoopAnimalsAddr;
    private const uint BarnNpcBaseGuest = Slus01115ModuleConstants.BarnNpcActorsAddr;

    /// <summary>
    /// False until a capture has seeded the prev arrays; Apply does nothing while it is false.
    /// </summary>
    private bool _hasPrev;

    private readonly int[] _prevFarmer = new int[3];
    private readonly int[] _currFarmer = new int[3];
    private readonly ushort[] _prevCoopFlags = new ushort[CoopSlotCount];
    private readonly ushort[] _currCoopFlags = new ushort[CoopSlotCount];
    /// <summary>
    /// Positions are packed as x, y, z per slot, so slot i occupies indices i*3 to i*3+2.
    /// </summary>
    private readonly int[] _prevCoopPos = new int[CoopSlotCount * 3];
    private readonly int[] _currCoopPos = new int[CoopSlotCount * 3];
    private readonly ushort[] _prevNpcFlags = new ushort[BarnNpcSlotCount];
    private readonly ushort[] _currNpcFlags = new ushort[BarnNpcSlotCount];
    private readonly int[] _prevNpcPos = new int[BarnNpcSlotCount * 3];
    private readonly int[] _currNpcPos = new int[BarnNpcSlotCount * 3];

    /// <summary>
    /// Clearing the flag makes the next capture overwrite the baseline with its own values, so no
    /// blend spans the discontinuity.
    /// </summary>
    public void Reset()
    {
        _hasPrev = false;
    }

    public void CaptureCurrentFrame(ReadOnlySpan<byte> ram)
    {
        ReadVec3(ram, FarmerPos, _currFarmer, 0);
        ReadActorArray(ram, CoopBaseGuest, CoopSlotCount, CoopStrideBytes, CoopFlagsOffset, CoopPosOffset, _currCoopFlags, _currCoopPos);
        ReadActorArray(ram, BarnNpcBaseGuest, BarnNpcSlotCount, BarnNpcStrideBytes, BarnNpcFlagsOffset, BarnNpcPosOffset, _currNpcFlags, _currNpcPos);
        if (!_hasPrev)
        {
            // With no baseline yet, prev is made equal to curr so Apply sees no movement instead
            // of lerping from zeroed arrays.
            CopyCurrToPrev();
            _hasPrev = true;
        }
    }

    /// <summary>
    /// Commit the captured pose as the lerp prev baseline, so the next frame sees a
    /// stable prev before curr.
    /// </summary>
    public void CommitCurrentAsPrevious()
    {
        CopyCurrToPrev();
        _hasPrev = true;
    }

    public void ApplyInterpolatedEntities(Span<byte> ram, double alpha,
        Span<ulong> dirtyPageMask, ref bool hasDirtyPages)
    {
        if (!_hasPrev)
            return;

        // The farmer has no flags word and is blended whenever it moved without any axis exceeding
        // MaxTeleportDelta.
        if (!IsVec3SameOrJump(_prevFarmer, 0, _currFarmer, 0))
            WriteInterpolatedVec3(ram, FarmerPos, _prevFarmer, 0, _currFarmer, 0, alpha, dirtyPageMask, ref hasDirtyPages);

        ApplyActorArray(ram, CoopBaseGuest, CoopSlotCount, CoopStrideBytes, CoopPosOffset,
            _prevCoopFlags, _currCoopFlags, _prevCoopPos, _currCoopPos, alpha, dirtyPageMask, ref hasDirtyPages);
        ApplyActorArray(ram, BarnNpcBaseGuest, BarnNpcSlotCount, BarnNpcStrideBytes, BarnNpcPosOffset,
            _prevNpcFlags, _currNpcFlags, _prevNpcPos, _currNpcPos, alpha, dirtyPageMask, ref hasDirtyPages);
    }

    private void CopyCurrToPrev()
    {
        Array.Copy(_currFarmer, _prevFarmer, 3);
        Array.Copy(_currCoopFlags, _prevCoopFlags, CoopSlotCount);
        Array.Copy(_currCoopPos, _prevCoopPos, CoopSlotCount * 3);
        Array.Copy(_currNpcFlags, _prevNpcFlags, BarnNpcSlotCount);
        Array.Copy(_currNpcPos, _prevNpcPos, BarnNpcSlotCount * 3);
    }

    private static void ReadActorArray(ReadOnlySpan<byte> ram,
        uint baseGuestAddr, int count, int stride, int flagsOff, int posOff,
        ushort[] flagsDest, int[] posDest)
    {
        var physBase = (int)(baseGuestAddr & PsxRamMask);
        for (var i = 0; i < count; i++)
        {
            var actorOff = physBase + (i * stride);
            // A slot whose 12-byte position would run past the RAM end stops the loop; it and
            // later slots keep values from earlier captures. Both tables put flags before the
            // position, so this bound covers the flags read too.
            if (actorOff + posOff + 12 > ram.Length) break;
            flagsDest[i] = BinaryPrimitives.ReadUInt16LittleEndian(ram.Slice(actorOff + flagsOff, 2));
            ReadVec3(ram, actorOff + posOff, posDest, i * 3);
        }
    }

    private static void ApplyActorArray(Span<byte> ram,
        uint baseGuestAddr, int count, int stride, int posOff,
        ushort[] prevFlags, ushort[] currFlags,
        int[] prevPos, int[] currPos,
        double alpha, Span<ulong> dirtyPageMask, ref bool hasDirtyPages)
    {
        var physBase = (int)(baseGuestAddr & PsxRamMask);
        for (var i = 0; i < count; i++)
        {
            // Flags come from the snapshots, not from RAM; a zero flags word in either frame skips
            // the slot.
            if (prevFlags[i] == 0 || currFlags[i] == 0)
                continue;
            var p3 = i * 3;
            if (IsVec3SameOrJump(prevPos, p3, currPos, p3))
                continue;
            WriteInterpolatedVec3(ram, physBase + (i * stride) + posOff,
                prevPos, p3, currPos, p3, alpha, dirtyPageMask, ref hasDirtyPages);
        }
    }

    private static void ReadVec3(ReadOnlySpan<byte> ram, int offset, int[] dest, int destIndex)
    {
        // An out-of-range offset leaves dest untouched, so a value from an earlier capture stays.
        if (offset < 0 || offset + 12 > ram.Length)
            return;
        dest[destIndex] = BinaryPrimitives.ReadInt32LittleEndian(ram.Slice(offset, 4));
        dest[destIndex + 1] = BinaryPrimitives.ReadInt32LittleEndian(ram.Slice(offset + 4, 4));
        dest[destIndex + 2] = BinaryPrimitives.ReadInt32LittleEndian(ram.Slice(offset + 8, 4));
    }

    /// <summary>
    /// Blend prev -> curr with per-axis rounding and mark covered pages dirty.
    /// </summary>
    private static void WriteInterpolatedVec3(Span<byte> ram, int offset,
        int[] prev, int prevIdx, int[] curr, int currIdx,
        double alpha, Span<ulong> dirtyPageMask, ref bool hasDirtyPages)
    {
        if (offset < 0 || offset + 12 > ram.Length)
            return;

        for (var axis = 0; axis < 3; axis++)
        {
            var p = prev[prevIdx + axis];
            var c = curr[currIdx + axis];
            // Example: p = 10, c = 13, alpha = 0.5 gives 1.5, rounded away from zero to 2, so 12
            // is written; c = 7 gives -1.5 -> -2 -> 8. Alpha 0 writes prev and alpha 1 writes
            // curr.
            var blended = p + (int)Math.Round((c - p) * alpha, MidpointRounding.AwayFromZero);
            BinaryPrimitives.WriteInt32LittleEndian(ram.Slice(offset + (axis * 4), 4), blended);
        }

        // 12-byte vec3 may straddle 4 KiB pages (e.g. offset chosen so one axis is in page N and the next two axes at page N+1).
        int p0 = offset >> 12;
        // Example: offset 0x1FFC gives pages 1 and 2; page p sets bit p & 63 of mask word p >> 6,
        // so page 70 sets bit 6 of word 1.
        int p1 = (offset + 11) >> 12;
        for (var p = p0; p <= p1; p++)
            dirtyPageMask[p >> 6] |= 1UL << (p & 63);

        hasDirtyPages = true;
    }

    private static bool IsVec3SameOrJump(int[] prev, int prevIdx, int[] curr, int currIdx)
    {
        var any = false;
        for (var axis = 0; axis < 3; axis++)
        {
            // Widening to long keeps the difference of two extreme ints from overflowing.
            var d = (long)curr[currIdx + axis] - prev[prevIdx + axis];
            if (d == 0)
                continue;
            any = true;
            if (Math.Abs(d) > MaxTeleportDelta)
                return true;
        }
        // True means skip: either no axis changed, or some axis jumped past MaxTeleportDelta.
        return !any;
    }
}
