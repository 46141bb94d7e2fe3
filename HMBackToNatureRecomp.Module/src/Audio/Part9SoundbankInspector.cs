/*
 * Checks the headers of PS1 sound banks (pBAV), sequences (pQES) and CD-ROM XA Form 2 sectors, and
 * samples a 22-register SPU window to track volume fades and audio stream counters. The three
 * header checks are static and keep no state: each returns false with a readable error, or a
 * decoded header record with an empty error. CaptureTelemetry is the stateful part. It keeps the
 * last register values, last peak volume and last snapshot between calls, so each call can
 * classify the fade direction against the one before. Reset clears that history so the next
 * capture starts with no prior peak.
 */
using System;
using System.Buffers.Binary;
using reStation.Contracts;
using reStation.Core.Cpu;

namespace HMBackToNatureRecomp.Module.Audio;

/// <summary>
/// Telemetry and validation utilities for Part 9's XA FMV audio playback.
/// Monitors SPU volume ramping windows and validates CD-ROM XA sector headers.
/// </summary>
public sealed class Part9SoundbankInspector
{
    public const uint PBavMagicLittleEndian = 0x56414270; // "pBAV"
    public const uint PQesMagicLittleEndian = 0x53455170; // "pQES"

    public const uint MaxWaveformBytes = 2 * 1024 * 1024;
    public const int XaForm2SectorSizeBytes = 2336;

    public const uint SpuIoBaseAddress = 0x1F801C00u;
    /// <summary>
    /// The window runs from offset 0x180 to 0x1AA inclusive: (0x1AA - 0x180) / 2 + 1 = 22 halfword
    /// registers, which is SpuWindowRegisterCount, so these constants must change together.
    /// </summary>
    public const uint SpuWindowStartOffset = 0x180u;
    public const uint SpuWindowEndOffset = 0x1AAu;
    public const int SpuWindowRegisterCount = 22;

    /// <summary>
    /// Holds the register values from the last capture that built a new snapshot; fresh reads are
    /// compared against them to decide whether the previous snapshot can be returned again.
    /// </summary>
    private readonly ushort[] _lastRegs = new ushort[SpuWindowRegisterCount];
    /// <summary>
    /// Null until the first capture after construction or Reset, so that first capture reports
    /// Holding or Muted and never a fade.
    /// </summary>
    private int? _lastPeakVolume;

    public SpuStreamTelemetrySnapshot? LastSnapshot { get; private set; }
    public int ObservedFadeTransitions { get; private set; }

    /// <summary>
    /// Clears cached history to avoid cross-cutscene/title-sequence carry-over false edges.
    /// </summary>
    public void Reset()
    {
        _lastPeakVolume = null;
        LastSnapshot = null;
        ObservedFadeTransitions = 0;
        Array.Clear(_lastRegs);
    }

    /// <summary>
    /// Returns true if a guest RAM address masks to the active PS1 SPU register block.
    /// </summary>
    public static bool IsAddressInSpuFadeWindow(uint guestAddress)
    {
        uint phys = guestAddress & 0x1FFFFFFFu; // KSEG mask translation
        uint physBase = SpuIoBaseAddress & 0x1FFFFFFFu;
        uint physStart = physBase + SpuWindowStartOffset;
        // The +2 puts the exclusive end just past the last 16-bit register, so the window is
        // 0x1F801D80 up to but not including 0x1F801DAC; e.g. 0x9F801DAA masks to 0x1F801DAA and
        // is inside.
        uint physEnd = physBase + SpuWindowEndOffset + 2;
        return phys >= physStart && phys < physEnd;
    }

