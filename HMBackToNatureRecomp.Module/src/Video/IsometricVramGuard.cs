/*
 * Tracks the PS1 display mode read from GPUSTAT and uses it to guard sprite data bound for VRAM.
 * The Update methods decode the status word into a GpuInterlaceState, which becomes the shared
 * CurrentDisplayState. The VRAM rect checks read that state to find the protected framebuffer
 * region, so an update should run before validation if the result must match the current mode.
 * Sprite pack headers must show a contiguous section layout before use, and rects that pass are
 * recorded per slot index. Each rejected input raises GuardViolationCount, and Reset restores the
 * 320x240 progressive default.
 */
using System;
using System.Collections.Generic;
using System.Buffers.Binary;
using reStation.Contracts;
using reStation.Core.Cpu;
using reStation.Core.Gpu;

namespace HMBackToNatureRecomp.Module.Video;

/// <summary>
/// The widescreen-provider answer comes from ViewportPolicy, which calls UpdateFromCpu on this
/// guard as its first step.
/// </summary>
public sealed class IsometricVramGuard : IRecompWidescreenProvider
{
    // 0x0E sprite packs use this header magic.
    public const uint SpriteBank0EMagic = 0x0000_000Eu;
    /// <summary>
    /// 36 bytes is the 4-byte magic, six 16-bit section counts (12 bytes) and five 32-bit section
    /// offsets (20 bytes).
    /// </summary>
    public const int SpriteBankHeaderSizeBytes = 36;

    /// <summary>
    /// Per-entry sizes used to predict where the next section starts. Sections 4 and 5 have no
    /// stride, so their sizes are not checked.
    /// </summary>
    public const int Section0StrideBytes = 8;
    public const int Section1StrideBytes = 4;
    public const int Section2StrideBytes = 12;
    public const int Section3StrideBytes = 4;

    // GPUSTAT register: CPU address 0x1F801814.
    public const uint GpuStatAddress = 0x1F80_1814u;
    /// <summary>
    /// GPUSTAT bit 22 marks interlace, bit 19 marks 480-line vertical resolution, bit 16 selects
    /// 368 width, and bits 17-18 pick the other widths.
    /// </summary>
    public const uint GpuStatInterlaceBit = 0x0040_0000u;
    public const uint GpuStatVertical480Bit = 0x0008_0000u;
    private const uint GpuStatHRes2Bit = 0x0001_0000u;
    private const uint GpuStatHResLowMask = 0x0006_0000u;

    /// <summary>
    /// Keyed by slot index; registering an index again replaces the earlier record.
    /// </summary>
    private readonly Dictionary<int, VramSpriteSlotRecord> _spriteSlots = new();

    public SmartIsometricViewportPolicy ViewportPolicy { get; } = new();

    public GpuInterlaceState CurrentDisplayState { get; private set; }
        = new GpuInterlaceState(0u, 320, 240, false, false, false);

    public bool Is480i => CurrentDisplayState.Is480i;
    public bool IsInterlaced => CurrentDisplayState.IsInterlaced;
    /// <summary>
    /// Both counters only grow until Reset clears them.
    /// </summary>
    public int ValidatedSpriteBankCount { get; private set; }
    public int GuardViolationCount { get; private set; }

    public IReadOnlyDictionary<int, VramSpriteSlotRecord> SpriteSlots => _spriteSlots;

    public void Reset()
    {
        _spriteSlots.Clear();
        ValidatedSpriteBankCount = 0;
        GuardViolationCount = 0;
        CurrentDisplayState = new GpuInterlaceState(0u, 320, 240, false, false, false);
    }

    /// <summary>
    /// On a CPU that is not a PsxCpu, only the status bits are available. Width and height are
    /// decoded here and passed in explicitly. Height is 480 only when bits 22 and 19 are both set;
    /// bit 19 alone still yields 240.
    /// </summary>
    public GpuInterlaceState UpdateFromCpu(IReStationCpu cpu)
    {
        ArgumentNullException.ThrowIfNull(cpu);
        if (cpu is PsxCpu psxCpu)
        {
            return UpdateFromGpu(psxCpu.Gpu);
        }

        var gpuStat = cpu.Read32(GpuStatAddress);
        var width = DecodeHorizontalWidth(gpuStat);
        var height = (gpuStat & GpuStatInterlaceBit) != 0 && (gpuStat & GpuStatVertical480Bit) != 0 ? 480 : 240;
        return UpdateFromGpuStat(gpuStat, width, height);
    }

    public GpuInterlaceState UpdateFromGpu(PsxGpu gpu)
    {
        ArgumentNullException.ThrowIfNull(gpu);
        var gpuStat = gpu.ReadGpuStat();
        // Either the GPU object or the status bits can mark interlace or 480 lines, because the
        // two checks are ORed together.
        var interlaced = gpu.IsInterlaced || (gpuStat & GpuStatInterlaceBit) != 0;
        var is480Native = gpu.DisplayHeight >= 480 || (gpuStat & GpuStatVertical480Bit) != 0;
        var is480i = interlaced && is480Native;
        CurrentDisplayState = new GpuInterlaceState(
            gpuStat,
            gpu.DisplayWidth,
            gpu.DisplayHeight,
            interlaced,
            is480Native,
            is480i);
        return CurrentDisplayState;
    }

