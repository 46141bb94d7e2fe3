// Stand-in for the reSlate runtime's module contracts: the interfaces a game module implements
// and the host calls. Only the members the module's classes already have and a host calls.
namespace reStation.Contracts;

/// <summary>A compiled (AOT) guest module that the host runs for pcs inside its TEXT range.</summary>
public interface IRecompModule
{
    int ExeId { get; }
    uint TextStart { get; }
    bool TryExecuteFunction(IReStationCpu cpu, uint pc);
}

/// <summary>A compiled overlay: a module whose TEXT is loaded over a slot at run time.</summary>
public interface IOverlayRecompModule : IRecompModule
{
    string ExeName { get; }
    uint TextEnd { get; }
}

/// <summary>An overlay whose TEXT identity and content were verified before registration.</summary>
public interface ITextScopedOverlayRecompModule : IOverlayRecompModule
{
}

/// <summary>Replays a frame's draw entry several times per guest frame.</summary>
public interface ISubTickFrameHook
{
    uint SubTickEntryPc { get; }
    bool IsSubTickAllowed(IReStationCpu cpu, out string reason, out int subFrames);
    bool TryInterceptSubTickCall(IReStationCpuEx cpu, uint canonPc);
}

/// <summary>Intercepts guest calls on the retail frame path.</summary>
public interface IGameFramePatch
{
    bool TryInterceptCall(IReStationCpu cpu, uint canonPc);
    void OnAfterCall(IReStationCpuEx cpu, uint canonPc);
}

public interface ISkipCutsceneHook
{
    bool TrySkipCutscene(IReStationCpu cpu, IReStationHost host);
}

/// <summary>Turns the host's native (modern) input actions into guest pad state.</summary>
public interface INativeGameActionHook
{
    void ApplyNativeActions(
        IReStationCpuEx cpu,
        ReadOnlySpan<string> activeActions,
        ReadOnlySpan<string> pressedActions,
        in NativeGameActionContext context,
        bool gameplayActive,
        out bool releaseMouseCapture);
}

public interface IModuleInputProfileProvider
{
    string ProfileDisplayName { get; }
    IReadOnlyList<GameActionDescriptor> ModernActions { get; }
    IReadOnlyList<GameControlOptionDescriptor> ControlOptions { get; }
    bool IsGameplayContextActive(IReStationCpu cpu);
}

public interface IRecompWidescreenProvider
{
    bool IsActiveTrueWidescreenSupported(IReStationCpu cpu);
}

/// <summary>
/// A game module that the host loads by <see cref="ReStationModuleManifest.ModuleTypeName"/>: the
/// host boots it, takes its hooks, steps it at each tick end and keeps its quick-save chunks.
/// </summary>
public interface IReStationGameModule
{
    ReStationModuleManifest Manifest { get; }
    void Boot(IReStationHost host);
    IModuleInputProfileProvider InputProfile { get; }
    INativeGameActionHook NativeActionHook { get; }
    ISubTickFrameHook SubTickHook { get; }
    IRecompWidescreenProvider WidescreenProvider { get; }
    void OnTickEnd(IReStationCpu cpu);
    IReadOnlyDictionary<string, byte[]> CreateQuickSaveChunks();
    bool TryRestoreQuickSaveChunks(IReadOnlyDictionary<string, byte[]> chunks, out string error);
}
