// Stand-in for the reSlate runtime's sound unit: its register file and the host mixer's stream telemetry; it mixes no audio.
using System.Numerics;

namespace reStation.Core.Cpu;

public sealed class PsxSpu
{
    /// <summary>Size of the register block at 0x1F801C00.</summary>
    public const uint RegisterBlockSize = 0x400;

    // Key-on and key-off registers: two halves each, bit n is voice n (24 voices).
    private const uint KeyOnLow = 0x188, KeyOnHigh = 0x18A, KeyOffLow = 0x18C, KeyOffHigh = 0x18E;

    private readonly ushort[] _registers = new ushort[RegisterBlockSize / 2];
    private uint _keyedOnVoices;

    /// <summary>Voices keyed on and not keyed off since, from the key-on/key-off register writes.</summary>
    public int ActiveVoiceCount => BitOperations.PopCount(_keyedOnVoices);

    // Stream counters of the host's audio output; the host sets them, since this stand-in mixes nothing.
    public int PendingXaFrames { get; set; }
    public long XaFramesDecoded { get; set; }
    public long XaDrops { get; set; }
    public long OutputOverflows { get; set; }
    public double AudioFillRatio { get; set; }
    public long AudioUnderruns { get; set; }

    /// <summary>Reads the 16-bit register at <paramref name="offset"/> within the SPU block.</summary>
    public ushort Read16(uint offset) => _registers[CheckOffset(offset) >> 1];

    internal void Write16(uint offset, ushort value)
    {
        _registers[CheckOffset(offset) >> 1] = value;
        switch (offset & ~1u)
        {
            case KeyOnLow: _keyedOnVoices |= value; break;
            case KeyOnHigh: _keyedOnVoices |= (uint)(value & 0xFF) << 16; break;
            case KeyOffLow: _keyedOnVoices &= ~(uint)value; break;
            case KeyOffHigh: _keyedOnVoices &= ~((uint)(value & 0xFF) << 16); break;
        }
    }

    private static uint CheckOffset(uint offset)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(offset, RegisterBlockSize);
        return offset;
    }
}
