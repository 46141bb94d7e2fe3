using System;

namespace HMBackToNatureRecomp.Module.Audio;

/// <summary>
/// Read-only view of a PBAV (VAB) sound bank header.
/// </summary>
public readonly record struct PBavHeader(
    uint Version,
    uint VabId,
    uint TotalSizeBytes,
    uint WaveformSizeBytes,
    ushort ProgramCount,
    ushort ToneCount,
    ushort VagCount,
    bool HasExtendedCounts) : IEquatable<PBavHeader>;
