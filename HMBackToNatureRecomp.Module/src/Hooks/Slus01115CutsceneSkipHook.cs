using HMBackToNatureRecomp.Module.Contracts;
using HMBackToNatureRecomp.Module.Input;
using reStation.Contracts;
using reStation.Core.Cpu;

namespace HMBackToNatureRecomp.Module.Hooks;

/// <summary>
/// Skips title and intro overlays with a START pulse, and event scripts by clearing both script
/// words.
/// </summary>
public sealed class Slus01115CutsceneSkipHook : ISkipCutsceneHook
{
    /// <summary>
    /// Offset of the event-script flags field.
    /// </summary>
    public const uint EventSceneFlagsOffset = 0x04;

    /// <summary>
    /// Offset of the event-script state field.
    /// </summary>
    public const uint EventScriptStateOffset = 280;

    private const ushort PadStart = 0x0008;

    /// <summary>
    /// Counts only successful skips. Reset sets it back to zero.
    /// </summary>
    public int SkippedCount { get; private set; }

    /// <summary>
    /// Reason reported by the last <see cref="TrySkipCutscene(IReStationCpu, IReStationHost)"/> call regardless of outcome.
    /// </summary>
    public string LastOutcomeReason { get; private set; } = string.Empty;

    public void Reset()
    {
        SkippedCount = 0;
        LastOutcomeReason = string.Empty;
    }

    public bool CanSkipCutscene(IReStationCpu cpu, out string reason)
    {
        ArgumentNullException.ThrowIfNull(cpu);

        var overlayId = cpu.Read32(Slus01115ModuleConstants.ActiveOverlayIdAddr);

        // Memory-card (0x07/0x08) and diary (0x10) overlays are never skippable.
        if (overlayId == 0x07 || overlayId == 0x08 || overlayId == 0x10)
        {
            reason = $"protected-diary-memcard-0x{overlayId:X2}";
            return false;
        }

        if (overlayId == Slus01115NativeActionHook.TitleOverlayId)
        {
            var titlePhase = cpu.Read16(Slus01115ModuleConstants.TitlePhaseAddr);
            if (titlePhase == Slus01115NativeActionHook.TitlePhaseMenuSelect)
            {
                // 7 = the interactive title menu, never a skippable cutscene.
                reason = "protected-title-menu-select";
                return false;
            }

            // Phases 0..6 and 29 are skippable. Phase 7 is excluded above, and every other phase
            // is protected.
            if (titlePhase < Slus01115NativeActionHook.TitlePhaseMenuSelect
                || titlePhase == Slus01115NativeActionHook.TitlePhasePressStartAlt)
            {
                // Pre-menu phases (logo intro and Press-Start prompts) are skippable.
                reason = "skippable-title-intro";
                return true;
            }

            reason = $"protected-title-phase-{titlePhase}";
            return false;
        }

        if (overlayId == Slus01115NativeActionHook.SplashOverlayId || overlayId is 0x04 or 0x05)
        {
            reason = $"skippable-intro-overlay-0x{overlayId:X2}";
            return true;
        }

        if (overlayId is 0x02 or 0x06 or 0x0e or 0x0f or 0x13 or 0x14)
        {
            // Either event-script word non-zero means a script is running.
            var sceneFlags = cpu.Read32(Slus01115ModuleConstants.EventScriptCtxAddr + EventSceneFlagsOffset);
            var scriptState = cpu.Read32(Slus01115ModuleConstants.EventScriptCtxAddr + EventScriptStateOffset);
            if (sceneFlags != 0 || scriptState != 0)
            {
                reason = "skippable-event-script";
                return true;
            }

            reason = "protected-free-roam";
            return false;
        }

        reason = $"protected-overlay-0x{overlayId:X2}";
        return false;
    }

    public bool TrySkipCutscene(IReStationCpu cpu, IReStationHost host)
    {
        ArgumentNullException.ThrowIfNull(cpu);
        ArgumentNullException.ThrowIfNull(host);

        if (!CanSkipCutscene(cpu, out var reason))
        {
            LastOutcomeReason = reason;
            return false;
        }

        var overlayId = cpu.Read32(Slus01115ModuleConstants.ActiveOverlayIdAddr);
        if (overlayId == Slus01115NativeActionHook.TitleOverlayId)
        {
            // Only move early phases forward to the Press-Start phase.
            if (cpu.Read16(Slus01115ModuleConstants.TitlePhaseAddr) < Slus01115NativeActionHook.TitlePhasePressStart)
            {
                cpu.Write16(Slus01115ModuleConstants.TitlePhaseAddr, Slus01115NativeActionHook.TitlePhasePressStart);
            }
            InjectStartPulse(cpu);
        }
        else if (overlayId is Slus01115NativeActionHook.SplashOverlayId or 0x04 or 0x05)
        {
            InjectStartPulse(cpu);
        }
        else
        {
            // Clear both event-script words to end the running script.
            cpu.Write32(Slus01115ModuleConstants.EventScriptCtxAddr + EventSceneFlagsOffset, 0x00000000);
            cpu.Write32(Slus01115ModuleConstants.EventScriptCtxAddr + EventScriptStateOffset, 0x00000000);
        }

        SkippedCount++;
        LastOutcomeReason = reason;
        return true;
    }

    /// <summary>
    /// All four axes are centred. With a non-PsxCpu core no pulse is sent, but the skip is still
    /// counted.
    /// </summary>
    private static void InjectStartPulse(IReStationCpu cpu)
    {
        if (cpu is PsxCpu psx)
        {
            var buttons = psx.GetControllerButtons(0);
            psx.SetControllerState(0, (ushort)(buttons | PadStart), 0x80, 0x80, 0x80, 0x80);
        }
    }
}
