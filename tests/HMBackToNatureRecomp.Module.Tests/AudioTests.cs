// M13: the sound bank headers, XA sectors and the SPU telemetry the module takes at each tick end.
using System.Buffers.Binary;
using HMBackToNatureRecomp.Module.Audio;
using HMBackToNatureRecomp.Module.Tests.TestSupport;

namespace HMBackToNatureRecomp.Module.Tests;

public sealed class AudioTests
{
    /// <summary>
    /// Each register is written straight through the test CPU, so every assertion below follows
    /// only from these writes and the two counters set beside them.
    /// </summary>
    private const uint MainLeft = 0x1F80_1D80, MainRight = 0x1F80_1D82, Control = 0x1F80_1DAA;

    [Fact]
    public void Telemetry_FollowsTheSpuFadeAndStreamCounters()
    {
        using var kit = new ModuleTestKit();
        var cpu = kit.Cpu;
        var module = kit.Boot(kit.Host());
        var inspector = module.SoundbankInspector;
        // Runs one tick-end pass on the booted module and returns the inspector's latest snapshot.
        // The null-forgiving operator relies on OnTickEnd having stored one.
        SpuStreamTelemetrySnapshot Tick()
        {
            module.OnTickEnd(cpu);
            return inspector.LastSnapshot!;
        }

        cpu.Write16(Control, 0xC001); // enabled, unmuted, CD audio in
        cpu.Write16(MainLeft, 0x3000);
        cpu.Write16(MainRight, 0x7000); // linear -0x1000
        cpu.Spu.XaFramesDecoded = 7;
        cpu.CdRom.XaSectorsDelivered = 9;

        // The peak is the larger magnitude of the two channels. Left 0x3000 against right's linear
        // 0x1000 gives 0x3000, and this first sample reports Holding.
        var first = Tick();
        Assert.Equal((0x3000, XaFadeDirection.Holding, true, true, true), (first.PeakMainVolume, first.FadeDirection, first.IsSpuEnabled, first.IsSpuUnmuted, first.IsCdAudioEnabled));
        Assert.Equal((7L, 9L, 22), (first.XaFramesDecoded, first.XaSectorsDelivered, first.WindowRegisters.Count));

        // Left drops to 0x0800, so right's 0x1000 becomes the peak. A peak lower than last tick's
        // 0x3000 reads as fading out.
        cpu.Write16(MainLeft, 0x0800);
        var down = Tick();
        Assert.Equal((0x1000, XaFadeDirection.FadingOut), (down.PeakMainVolume, down.FadeDirection));
        // Left 0x2000 now beats right's 0x1000 and rises above the previous peak of 0x1000, so the
        // direction flips. Holding to FadingOut and FadingOut to FadingIn are the two counted
        // transitions.
        cpu.Write16(MainLeft, 0x2000);
        Assert.Equal(XaFadeDirection.FadingIn, Tick().FadeDirection);
        Assert.Equal(2, inspector.ObservedFadeTransitions);

        // With this control value the snapshot reports Muted. An unchanged tick then hands back
        // the very same object, while a changed XaDrops counter produces a new snapshot.
        cpu.Write16(Control, 0x8001);
        var muted = Tick();
        Assert.Equal(XaFadeDirection.Muted, muted.FadeDirection);
        Assert.Same(muted, Tick());
        cpu.Spu.XaDrops = 1;
        Assert.Equal(1, Tick().XaDrops);
        Assert.Equal(0x3000, first.WindowRegisters[0]); // an earlier snapshot keeps its own registers
    }

    [Theory]
    [InlineData(2336, 0x64, 0x45, false, true)]   // real-time audio, stereo 18900 Hz 4-bit; coding bit 6 is emphasis
    [InlineData(2336, 0x24, 0x02, false, true)]   // not real-time: coding info is not checked
    [InlineData(2352, 0x64, 0x05, false, false)]  // a whole raw sector
    [InlineData(2336, 0x64, 0x05, true, false)]   // the two subheader copies differ
    [InlineData(2336, 0x44, 0x05, false, false)]  // Form 1
    [InlineData(2336, 0x64, 0x02, false, false)]  // real-time with a reserved channel mode
    public void XaForm2Sector_Checks(int length, byte submode, byte coding, bool copiesDiffer, bool ok)
    {
        // The four-byte subheader sits twice, at offsets 0 and 4, and the rest of the sector stays
        // zero.
        var sector = new byte[length];
        byte[] subheader = [1, 0, submode, coding];
        subheader.CopyTo(sector, 0);
        subheader.CopyTo(sector, 4);
        // Byte 5 is the second byte of the second copy, so this one change is enough to make the
        // copies disagree.
        if (copiesDiffer) sector[5] = 3;

        Assert.Equal(ok, Part9SoundbankInspector.TryInspectXaForm2Sector(sector, out var header, out var error));

        // Success and an empty error string must go together. Expected fields are keyed on the
        // row's submode and coding bytes, and the non-real-time row gets one channel at 37800 Hz.
        Assert.Equal(ok, error.Length == 0);
        if (ok) Assert.Equal((submode == 0x64, false, coding == 0x45, submode == 0x64 ? 2 : 1, submode == 0x64 ? 18900 : 37800, 4),
            (header.IsRealTime, header.IsEndOfFile, header.HasEmphasis, header.Channels, header.SampleRateHz, header.BitsPerSample));
    }

    [Theory]
    [InlineData(20, 0x56414270u, 7u, null)]
    [InlineData(19, 0x56414270u, 7u, "at least 20 bytes")]
    [InlineData(20, 0x56414271u, 7u, "magic")]
    [InlineData(20, 0x56414270u, 4u, "VAB version 4")]
    public void PBavHeader_Checks(int length, uint magic, uint version, string? errorFragment)
    {
        // At least 8 bytes are allocated so the magic and version writes fit. The array is then
        // sliced to the row's length, so the 19-byte case sees a short input.
        var bytes = new byte[Math.Max(length, 8)];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, magic);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(4), version);

        var ok = Part9SoundbankInspector.TryValidatePBavHeader(bytes.AsSpan(0, length), out var header, out var error);

        Assert.Equal(errorFragment is null, ok);
        // On success the fragment is empty, and Contains matches an empty string in any error
        // text.
        Assert.Contains(errorFragment ?? string.Empty, error);
        if (ok) Assert.Equal((7u, false), (header.Version, header.HasExtendedCounts));
    }

    [Theory]
    [InlineData(15, 1, 480, null)]
    [InlineData(14, 1, 480, "at least 15 bytes")]
    [InlineData(15, 0x11, 480, "SEQ version 17")]
    [InlineData(15, 1, 0, "timing values")]
    public void PQesHeader_Checks(int length, int version, int resolution, string? errorFragment)
    {
        // The buffer is always 15 bytes. The 14-byte row passes a slice that drops only the last
        // tail byte.
        var bytes = new byte[15];
        "pQES"u8.CopyTo(bytes);
        // Version and resolution are written big-endian, unlike the little-endian pBAV fields
        // above.
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(4), (uint)version);
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(8), (ushort)resolution);
        byte[] tail = [0x07, 0xA1, 0x20, 4, 2]; // 500000 us per beat, 4/4 written as 4 and 2
        tail.CopyTo(bytes, 10);

        var ok = Part9SoundbankInspector.TryValidatePQesHeader(bytes.AsSpan(0, length), out var header, out var error);

        Assert.Equal(errorFragment is null, ok);
        Assert.Contains(errorFragment ?? string.Empty, error);
        if (ok) Assert.Equal(new PQesHeader(1, 480, 500_000, 4, 2), header);
    }
}
