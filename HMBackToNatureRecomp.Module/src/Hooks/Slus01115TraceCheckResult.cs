namespace HMBackToNatureRecomp.Module.Hooks;

/// <summary>Result of a per-scene trace parity check.</summary>
public sealed record Slus01115TraceCheckResult(
    Slus01115TraceSceneId Scene,
    bool IsParityValid,
    uint ActiveOverlayId,
    uint SubmodeState,
    uint CoreEngineFlags0,
    string Summary);
