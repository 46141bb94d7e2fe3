using System.Collections.Generic;

namespace HMBackToNatureRecomp.Module.Audio;

/// <summary>
/// Direction of the XA FMV volume fade-to-black ramp.
/// </summary>
public enum XaFadeDirection
{
    /// <summary>Ramp is stable at a constant level.</summary>
    Holding = 0,

    /// <summary>Volume level is increasing.</summary>
    FadingIn,

    /// <summary>Volume level is decreasing.</summary>
    FadingOut,

    /// <summary>SPU unmute bit (0x4000) is clear or the main volume is zero.</summary>
    Muted
}

/// <summary>
/// Immutable snapshot of PS1 SPU stream state.
/// </summary>
/// <param name="MainVolumeLeftRaw">Raw 16-bit main left volume ($1F801D80).</param>
/// <param name="MainVolumeRightRaw">Raw 16-bit main right volume ($1F801D82).</param>
/// <param name="ReverbVolumeLeftRaw">Raw 16-bit left reverb output volume.</param>
/// <param name="ReverbVolumeRightRaw">Raw 16-bit right reverb output volume.</param>
/// <param name="SpuControlRaw">Raw 16-bit SPU control register ($1F801DAA).</param>
/// <param name="PeakMainVolume">Decoded maximum magnitude of main volume channels.</param>
/// <param name="FadeDirection">Trajectory of the volume ramp.</param>
/// <param name="IsSpuEnabled">True if SPU master enable bit (0x8000) is set.</param>
/// <param name="IsSpuUnmuted">True if SPU unmute bit (0x4000) is set.</param>
/// <param name="IsCdAudioEnabled">True if CD input enable bit (0x0001) is set.</param>
/// <param name="ActiveVoiceCount">Host-mixer active ADPCM voice count.</param>
/// <param name="PendingXaFrames">Pending decoded XA audio frames queued for playback.</param>
/// <param name="XaFramesDecoded">Total XA audio frames decoded.</param>
/// <param name="XaDrops">Total XA sectors dropped.</param>
/// <param name="OutputOverflows">Audio host output buffer overflow count.</param>
/// <param name="AudioFillRatio">Current host mixer buffer fill fraction.</param>
/// <param name="AudioUnderruns">Host mixer buffer underrun count.</param>
/// <param name="XaSectorsDelivered">Total XA sectors delivered by the CD-ROM.</param>
/// <param name="WindowRegisters">Raw array of all 22 sequential 16-bit SPU registers ($1F801D80..$1F801DAA).</param>
public sealed record SpuStreamTelemetrySnapshot(
    ushort MainVolumeLeftRaw,
    ushort MainVolumeRightRaw,
    ushort ReverbVolumeLeftRaw,
    ushort ReverbVolumeRightRaw,
    ushort SpuControlRaw,
    int PeakMainVolume,
    XaFadeDirection FadeDirection,
    bool IsSpuEnabled,
    bool IsSpuUnmuted,
    bool IsCdAudioEnabled,
    int ActiveVoiceCount,
    int PendingXaFrames,
    long XaFramesDecoded,
    long XaDrops,
    long OutputOverflows,
    double AudioFillRatio,
    long AudioUnderruns,
    long XaSectorsDelivered,
    IReadOnlyList<ushort> WindowRegisters);