    /// <summary>
    /// Decodes and strictly verifies the 20-byte Sony pBAV package header.
    /// </summary>
    public static bool TryValidatePBavHeader(ReadOnlySpan<byte> data, out PBavHeader header, out string error)
    {
        header = default;
        if (data.Length < 20)
        {
            error = $"pBAV header requires at least 20 bytes, found {data.Length}.";
            return false;
        }

        uint magic = BinaryPrimitives.ReadUInt32LittleEndian(data[0..4]);
        if (magic != PBavMagicLittleEndian)
        {
            error = $"Invalid pBAV magic 0x{magic:X8}; expected 0x{PBavMagicLittleEndian:X8}.";
            return false;
        }

        uint version = BinaryPrimitives.ReadUInt32LittleEndian(data[4..8]);
        if (version < 5 || version > 7)
        {
            error = $"Unsupported pBAV VAB version {version}; expected 5..7.";
            return false;
        }

        uint vabId = BinaryPrimitives.ReadUInt32LittleEndian(data[8..12]);
        uint fileSize = BinaryPrimitives.ReadUInt32LittleEndian(data[12..16]);
        uint waveformSizeBytes = BinaryPrimitives.ReadUInt32LittleEndian(data[16..20]);

        // The comparison is >=, so a size of exactly 0x200000 is rejected along with anything
        // larger.
        if (waveformSizeBytes >= MaxWaveformBytes)
        {
            error = $"pBAV waveform size 0x{waveformSizeBytes:X} exceeds PS1 SPU limit 0x{MaxWaveformBytes:X}.";
            return false;
        }

        // Bytes 20..25 are optional. With 20 to 25 bytes of input, all three counts stay 0, the
        // extended flag is false and the bounds check below is skipped. Only program and VAG
        // counts are bounded; toneCount is passed through as read.
        bool hasExtendedFields = data.Length >= 26;
        ushort programCount = hasExtendedFields ? BinaryPrimitives.ReadUInt16LittleEndian(data[20..22]) : (ushort)0;
        ushort toneCount = hasExtendedFields ? BinaryPrimitives.ReadUInt16LittleEndian(data[22..24]) : (ushort)0;
        ushort vagCount = hasExtendedFields ? BinaryPrimitives.ReadUInt16LittleEndian(data[24..26]) : (ushort)0;

        if (hasExtendedFields)
        {
            if (programCount > 128 || vagCount > 255)
            {
                error = $"pBAV counts out of PS1 bounds (programs={programCount}, vags={vagCount}).";
                return false;
            }
        }

        header = new PBavHeader(version, vabId, fileSize, waveformSizeBytes, programCount, toneCount, vagCount, hasExtendedFields);
        error = string.Empty;
        return true;
    }

