// Companion compiled modules for the module tests (M3): residents, known and unknown overlays, a duplicate.
using reStation.Contracts;

namespace HMBackToNatureRecomp.Generated;

public class CompiledModule(int exeId, uint textStart) : IRecompModule
{
    public CompiledModule() : this(0, 0x80011270u) { }
    public int ExeId => exeId;
    public uint TextStart => textStart;
    public bool TryExecuteFunction(IReStationCpu cpu, uint pc) => true;
}

public sealed class CompiledOverlay(int exeId, uint textStart, uint textEnd) : CompiledModule(exeId, textStart), IOverlayRecompModule
{
    public string ExeName => $"OVL_{ExeId}";
    public uint TextEnd => textEnd;
}

public static class GeneratedModules
{
    /// <summary>
    /// Instantiation order: an unknown overlay, the part-11 overlay twice, two residents sharing an
    /// ExeId, an overlay claiming the resident's ExeId and TextStart, the part-10 overlay.
    /// </summary>
    public static IReadOnlyList<IRecompModule> CreateAllModules() =>
    [
        new CompiledOverlay(99, 0x800C0000u, 0x800C1000u),
        new CompiledOverlay(3, 0x800BBC34u, 0x80121780u),
        new CompiledOverlay(3, 0x800BBC34u, 0x80121780u),
        new CompiledModule(0, 0x80020000u),
        new CompiledModule(0, 0x80011270u),
        new CompiledOverlay(0, 0x80011270u, 0x80011280u),
        new CompiledOverlay(2, 0x800B889Cu, 0x800BB7BCu),
    ];
}
