// Stand-in for the reSlate runtime's CPU and host contracts: the members the game module calls.
namespace reStation.Contracts;

/// <summary>The guest CPU as a hook sees it: registers and guest memory.</summary>
public interface IReStationCpu
{
    uint[] R { get; }
    byte Read8(uint address);
    ushort Read16(uint address);
    uint Read32(uint address);
    void Write16(uint address, ushort value);
    void Write32(uint address, uint value);
}

/// <summary>The guest CPU with run control, cycle counters and sub-tick rendering.</summary>
public interface IReStationCpuEx : IReStationCpu
{
    Span<byte> Ram { get; }
    uint Hi { get; set; }
    uint Lo { get; set; }
    uint Pc { get; set; }
    uint Cop0Sr { get; set; }
    long TotalCycles { get; }
    long SubTickDeadlineCycle { set; }
    long NextEventCycle { set; }
    bool InSubTickRender { get; }
    bool SkipPolygonRasterization { set; }
    bool ShouldUnwind { get; set; }
    bool ExitRequested { get; }
    bool HasCompiledEntry(uint pc);
    void BeginSubTickFrame();
    void RunSlice(uint entryPc, uint stopPc, bool subTickSlice);
    bool TryAdvanceToNextVBlank();
    void Break(uint code);
    void RequestExit();
}

/// <summary>The host that runs a game module.</summary>
public interface IReStationHost
{
    IReStationCpu Cpu { get; }
    string GameDataDirectory { get; }
    void RegisterModule(IRecompModule module);
}

/// <summary>The host's frame pacing and presentation, as the sub-tick hook uses them.</summary>
public interface IReStationHostEx
{
    double TargetFps { get; }
    bool IsFastForwardEnabled { get; }
    bool IsEnhancedFrameRateEnabled { get; }
    bool HasPendingCapture { get; }
    IReadOnlyDictionary<string, string>? ModuleOptions { get; }
    bool IsRumbleEnabled { get; }
    void PresentSubTickFrame();
    void WaitUntilTimestamp(long timestamp);
}