    public static bool TryValidatePQesHeader(ReadOnlySpan<byte> data, out PQesHeader header, out string error)
    {
        header = default;
        if (data.Length < 15)
        {
            error = $"pQES header requires at least 15 bytes, found {data.Length}.";
            return false;
        }

        uint magic = BinaryPrimitives.ReadUInt32LittleEndian(data[0..4]);
        if (magic != PQesMagicLittleEndian)
        {
            error = $"Invalid pQES magic 0x{magic:X8}; expected 0x{PQesMagicLittleEndian:X8}.";
            return false;
        }

        // Only the magic is read little-endian; version and resolution are read big-endian.
        uint version = BinaryPrimitives.ReadUInt32BigEndian(data[4..8]);
        ushort resolution = BinaryPrimitives.ReadUInt16BigEndian(data[8..10]);
        // Tempo is a 24-bit big-endian value in bytes 10..12; e.g. bytes 0x07 0xA1 0x20 give
        // 0x07A120 = 500000 microseconds per beat.
        uint tempoUsPerBeat = ((uint)data[10] << 16) | ((uint)data[11] << 8) | data[12];

        if (version > 0x0010)
        {
            error = $"Unsupported pQES SEQ version {version}.";
            return false;
        }
        // A zero in either timing field fails, so any returned header has both resolution and
        // tempo above zero.
        if (resolution == 0 || tempoUsPerBeat == 0)
        {
            error = $"Invalid pQES timing values (resolution={resolution}, tempo={tempoUsPerBeat}).";
            return false;
        }

        // Bytes 13 and 14 are copied into the header without any check.
        header = new PQesHeader(version, resolution, tempoUsPerBeat, data[13], data[14]);
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Decodes and inspects the 8-byte duplicated XA-ADPCM Mode 2 Form 2 subheader coding info.
    /// </summary>
    public static bool TryInspectXaForm2Sector(ReadOnlySpan<byte> sectorBytes, out XaForm2SectorHeader header, out string error)
    {
        header = default;
        // Length must be exactly 2336; a longer or shorter span fails rather than being trimmed.
        if (sectorBytes.Length != XaForm2SectorSizeBytes)
        {
            error = $"Mode 2 Form 2 XA sector must be {XaForm2SectorSizeBytes} bytes, found {sectorBytes.Length}.";
            return false;
        }

        // Verify duplicated subheader integrity
        if (!sectorBytes[0..4].SequenceEqual(sectorBytes[4..8]))
        {
            error = "CD-ROM XA 8-byte subheader duplicate mismatch between bytes [0..3] and [4..7].";
            return false;
        }

        byte file = sectorBytes[0];
        byte channel = sectorBytes[1];
        byte submode = sectorBytes[2];
        byte codingInfo = sectorBytes[3];

        // Submode bits used here are 0x80 end of file, 0x20 Form 2, 0x10 trigger, 0x08 data, and
        // 0x44 for audio plus real-time together. Of these, only a missing Form 2 bit causes a
        // failure.
        bool isForm2 = (submode & 0x20) != 0;
        if (!isForm2)
        {
            error = $"CD-ROM sector submode 0x{submode:X2} does not have Form 2 bit (0x20) set.";
            return false;
        }

        bool isEndOfFile = (submode & 0x80) != 0;
        bool isRealTime = (submode & 0x44) == 0x44; // Audio + Real-Time both set

        // Coding info packs the channel mode in bits 0-1, the sample-rate mode in bits 2-3 and the
        // bits-per-sample mode in bits 4-5; e.g. 0x05 gives indexes 1, 1 and 0.
        int channelModeIdx = codingInfo & 0x03;
        int sampleRateModeIdx = (codingInfo & 0x0C) >> 2;
        int bitsPerSampleModeIdx = (codingInfo & 0x30) >> 4;

        // Only real-time audio sectors reject indexes of 2 or 3. Other sectors keep them, and the
        // mapping below turns any index other than 1 into mono, 37800 Hz and 4 bits.
        if (isRealTime)
        {
            if (channelModeIdx > 1 || sampleRateModeIdx > 1 || bitsPerSampleModeIdx > 1)
            {
                error = $"Unsupported XA-ADPCM coding info byte 0x{codingInfo:X2} (channelMode={channelModeIdx}, rateMode={sampleRateModeIdx}, bpsMode={bitsPerSampleModeIdx}).";
                return false;
            }
        }

        // Index 1 picks the alternate value; continuing the 0x05 example, this yields stereo,
        // 18900 Hz and 4-bit samples.
        int channels = channelModeIdx == 1 ? 2 : 1;
        int hz = sampleRateModeIdx == 1 ? 18900 : 37800;
        int bits = bitsPerSampleModeIdx == 1 ? 8 : 4;

        header = new XaForm2SectorHeader(
            file,
            channel,
            submode,
            codingInfo,
            isForm2,
            isEndOfFile,
            isRealTime,
            IsTrigger: (submode & 0x10) != 0,
            IsData: (submode & 0x08) != 0,
            channels,
            hz,
            bits,
            HasEmphasis: (codingInfo & 0x40) != 0);

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Ingests physical SPU register values and computes XA audio stream performance metrics.
    /// </summary>
    public SpuStreamTelemetrySnapshot CaptureTelemetry(IReStationCpu cpu)
    {
        ArgumentNullException.ThrowIfNull(cpu);
        Span<ushort> regs = stackalloc ushort[SpuWindowRegisterCount];

        // The PsxCpu branch reads the SPU device directly, using offsets relative to the SPU base
        // (0x180 + 2i). Any other CPU is read through its guest bus at the full address 0x1F801D80
        // + 2i.
        if (cpu is PsxCpu psx)
        {
            for (int i = 0; i < regs.Length; i++)
            {
                uint physOffset = SpuWindowStartOffset + (uint)i * 2;
                regs[i] = psx.Spu.Read16(physOffset);
            }
        }
        else
        {
            for (int i = 0; i < regs.Length; i++)
            {
                uint guestAddr = SpuIoBaseAddress + SpuWindowStartOffset + (uint)i * 2;
                regs[i] = cpu.Read16(guestAddr);
            }
        }

        // These counters exist only on PsxCpu. For any other CPU they are all zero, so the reuse
        // check below always finds them equal.
        int activeVoiceCount = (cpu as PsxCpu)?.Spu.ActiveVoiceCount ?? 0;
        int pendingXa = (cpu as PsxCpu)?.Spu.PendingXaFrames ?? 0;
        long decoded = (cpu as PsxCpu)?.Spu.XaFramesDecoded ?? 0L;
        long drops = (cpu as PsxCpu)?.Spu.XaDrops ?? 0L;
        long overflows = (cpu as PsxCpu)?.Spu.OutputOverflows ?? 0L;
        double fill = (cpu as PsxCpu)?.Spu.AudioFillRatio ?? 0.0;
        long underruns = (cpu as PsxCpu)?.Spu.AudioUnderruns ?? 0L;
        long xaSectors = (cpu as PsxCpu)?.CdRom.XaSectorsDelivered ?? 0L;

        // Reuse the previous snapshot without allocating when nothing has changed
        // while the volume is holding or muted.
        if (LastSnapshot is not null &&
            LastSnapshot.FadeDirection is XaFadeDirection.Holding or XaFadeDirection.Muted &&
            _lastRegs.AsSpan().SequenceEqual(regs) &&
            LastSnapshot.ActiveVoiceCount == activeVoiceCount &&
            LastSnapshot.PendingXaFrames == pendingXa &&
            LastSnapshot.XaFramesDecoded == decoded &&
            LastSnapshot.XaDrops == drops &&
            LastSnapshot.OutputOverflows == overflows &&
            LastSnapshot.AudioFillRatio == fill &&
            LastSnapshot.AudioUnderruns == underruns &&
            LastSnapshot.XaSectorsDelivered == xaSectors)
        {
            // The same instance is returned, and the fade counter and last peak are left
            // unchanged. A FadingIn or FadingOut snapshot is never reused, so a steady reading
            // after a fade always builds a fresh Holding snapshot.
            return LastSnapshot;
        }

        // _lastRegs is overwritten in place. windowRegs is a separate array owned by the new
        // snapshot, so later captures cannot alter a snapshot already handed out.
        regs.CopyTo(_lastRegs);
        var windowRegs = regs.ToArray(); // Allocation only on snapshot state change

        ushort mvl = windowRegs[0];
        ushort mvr = windowRegs[1];
        ushort rvl = windowRegs[2];
        ushort rvr = windowRegs[3];
        // Index 21 is offset 0x180 + 21 * 2 = 0x1AA, the last register in the window; indexes 0-3
        // are the halfwords at 0x180-0x186.
        ushort control = windowRegs[21];

        int leftMag = DecodeFixedVolumeMagnitude(mvl);
        int rightMag = DecodeFixedVolumeMagnitude(mvr);
        // The louder side sets the peak; e.g. a left magnitude of 16384 and a right of 8192 give
        // 16384.
        int currentPeak = Math.Max(leftMag, rightMag);

        bool enabled = (control & 0x8000) != 0;
        bool unmuted = (control & 0x4000) != 0;
        bool cdaEnabled = (control & 0x0001) != 0;
        XaFadeDirection fadeDir;

        // Muted takes priority over any change in level: a clear 0x4000 bit gives Muted even when
        // the peak is non-zero.
        if (!unmuted || currentPeak == 0)
        {
            fadeDir = XaFadeDirection.Muted;
        }
        else if (_lastPeakVolume.HasValue && currentPeak < _lastPeakVolume.Value)
        {
            fadeDir = XaFadeDirection.FadingOut;
            // The counter rises on every capture that sees a change, not once per ramp. Peaks of
            // 100, 90 and 80 over three captures count two transitions.
            ObservedFadeTransitions++;
        }
        else if (_lastPeakVolume.HasValue && currentPeak > _lastPeakVolume.Value)
        {
            fadeDir = XaFadeDirection.FadingIn;
            ObservedFadeTransitions++;
        }
        else
        {
            fadeDir = XaFadeDirection.Holding;
        }

        // The peak is stored even when Muted, so after unmuting, the next capture compares against
        // the level last seen while muted, which may be 0.
        _lastPeakVolume = currentPeak;

        var snapshot = new SpuStreamTelemetrySnapshot(
            mvl,
            mvr,
            rvl,
            rvr,
            control,
            currentPeak,
            fadeDir,
            enabled,
            unmuted,
            cdaEnabled,
            activeVoiceCount,
            pendingXa,
            decoded,
            drops,
            overflows,
            fill,
            underruns,
            xaSectors,
            windowRegs);

        LastSnapshot = snapshot;
        return snapshot;
    }

    /// <summary>
    /// Decodes the magnitude of a PS1 SPU fixed-volume register.
    /// </summary>
    private static int DecodeFixedVolumeMagnitude(ushort raw)
    {
        // Bit 15 selects the format. A sweep value keeps only its low 7 bits, scaled up: 0x807F
        // gives 0x7F << 8 = 32512. A linear value sign-extends from 15 bits, so 0x3FFF gives 16383
        // and 0x4000 gives -16384, which is reported as 16384.
        if ((raw & 0x8000) != 0)
        {
            // Sweep format: approximate the magnitude from the low 7 bits.
            return (raw & 0x7F) << 8; // Represent as 15-bit equivalent scale
        }
        else
        {
            // Linear format [s16]: shift-left-1 to promote 15-bit to 16-bit, then cast signed 16-bit short, then take absolute magnitude.
            return Math.Abs((short)(raw << 1) >> 1);
        }
    }
}
