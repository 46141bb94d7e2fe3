// Stand-in for the reSlate runtime's GPU: GPUSTAT, the display mode it holds and the vertical-blank schedule; it draws nothing.
namespace reStation.Core.Gpu;

public sealed class PsxGpu
{
    public const int VramWidth = 1024;
    public const int VramHeight = 512;

    /// <summary>CPU clock of the console; a frame lasts this many cycles divided by the field rate.</summary>
    internal const long CpuClockHz = 33_868_800;

    // GPUSTAT after reset: display disabled (bit 23), ready for commands and DMA (26, 28), field bit 13.
    private const uint ResetGpuStat = 0x1480_2000u;
    private const uint HRes2Bit = 1u << 16;
    private const uint HResLowMask = 3u << 17;
    private const uint Vertical480Bit = 1u << 19;
    private const uint PalBit = 1u << 20;
    private const uint InterlaceBit = 1u << 22;
    // GPUSTAT bits that the display-mode command (GP1 08h) sets: 14, 16..22.
    private const uint DisplayModeMask = (1u << 14) | (0x7Fu << 16);

    private uint _gpuStat = ResetGpuStat;

    public PsxGpu()
    {
        NextVBlankCycle = CyclesPerFrame;
    }

    /// <summary>Cycle count at which the next vertical blank begins.</summary>
    public long NextVBlankCycle { get; private set; }

    public bool IsInterlaced => (_gpuStat & InterlaceBit) != 0;

    /// <summary>Horizontal resolution selected by the display mode: 256, 320, 368, 512 or 640.</summary>
    public int DisplayWidth => (_gpuStat & HRes2Bit) != 0
        ? 368
        : ((_gpuStat & HResLowMask) >> 17) switch
        {
            0 => 256,
            1 => 320,
            2 => 512,
            _ => 640,
        };

    /// <summary>480 lines when the display is interlaced with vertical resolution 480, else 240.</summary>
    public int DisplayHeight => IsInterlaced && (_gpuStat & Vertical480Bit) != 0 ? 480 : 240;

    private long CyclesPerFrame => CpuClockHz / ((_gpuStat & PalBit) != 0 ? 50 : 60);

    public uint ReadGpuStat() => _gpuStat;

    /// <summary>
    /// A write to the GP1 port (0x1F801814). Only the display-mode command (08h) is kept: its bits
    /// 0-5 go to GPUSTAT 17-22, bit 6 to 16 and bit 7 to 14. Other commands are ignored.
    /// </summary>
    internal void WriteGp1(uint value)
    {
        if (value >> 24 != 0x08)
        {
            return;
        }

        var mode = ((value & 0x3F) << 17) | (((value >> 6) & 1) << 16) | (((value >> 7) & 1) << 14);
        _gpuStat = (_gpuStat & ~DisplayModeMask) | mode;
    }

    /// <summary>Moves the vertical-blank schedule past every blank that <paramref name="totalCycles"/> has reached.</summary>
    internal void ProcessVBlanks(long totalCycles)
    {
        while (totalCycles >= NextVBlankCycle)
        {
            NextVBlankCycle += CyclesPerFrame;
        }
    }
}
