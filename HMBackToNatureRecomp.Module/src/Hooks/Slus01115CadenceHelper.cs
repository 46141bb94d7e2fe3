using HMBackToNatureRecomp.Module.Contracts;
using HMBackToNatureRecomp.Module.Overlays;
using HMBackToNatureRecomp.Module.Video;
using reStation.Contracts;

namespace HMBackToNatureRecomp.Module.Hooks;

/// <summary>
/// Eligibility and sub-frame-count policy for the gameplay cadence outputs. The host offers
/// sub-frame ticking; this policy decides when it applies and how many sub-frames to run.
/// </summary>
internal static class Slus01115CadenceHelper
{
    /// <summary>
    /// Full cadence-eligibility evaluation. Resolves the observed VSync stride and the
    /// sub-frame count.
    /// </summary>
    internal static bool EvaluateEligibility(
        IReStationCpu cpu,
        IReStationHostEx? host,
        IsometricVramGuard vramGuard,
        DualSlotOverlayTracker? overlayTracker,
        int maxSubFramesPerTick,
        out byte observedStride,
        out string disableReason,
        out int subFrames)
    {
        // The stride is read before any gate, so it is reported even when the result is false. Any
        // false result leaves subFrames at 1.
        subFrames = 1;
        observedStride = ReadVSyncStride(cpu);

        if (!IsHostEligible(host, out disableReason))
        {
            return false;
        }

        // 480i interlace suppression: re-evaluate the frame-type flag here as well, keyed off
        // the same viewport-policy gate.
        vramGuard.UpdateFromCpu(cpu);
        // UpdateFromCpu must run first so Is480i reflects the current frame.
        if (vramGuard.ViewportPolicy.ShouldSuppress480iSmoothing && vramGuard.Is480i)
        {
            disableReason = "480i-interlace";
            return false;
        }

        if (IsNonGameplayOrTransition(cpu, overlayTracker, out disableReason))
        {
            return false;
        }

        // Sub-frame count: target frame rate over the simulated rate (60 Hz divided by the
        // VSync stride), capped by the per-tick sub-frame budget.
        var simulatedRate = 60d / Math.Clamp((int)observedStride, 1, 6);
        var rawSubFrames = Math.Max(1, maxSubFramesPerTick);
        // A TargetFps of zero or below uses the whole budget. A budget below 1 counts as 1, which
        // always ends in native-rate.
        var headroomSubFrames = host.TargetFps <= 0
            ? rawSubFrames
            : (int)Math.Round(host.TargetFps / simulatedRate, MidpointRounding.AwayFromZero);
        subFrames = Math.Clamp(headroomSubFrames, 1, rawSubFrames);

        if (subFrames <= 1)
        {
            disableReason = "native-rate";
            return false;
        }

        disableReason = string.Empty;
        return true;
    }

    /// <summary>VSync stride byte governing the native simulation cadence.</summary>
    internal static byte ReadVSyncStride(IReStationCpu cpu)
    {
        // Prefer the byte addressed by the gp register when it points into main RAM;
        // fall back to the static stride byte.
        var gpAddress = cpu.R[28];
        // The range covers the 2 MB window at 0x80000000.
        if (gpAddress >= 0x80000000u && gpAddress < 0x80200000u)
        {
            return cpu.Read8(gpAddress);
        }
        return cpu.Read8(Slus01115ModuleConstants.VSyncStrideAddr);
    }

    internal static bool IsHostEligible(IReStationHostEx? host, out string reason)
    {
        // The first failing check, in this order, is the reported reason.
        reason = host is null
            ? "no-host"
            : host.IsFastForwardEnabled
                ? "fast-forward"
                : !host.IsEnhancedFrameRateEnabled
                    ? "enhanced-fps-disabled"
                    : host.HasPendingCapture
                        ? "capture-pending"
                        : string.Empty;
        return reason.Length == 0;
    }

    /// <summary>
    /// True while the game is fading, outside a gameplay overlay, changing area, or in a
    /// modal/dialogue/event state that must not be sub-stepped.
    /// </summary>
    internal static bool IsNonGameplayOrTransition(
        IReStationCpu cpu,
        DualSlotOverlayTracker? overlayTracker,
        out string reason)
    {
        // Active fade.
        if (cpu.Read32(Slus01115SubTickHook.FadeStateAddr) != 0)
        {
            reason = "fade-transition";
            return true;
        }

        // Only the gameplay overlay classes are eligible.
        var overlayClass = cpu.Read32(Slus01115ModuleConstants.ActiveOverlayIdAddr);
        // This list matches the overlays CanSkipCutscene treats as event-script capable.
        var gameplayClass = overlayClass is 0x02 or 0x06 or 0x0E or 0x0F or 0x13 or 0x14;
        if (!gameplayClass)
        {
            reason = $"non-gameplay-overlay-0x{overlayClass:X2}";
            return true;
        }

        // Map change / field transition flag.
        if (cpu.Read32(Slus01115ModuleConstants.SubmodeStateAddr) == 1)
        {
            reason = "area-loading";
            return true;
        }

        // The tracked slot-A overlay must be the field overlay.
        var slotASpec = overlayTracker?.ActiveSlotASpec;
        // With no tracker, or no slot-A spec, this check is skipped.
        if (slotASpec is not null && slotASpec.OverlayId != 0x06)
        {
            reason = $"non-gameplay-overlay-0x{slotASpec.OverlayId:X2}";
            return true;
        }

        // Field control, run flags, dialogue and event-script state.
        if (cpu.Read8(Slus01115ModuleConstants.DialogueActiveAddr) != 0
            || (cpu.Read32(Slus01115ModuleConstants.CoreEngineFlags0Addr) & Slus01115ModuleConstants.CoreEngineUiModalMask) != 0
            || cpu.Read16(Slus01115ModuleConstants.Part11MapUiModalAddr) != 0
            || cpu.Read32(Slus01115ModuleConstants.Part11UiMenuModeAddr) != 0
            || cpu.Read32(Slus01115ModuleConstants.Part11UiStateAddr) != 0)
        {
            reason = "modal-or-dialogue";
            return true;
        }

        reason = string.Empty;
        return false;
    }
}
