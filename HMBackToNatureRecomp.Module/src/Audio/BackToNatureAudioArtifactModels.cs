/*
 * Immutable value records that only hold audio header fields; any parsing or validation happens
 * elsewhere.
 */
namespace HMBackToNatureRecomp.Module.Audio;

public readonly record struct PQesHeader(
    uint Version,
    ushort ResolutionPpqn,
    uint TempoMicrosecondsPerBeat,
    byte RhythmNumerator,
    byte RhythmDenominator);

/// <summary>
/// Keeps the raw Submode and CodingInfo bytes next to the separate flag and format fields.
/// </summary>
public readonly record struct XaForm2SectorHeader(
    byte FileNumber,
    byte ChannelNumber,
    byte Submode,
    byte CodingInfo,
    bool IsForm2,
    bool IsEndOfFile,
    bool IsRealTime,
    bool IsTrigger,
    bool IsData,
    int Channels,
    int SampleRateHz,
    int BitsPerSample,
    bool HasEmphasis);
