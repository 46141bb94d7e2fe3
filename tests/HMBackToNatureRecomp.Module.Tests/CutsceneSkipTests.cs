// M6: the cutscene skip the host reaches through the module's sub-tick hook.
using HMBackToNatureRecomp.Module.Hooks;
using HMBackToNatureRecomp.Module.Tests.TestSupport;
using reStation.Contracts;

namespace HMBackToNatureRecomp.Module.Tests;

public sealed class CutsceneSkipTests
{
    /// <summary>
    /// These are the overlay id, title phase and script source words that the skip hook reads, and
    /// may rewrite, through the CPU.
    /// </summary>
    private const uint OverlayIdAddr = 0x8005E39Cu, TitlePhaseAddr = 0x800C4A24u, ScriptSourceAddr = 0x800A0490u;
    private const ushort Cross = 0x4000, Start = 0x0008;

    [Theory]
    [InlineData(0x0Du, 3, 5u, true, "skippable-title-intro", 6, true)]
    [InlineData(0x0Du, 29, 5u, true, "skippable-title-intro", 29, true)] // the later Press-Start phase is not moved back
    [InlineData(0x0Du, 7, 5u, false, "protected-title-menu-select", 7, false)]
    [InlineData(0x0Du, 8, 5u, false, "protected-title-phase-8", 8, false)]
    [InlineData(0x04u, 0, 5u, true, "skippable-intro-overlay-0x04", 0, true)]
    [InlineData(0x06u, 0, 5u, true, "skippable-event-script", 0, false)] // ends the script instead
    [InlineData(0x06u, 0, 0u, false, "protected-free-roam", 0, false)]
    [InlineData(0x07u, 0, 5u, false, "protected-diary-memcard-0x07", 0, false)]
    [InlineData(0x03u, 0, 5u, false, "protected-overlay-0x03", 0, false)]
    public void Skip_FollowsTheOverlayAndPhase(uint overlay, ushort phase, uint script, bool skipped, string reason, ushort phaseAfter, bool startPulse)
    {
        using var kit = new ModuleTestKit();
        var cpu = kit.Cpu;
        var host = kit.Host();
        var subTick = (Slus01115SubTickHook)kit.Boot(host).SubTickHook;
        cpu.Write32(OverlayIdAddr, overlay);
        cpu.Write16(TitlePhaseAddr, phase);
        cpu.Write32(ScriptSourceAddr, script);
        // Cross is held on pad 0 beforehand, so each row can check whether Start was pulsed on top
        // of it or left off.
        cpu.SetControllerState(0, Cross, 0x80, 0x80, 0x80, 0x80);

        // Hook access goes through ISkipCutsceneHook, the interface the host reaches it by, rather
        // than the concrete sub-tick hook.
        Assert.Equal(skipped, ((ISkipCutsceneHook)subTick).TrySkipCutscene(cpu, host));

        Assert.Equal((reason, skipped ? 1 : 0), (subTick.CutsceneSkipHook.LastOutcomeReason, subTick.CutsceneSkipHook.SkippedCount));
        // Title phase 3 is moved to 6, while phase 29 is left where it is. Protected rows never
        // touch the phase.
        Assert.Equal(phaseAfter, cpu.Read16(TitlePhaseAddr));
        Assert.Equal(startPulse ? Cross | Start : Cross, cpu.GetControllerButtons(0));
        // In these rows only the event-script skip clears the script source word to 0. Every other
        // row keeps the value written above.
        Assert.Equal(reason == "skippable-event-script" ? 0u : script, cpu.Read32(ScriptSourceAddr));
    }
}
