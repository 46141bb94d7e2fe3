using reStation.Core.Gpu;

namespace HMBackToNatureRecomp.Module.Video;

/// <summary>
/// Display state decoded from GPUSTAT and the GPU's display size. Is480i needs both interlace
/// and 480 native lines.
/// </summary>
public readonly record struct GpuInterlaceState(
    uint GpuStat,
    int DisplayWidth,
    int DisplayHeight,
    bool IsInterlaced,
    bool Is480Native,
    bool Is480i);

/// <summary>
/// Validated 36-byte header of a 0x0E sprite pack: six section counts and five section offsets.
/// </summary>
public readonly record struct SpriteBank0EHeader(
    uint Magic,
    ushort Section0Count,
    ushort Section1Count,
    ushort Section2Count,
    ushort Section3Count,
    ushort Section4Count,
    ushort Section5Count,
    uint Section0Offset,
    uint Section1Offset,
    uint Section2Offset,
    uint Section3Offset,
    uint Section4Offset,
    int PackLengthBytes);

/// <summary>A registered sprite slot: its texture rect, optional CLUT rect and pack magic.</summary>
public sealed record VramSpriteSlotRecord(int SlotIndex, VramRect TextureRect, VramRect? ClutRect, uint Magic);
