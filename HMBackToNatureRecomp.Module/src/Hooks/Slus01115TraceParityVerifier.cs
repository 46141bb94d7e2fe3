/*
 * Reads five guest values (active overlay ID, submode, an engine flags word, the title loop phase
 * and an event-script state word) and tests them against a fixed rule for the requested scene. The
 * verdict and the raw values are returned as a Slus01115TraceCheckResult, together with a one-line
 * summary for logs. Any scene ID without a rule fails.
 */
using System;
using HMBackToNatureRecomp.Module.Contracts;
using reStation.Contracts;

namespace HMBackToNatureRecomp.Module.Hooks;

/// <summary>
/// Checks guest RAM state against the expected state for each traced scene.
/// </summary>
public static class Slus01115TraceParityVerifier
{
    private const uint ActiveOverlayIdAddr = Slus01115ModuleConstants.ActiveOverlayIdAddr;
    private const uint SubmodeStateAddr = Slus01115ModuleConstants.SubmodeStateAddr;
    private const uint CoreEngineFlags0Addr = Slus01115ModuleConstants.CoreEngineFlags0Addr;
    private const uint TitleLoopPhaseAddr = Slus01115ModuleConstants.TitlePhaseAddr;
    /// <summary>
    /// The script state is the 32-bit word 280 bytes into the event script context.
    /// </summary>
    private const uint EventScriptStateAddr = Slus01115ModuleConstants.EventScriptCtxAddr + EventScriptStateOffset;
    private const uint EvaluationOverlayFlagsMask = Slus01115ModuleConstants.CoreEngineUiModalMask;
    private const uint TitleOverlayId = 13;
    private const uint FarmhouseInteriorOverlayId = 14;
    private const uint OutdoorMainOverlayId = 2;
    private const uint OutdoorAltOverlayId = 6;
    private const uint MorningOverlayId = 19;
    private const uint PostIntroOverlayId = 20;
    private const uint FestivalCreditsOverlayId = 16;
    private const uint EndingOverlayId = 4;
    private const uint EventScriptStateOffset = 280;
    /// <summary>
    /// The title phase is read as 16 bits and must lie within 2 to 29 inclusive.
    /// </summary>
    private const ushort TitlePhaseMin = 2;
    private const ushort TitlePhaseMax = 29;

    public static Slus01115TraceCheckResult VerifyScene(IReStationCpu cpu, Slus01115TraceSceneId scene)
    {
        ArgumentNullException.ThrowIfNull(cpu);

        // All five values are read for every scene, so the summary always shows the same fields.
        var overlayId = cpu.Read32(ActiveOverlayIdAddr);
        var submode = cpu.Read32(SubmodeStateAddr);
        var flags0 = cpu.Read32(CoreEngineFlags0Addr);
        var titlePhase = cpu.Read16(TitleLoopPhaseAddr);
        var scriptState = cpu.Read32(EventScriptStateAddr);

        // Farmhouse and outdoor scenes also require submode 0, 2 or 4. The evaluation scene passes
        // on any of its four overlays when a script state is set or when no UI modal flag bit is
        // set.
        var isParityValid = scene switch
        {
            Slus01115TraceSceneId.TitleScreen =>
                overlayId == TitleOverlayId && titlePhase >= TitlePhaseMin && titlePhase <= TitlePhaseMax,
            Slus01115TraceSceneId.FarmhouseInterior =>
                overlayId == FarmhouseInteriorOverlayId && submode is 0 or 2 or 4,
            Slus01115TraceSceneId.OutdoorFarmFreeRoam =>
                overlayId is OutdoorMainOverlayId or OutdoorAltOverlayId
                    or MorningOverlayId or PostIntroOverlayId
                    && submode is 0 or 2 or 4,
            Slus01115TraceSceneId.Year3EvaluationAndCredits =>
                overlayId is FestivalCreditsOverlayId or PostIntroOverlayId or EndingOverlayId or OutdoorMainOverlayId
                && (scriptState != 0 || (flags0 & EvaluationOverlayFlagsMask) == 0),
            _ => false
        };

        // For example: "TitleScreen: parity=OK (ov=0x0D, submode=…, flags0=…, titlePhase=5,
        // script=0)".
        var summary =
            $"{scene}: parity={(isParityValid ? "OK" : "MISMATCH")} " +
            $"(ov=0x{overlayId:X2}, submode={submode}, flags0=0x{flags0:X8}, titlePhase={titlePhase}, script={scriptState})";

        return new Slus01115TraceCheckResult(
            Scene: scene,
            IsParityValid: isParityValid,
            ActiveOverlayId: overlayId,
            SubmodeState: submode,
            CoreEngineFlags0: flags0,
            Summary: summary);
    }
}