    /// <summary>
    /// A supplied width or height overrides decoding. A height of 480 or more marks the mode
    /// 480-native even without bit 19. Example: gpuStat 0 with displayHeight 480 gives interlaced
    /// false, is480Native true and is480i false.
    /// </summary>
    public GpuInterlaceState UpdateFromGpuStat(
        uint gpuStat,
        int? displayWidth = null,
        int? displayHeight = null)
    {
        var interlaced = (gpuStat & GpuStatInterlaceBit) != 0;
        var width = displayWidth ?? DecodeHorizontalWidth(gpuStat);
        var height = displayHeight ?? (interlaced && (gpuStat & GpuStatVertical480Bit) != 0 ? 480 : 240);
        var is480Native = (gpuStat & GpuStatVertical480Bit) != 0 || height >= 480;
        var is480i = interlaced && is480Native;
        CurrentDisplayState = new GpuInterlaceState(gpuStat, width, height, interlaced, is480Native, is480i);
        return CurrentDisplayState;
    }

    /// <summary>
    /// Checks only the header, not the section contents. Section 0 must start at 0x24, and each
    /// later offset must equal the previous offset plus its count times its stride. Example:
    /// sec0Count 2 means sec1Off must be 0x24 + 2*8 = 0x34. The sec5 count is read but never
    /// checked.
    /// </summary>
    public bool TryValidateSpriteBank0E(
        ReadOnlySpan<byte> packBytes,
        out SpriteBank0EHeader header,
        out string error)
    {
        header = default;
        if (packBytes.Length < SpriteBankHeaderSizeBytes)
        {
            GuardViolationCount++;
            error = $"0x0E sprite pack header requires at least {SpriteBankHeaderSizeBytes} bytes, found {packBytes.Length}.";
            return false;
        }

        // Every header field is little-endian.
        var magic = BinaryPrimitives.ReadUInt32LittleEndian(packBytes.Slice(0, 4));
        if (magic != SpriteBank0EMagic)
        {
            GuardViolationCount++;
            error = $"Invalid sprite bank magic 0x{magic:X8}; expected 0x{SpriteBank0EMagic:X8}.";
            return false;
        }

        var sec0Count = BinaryPrimitives.ReadUInt16LittleEndian(packBytes.Slice(4, 2));
        var sec1Count = BinaryPrimitives.ReadUInt16LittleEndian(packBytes.Slice(6, 2));
        var sec2Count = BinaryPrimitives.ReadUInt16LittleEndian(packBytes.Slice(8, 2));
        var sec3Count = BinaryPrimitives.ReadUInt16LittleEndian(packBytes.Slice(10, 2));
        var sec4Count = BinaryPrimitives.ReadUInt16LittleEndian(packBytes.Slice(12, 2));
        var sec5Count = BinaryPrimitives.ReadUInt16LittleEndian(packBytes.Slice(14, 2));
        var sec0Off = BinaryPrimitives.ReadUInt32LittleEndian(packBytes.Slice(16, 4));
        var sec1Off = BinaryPrimitives.ReadUInt32LittleEndian(packBytes.Slice(20, 4));
        var sec2Off = BinaryPrimitives.ReadUInt32LittleEndian(packBytes.Slice(24, 4));
        var sec3Off = BinaryPrimitives.ReadUInt32LittleEndian(packBytes.Slice(28, 4));
        var sec4Off = BinaryPrimitives.ReadUInt32LittleEndian(packBytes.Slice(32, 4));

        var expectedSec0 = (uint)SpriteBankHeaderSizeBytes;
        var expectedSec1 = sec0Off + (uint)sec0Count * Section0StrideBytes;
        var expectedSec2 = sec1Off + (uint)sec1Count * Section1StrideBytes;
        var expectedSec3 = sec2Off + (uint)sec2Count * Section2StrideBytes;
        var expectedSec4 = sec3Off + (uint)sec3Count * Section3StrideBytes;

        // Only the section 4 offset is bounded by the pack length, and an offset equal to the
        // length is accepted.
        if (sec0Off != expectedSec0 ||
            sec1Off != expectedSec1 ||
            sec2Off != expectedSec2 ||
            sec3Off != expectedSec3 ||
            sec4Off != expectedSec4 ||
            sec4Off > packBytes.Length)
        {
            GuardViolationCount++;
            error = $"0x0E 5-table offset layout mismatch inside {packBytes.Length}-byte pack " +
                    $"(offs=[0x{sec0Off:X},0x{sec1Off:X},0x{sec2Off:X},0x{sec3Off:X},0x{sec4Off:X}], " +
                    $"expected=[0x24,0x{expectedSec1:X},0x{expectedSec2:X},0x{expectedSec3:X},0x{expectedSec4:X}]).";
            return false;
        }

        header = new SpriteBank0EHeader(
            magic,
            sec0Count,
            sec1Count,
            sec2Count,
            sec3Count,
            sec4Count,
            sec5Count,
            sec0Off,
            sec1Off,
            sec2Off,
            sec3Off,
            sec4Off,
            packBytes.Length);
        // Header is only assigned on success; on every failure path it stays default.
        ValidatedSpriteBankCount++;
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Checks run in order: texture bounds, CLUT bounds, then display overlap. The first failure
    /// sets the error and counts one violation. The CLUT rect is bounds-checked but never tested
    /// for display overlap.
    /// </summary>
    public bool TryValidateSpriteVramRect(
        VramRect textureRect,
        out string error,
        VramRect? clutRect = null,
        bool allowDisplayOverlap = false)
    {
        if (!textureRect.IsWithinPsxVram)
        {
            GuardViolationCount++;
            error = $"Sprite VRAM rect ({textureRect.X},{textureRect.Y},{textureRect.Width}x{textureRect.Height}) exceeds PS1 " +
                    $"{PsxGpu.VramWidth}x{PsxGpu.VramHeight} VRAM bounds.";
            return false;
        }

        if (clutRect.HasValue && !clutRect.Value.IsWithinPsxVram)
        {
            GuardViolationCount++;
            error = $"Sprite CLUT rect ({clutRect.Value.X},{clutRect.Value.Y},{clutRect.Value.Width}x{clutRect.Value.Height}) exceeds PS1 " +
                    $"{PsxGpu.VramWidth}x{PsxGpu.VramHeight} VRAM bounds.";
            return false;
        }

        if (!allowDisplayOverlap && OverlapsProtectedDisplayRegion(textureRect))
        {
            GuardViolationCount++;
            error = $"Sprite VRAM rect ({textureRect.X},{textureRect.Y},{textureRect.Width}x{textureRect.Height}) " +
                    "overlaps active display framebuffer.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    public bool TryRegisterSpriteSlot(
        int slotIndex,
        VramRect textureRect,
        out string error,
        VramRect? clutRect = null,
        bool allowDisplayOverlap = false)
    {
        // A negative index is rejected before any rect check. It counts as a violation even though
        // no rect was examined.
        if (slotIndex < 0)
        {
            GuardViolationCount++;
            error = $"Sprite slot index ({slotIndex}) must be non-negative.";
            return false;
        }

        // The validator has already counted any violation and filled in the error, so both are
        // passed through without counting again.
        if (!TryValidateSpriteVramRect(textureRect, out error, clutRect, allowDisplayOverlap))
        {
            return false;
        }

        // Each record is stamped with the 0x0E magic, whatever pack the rect came from.
        _spriteSlots[slotIndex] = new VramSpriteSlotRecord(
            slotIndex,
            textureRect,
            clutRect,
            SpriteBank0EMagic);
        return true;
    }

    /// <summary>
    /// Returns false when no slot with that index was registered.
    /// </summary>
    public bool ReleaseSpriteSlot(int slotIndex) => _spriteSlots.Remove(slotIndex);

    public static bool IsTrueWidescreenSupportedInCurrentRelease => true;

    public bool IsActiveTrueWidescreenSupported(IReStationCpu cpu)
        => ViewportPolicy.IsWidescreenAllowed(cpu, this, out _);

    /// <summary>
    /// Width is clamped to 256..VRAM width. A 480-line mode protects one rect of at least 480 rows.
    /// Otherwise two stacked fields of clamp(height, 240, 256) rows are protected. Example: 320x240
    /// protects rows 0-239 and then 240 further rows, cut short where VRAM ends.
    /// </summary>
    private bool OverlapsProtectedDisplayRegion(VramRect rect)
    {
        var width = Math.Clamp(CurrentDisplayState.DisplayWidth, 256, PsxGpu.VramWidth);

        if (CurrentDisplayState.Is480i || CurrentDisplayState.DisplayHeight >= 480)
        {
            var dispRect480 = new VramRect(0, 0, width, Math.Clamp(CurrentDisplayState.DisplayHeight, 480, PsxGpu.VramHeight));
            return rect.Intersects(dispRect480);
        }

        var firstFieldHeight = Math.Clamp(CurrentDisplayState.DisplayHeight, 240, 256);
        var firstField = new VramRect(0, 0, width, firstFieldHeight);
        var secondField = new VramRect(
            0,
            firstFieldHeight,
            width,
            Math.Min(firstFieldHeight, PsxGpu.VramHeight - firstFieldHeight));

        // The second field is skipped when no VRAM rows remain below the first.
        return rect.Intersects(firstField) || (secondField.Height > 0 && rect.Intersects(secondField));
    }

    /// <summary>
    /// Bit 16 takes precedence and gives 368. Otherwise bits 17-18 map 0, 1, 2 and 3 to 256, 320,
    /// 512 and 640. Example: 0x00020000 gives low = 1, which is 320.
    /// </summary>
    private static int DecodeHorizontalWidth(uint gpuStat)
    {
        if ((gpuStat & GpuStatHRes2Bit) != 0)
        {
            return 368;
        }

        var low = (int)((gpuStat & GpuStatHResLowMask) >> 17);
        return low switch
        {
            0 => 256,
            1 => 320,
            2 => 512,
            _ => 640
        };
    }
}
