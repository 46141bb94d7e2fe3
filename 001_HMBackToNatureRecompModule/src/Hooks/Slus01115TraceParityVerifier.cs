using System;
using reStation.Contracts;

namespace HMBackToNatureRecomp.Module.Hooks;

/// <summary>
/// Checks guest RAM state against the expected state for each traced scene.
/// </summary>
public static class Slus01115TraceParityVerifier
{
    private const uint ActiveOverlayIdAddr = 0x8005_E39C;
    private const uint SubmodeStateAddr = 0x8007_0CC0;
    private const uint CoreEngineFlags0Addr = 0x8006_C844;
    private const uint TitleLoopPhaseAddr = 0x800C_4A24;
    private const uint EventScriptStateAddr = 0x800A_0490;
    private const uint EvaluationOverlayFlagsMask = 0x1800_0000U;
    private const uint TitleOverlayId = 13;
    private const uint FarmhouseInteriorOverlayId = 14;
    private const uint OutdoorMainOverlayId = 2;
    private const uint OutdoorAltOverlayId = 6;
    private const uint MorningOverlayId = 19;
    private const uint PostIntroOverlayId = 20;
    private const uint FestivalCreditsOverlayId = 16;
    private const uint EndingOverlayId = 4;
    private const uint EventScriptStateOffset = 280;
    private const ushort TitlePhaseMin = 2;
    private const ushort TitlePhaseMax = 29;

    public static Slus01115TraceCheckResult VerifyScene(IReStationCpu cpu, Slus01115TraceSceneId scene)
    {
        ArgumentNullException.ThrowIfNull(cpu);

        var overlayId = cpu.Read32(ActiveOverlayIdAddr);
        var submode = cpu.Read32(SubmodeStateAddr);
        var flags0 = cpu.Read32(CoreEngineFlags0Addr);
        // The title phase is a 16-bit value.
        var titlePhase = cpu.Read16(TitleLoopPhaseAddr);
        var scriptState = cpu.Read32(EventScriptStateAddr);

        // An unknown scene always fails parity.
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

        // For example: "TitleScreen: parity=OK (ov=0x0D, submode=0, flags0=0x00000000,
        // titlePhase=5, script=0)".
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
