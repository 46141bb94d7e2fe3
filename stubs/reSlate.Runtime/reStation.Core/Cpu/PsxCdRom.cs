// Stand-in for the reSlate runtime's CD-ROM drive: its streaming telemetry. It reads no sectors.
namespace reStation.Core.Cpu;

public sealed class PsxCdRom
{
    /// <summary>XA audio sectors handed to the sound unit; the host sets it, since this stand-in streams nothing.</summary>
    public long XaSectorsDelivered { get; set; }
}
