// Stand-in for the reSlate runtime's memory bus: the 2 MiB of guest RAM and the notice of guest writes to it.
namespace reStation.Core.Cpu;

public sealed class PsxBus
{
    public const int RamSize = 2 * 1024 * 1024;

    public byte[] Ram { get; } = new byte[RamSize];

    /// <summary>
    /// Raised after a guest write lands in RAM, with the physical RAM offset (0..0x1FFFFF) and the
    /// number of bytes written. Writes made straight into <see cref="Ram"/> raise nothing.
    /// </summary>
    public event Action<uint, uint>? OnRamWriteRange;

    internal void RaiseRamWrite(uint physAddr, uint length) => OnRamWriteRange?.Invoke(physAddr, length);
}
