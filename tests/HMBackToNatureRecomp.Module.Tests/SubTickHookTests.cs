// M5: the sub-tick frame hook the module hands the host — eligibility, interpolated replay with RAM
// guard and restore, intercepted VSync wait and sync calls, assert stub fail-fast.
using HMBackToNatureRecomp.Module.Contracts;
using HMBackToNatureRecomp.Module.Hooks;
using HMBackToNatureRecomp.Module.Overlays;
using HMBackToNatureRecomp.Module.Tests.TestSupport;
using reStation.Contracts;
using reStation.Core.Cpu;
using reStation.Core.Hosting;
using Hook = HMBackToNatureRecomp.Module.Hooks.Slus01115SubTickHook;

namespace HMBackToNatureRecomp.Module.Tests;

/// <summary>
/// Each test drives the sub-tick hook through the host-facing calls (TryInterceptCall,
/// TryInterceptSubTickCall, OnAfterCall, IsSubTickAllowed) and checks the guest CPU, RAM and host
/// counters afterwards.
/// </summary>
public sealed class SubTickHookTests
{
    /// <summary>
    /// The overlay id word gets 0x06 in BootForReplay so a gameplay overlay is active; FarmerXAddr
    /// is just a RAM word the scripted draw reads back, showing that entity data is blended as well
    /// as the camera.
    /// </summary>
    private const uint OverlayIdAddr = 0x8005E39Cu, CameraAddr = Hook.CameraIsoStateAddr, FarmerXAddr = 0x80071B00u;
    /// <summary>
    /// StackPointer goes into r29, the MIPS stack pointer; StackScratch lies 0x100 below it, inside
    /// the stack window, so a draw body may write there without counting as a violation.
    /// </summary>
    private const uint StackPointer = 0x801FFF00u, StackScratch = 0x801FFE00u;

    /// <summary>Boots the module at 120 fps over a 60 Hz game, in the field overlay, with live replay on.</summary>
    private static (Hook Hook, StandInHost Host) BootForReplay(ModuleTestKit kit, Action<PsxCpu> drawBody)
    {
        var host = kit.Host(enhancedFps: true, targetFps: 120);
        // SubTickHook is exposed through an interface, so the cast is needed to reach the replay
        // switches and SubTickEntryPc.
        var hook = (Hook)kit.Boot(host).SubTickHook;
        hook.EnableLiveSubTickExecution = true;
        hook.DeterministicPacing = true;
        // The scripted module's text start is the sub-tick entry PC, so when the hook replays a
        // sub-frame the host runs the test's drawBody as that compiled function.
        host.RegisterModule(new ScriptedModule(hook.SubTickEntryPc, drawBody));
        kit.Cpu.Write32(OverlayIdAddr, 0x06);
        kit.Cpu.R[29] = StackPointer;
        return (hook, host);
    }

    [Fact]
    public void Replay_PresentsInterpolatedSubFrames_ThenRestoresRamAndRegisters()
    {
        using var kit = new ModuleTestKit();
        var cpu = kit.Cpu;
        var seen = new List<(uint Camera, uint FarmerX, uint Stack, bool SyncClaimed)>();
        // The lambda captures hook before it is assigned; that is fine because the body only runs
        // later, inside TryInterceptCall.
        Hook hook = null!;
        (hook, var host) = BootForReplay(kit, c =>
        {
            // v0 is preset to 7 so `claimed` is true only if the intercepted sync call both
            // returns true and zeroes v0.
            c.R[2] = 7;
            var claimed = hook.TryInterceptSubTickCall(c, Hook.HmWaitVsyncAndCdSyncPc) && c.R[2] == 0;
            seen.Add((c.Read32(CameraAddr), c.Read32(FarmerXAddr), c.Read32(StackScratch), claimed));
            // Because the stack is restored between sub-frames, the second sub-frame still reads 0
            // here, as the expected tuples show.
            c.Write32(StackScratch, 0xDEADBEEF); // a transient stack write is allowed, and undone after each sub-frame
            c.R[16] = 0x1234;
        });

        cpu.Write32(CameraAddr, 100);
        cpu.Write32(FarmerXAddr, 200);
        // With no previous frame there is nothing to interpolate from, so no sub-frame runs.
        Assert.False(hook.TryInterceptCall(cpu, hook.SubTickEntryPc)); // first frame only seeds the history
        Assert.Empty(seen);

        cpu.Write32(CameraAddr, 110);
        cpu.Write32(FarmerXAddr, 204);
        Assert.False(hook.TryInterceptCall(cpu, hook.SubTickEntryPc)); // the retail draw still runs

        // Traced: camera 100→110 gives 105 at the half step and farmer 200→204 gives 202; the last
        // sub-frame shows the current values 110 and 204. At 120 fps over 60 Hz there are two
        // sub-frames per tick.
        Assert.Equal(new[] { (105u, 202u, 0u, true), (110u, 204u, 0u, true) }, seen);
        Assert.Equal(2, host.PresentedSubTickFrames);
        Assert.Equal(0u, cpu.Read32(StackScratch));
        Assert.Equal(0u, cpu.R[16]);
        Assert.Equal(110u, cpu.Read32(CameraAddr));
        // After a successful replay, rasterization stays skipped until OnAfterCall for the same
        // entry PC clears it.
        Assert.True(cpu.SkipPolygonRasterization);
        hook.OnAfterCall(cpu, hook.SubTickEntryPc);
        Assert.False(cpu.SkipPolygonRasterization);
        Assert.False(hook.TryInterceptSubTickCall(cpu, Hook.HmWaitVsyncAndCdSyncPc)); // outside a replay nothing is claimed
    }

    [Theory]
    [InlineData(false)] // a write outside the stack window is a violation: the sub-frame unwinds
    [InlineData(true)] // a slice that throws
    public void Replay_ThatViolatesOrFails_PresentsNothing_AndLeavesGuestStateAsBefore(bool throwInSlice)
    {
        using var kit = new ModuleTestKit();
        var cpu = kit.Cpu;
        var (hook, host) = BootForReplay(kit, c =>
        {
            c.R[16] = 0x1234;
            // Without the throw, the write lands at 0x80050000, outside the stack window, which
            // counts as a violation. With the throw, it goes to the allowed stack scratch so that
            // only the exception matters.
            c.Write32(throwInSlice ? StackScratch : 0x80050000u, 0xDEADBEEF);
            if (throwInSlice)
                throw new InvalidOperationException("draw failed");
        });
        cpu.Write32(CameraAddr, 100);
        // This first call only seeds the history, so the second call is the one that replays.
        hook.TryInterceptCall(cpu, hook.SubTickEntryPc);
        cpu.Write32(CameraAddr, 110);

        if (throwInSlice)
            Assert.Throws<InvalidOperationException>(() => hook.TryInterceptCall(cpu, hook.SubTickEntryPc));
        else
            Assert.False(hook.TryInterceptCall(cpu, hook.SubTickEntryPc));

        // Whether it failed by violation or by exception, no sub-frame reaches the host.
        Assert.Equal(0, host.PresentedSubTickFrames);
        Assert.Equal(0u, cpu.Read32(throwInSlice ? StackScratch : 0x80050000u));
        Assert.Equal(0u, cpu.R[16]);
        Assert.Equal(110u, cpu.Read32(CameraAddr));
        // Unlike the successful path, a failed replay leaves polygon rasterization enabled.
        Assert.False(cpu.SkipPolygonRasterization);
        // Two violations are recorded, one for each sub-frame the body ran in, even though none
        // was presented. A thrown exception records none.
        Assert.Equal(throwInSlice ? 0 : 2, hook.SubTickRamWriteViolationCount);
        Assert.Equal(throwInSlice ? 0u : 0x80050000u, hook.LastViolationGuestAddress);
    }

    [Fact]
    public void Replay_BlendsLiveEntities_SnapsSpawnsAndTeleports_AndSkipsAFrameWhoseCameraJumped()
    {
        using var kit = new ModuleTestKit();
        var cpu = kit.Cpu;
        // Each slot is 180 bytes long. Its 16-bit flags word sits at offset 0 and a 32-bit
        // position at +48; a nonzero flag marks the slot live.
        const uint coop = 0x800742ECu, stride = 180, pos = 48; // coop animal slots: flags word, position at +48
        var seen = new List<uint[]>();
        var (hook, _) = BootForReplay(kit, c => seen.Add([c.Read32(CameraAddr), c.Read32(coop + pos), c.Read32(coop + stride + pos), c.Read32(coop + 2 * stride + pos)]));
        void Frame(uint camera, uint x0, uint x1, uint x2, ushort flags1)
        {
            cpu.Write32(CameraAddr, camera);
            cpu.Write16(coop, 1);
            cpu.Write16(coop + stride, flags1);
            cpu.Write16(coop + 2 * stride, 1);
            cpu.Write32(coop + pos, x0);
            cpu.Write32(coop + stride + pos, x1);
            cpu.Write32(coop + 2 * stride + pos, x2);
            hook.TryInterceptCall(cpu, hook.SubTickEntryPc);
        }

        Frame(100, 100, 100, 100, flags1: 0);
        // The camera jumps from 100 to 0x30000, so that frame is skipped and becomes the new
        // history base.
        Frame(0x30000, 110, 110, 110, flags1: 0); // camera teleport: no replay, history restarts here
        Assert.Empty(seen);
        Frame(0x30010, 120, 300, 0x30000, flags1: 1); // slot 1 spawns, slot 2 teleports
        // Traced: camera 0x30000→0x30010 gives 0x30008 and slot 0 goes 110→120 to give 115. Slot 1
        // was not live last frame, so it snaps to 300. Slot 2 jumps 110→0x30000 and also snaps.
        Assert.Equal(new uint[] { 0x30008, 115, 300, 0x30000 }, seen[0]);
    }

    [Theory]
    [InlineData("none", true, 4, "")]
    [InlineData("noHost", false, 1, "no-host")]
    [InlineData("fastForward", false, 1, "fast-forward")]
    [InlineData("enhancedOff", false, 1, "enhanced-fps-disabled")]
    [InlineData("capture", false, 1, "capture-pending")]
    [InlineData("480i", false, 1, "480i-interlace")]
    [InlineData("fade", false, 1, "fade-transition")]
    [InlineData("bootOverlay", false, 1, "non-gameplay-overlay-0x00")] // the splash is no gameplay overlay
    [InlineData("slotAOverlay", false, 1, "non-gameplay-overlay-0x05")]
    [InlineData("areaLoading", false, 1, "area-loading")]
    [InlineData("dialogue", false, 1, "modal-or-dialogue")]
    [InlineData("nativeRate", false, 1, "native-rate")]
    public void Eligibility_GivesTheFirstFailingReason(string blocker, bool allowed, int subFrames, string reason)
    {
        var cpu = new PsxCpu();
        var host = new StandInHost(cpu, Path.GetTempPath())
        {
            TargetFps = blocker == "nativeRate" ? 30 : 120,
            IsFastForwardEnabled = blocker == "fastForward",
            IsEnhancedFrameRateEnabled = blocker is not ("enhancedOff" or "fastForward"),
            HasPendingCapture = blocker == "capture",
        };
        var tracker = new DualSlotOverlayTracker();
        cpu.Write32(OverlayIdAddr, 0x06u);
        // The stride word read through gp (2) takes precedence over the static stride (1). That
        // makes a 30 Hz game, so 120 fps gives 4 sub-frames, while a 30 fps target stays at the
        // native rate.
        cpu.R[28] = 0x80001000u; // the stride byte at gp wins over the static one: 2, a 30 Hz game
        cpu.Write32(0x80001000u, 2);
        cpu.Write32(Slus01115ModuleConstants.VSyncStrideAddr, 1);
        switch (blocker)
        {
            case "480i": cpu.Write32(0x1F801814u, 0x08000024u); break; // GP1 display mode: interlaced, 480 lines
            case "fade": cpu.Write32(Hook.FadeStateAddr, 1); break;
            case "bootOverlay": cpu.Write32(OverlayIdAddr, 0); break;
            // Activating this overlay in the tracker blocks the hook, and the reason names overlay
            // 0x05.
            case "slotAOverlay": tracker.ActivateOverlay(2); break;
            case "areaLoading": cpu.Write32(0x80070CC0u, 1); break;
            case "dialogue": cpu.Write32(0x8006C904u, 1); break;
        }

        // A null host is the first blocker the eligibility check reports, as "no-host".
        var hook = new Hook(blocker == "noHost" ? null : host, overlayTracker: tracker);
        Assert.Equal(allowed, hook.IsSubTickAllowed(cpu, out var actualReason, out var actualSubFrames));
        // Blocked cases report one sub-frame, and the stride of 2 is recorded in every case, the
        // no-host case included.
        Assert.Equal((reason, subFrames, (byte)2), (actualReason, actualSubFrames, hook.LastObservedVSyncStride));
    }

    [Theory]
    [InlineData(5u, 5u, false, false, true, true)] // target reached: return to the caller
    [InlineData(5u, 5u, true, false, true, false)] // reached, but an unwind is pending: stay on the wait
    [InlineData(4u, 5u, false, false, false, false)] // the counter does not move: the guest's own wait runs
    [InlineData(5u, 5u, false, true, false, false)] // inside a replay the retail patch stays out
    public void VSyncWait_IsInterceptedOnlyOnTheRetailPath(uint counter, uint target, bool unwind, bool inReplay, bool intercepted, bool returned)
    {
        using var kit = new ModuleTestKit();
        var cpu = kit.Cpu;
        var hook = kit.Boot(kit.Host());
        cpu.Write32(Hook.VSyncCounterAddr, counter);
        // The counter comes from a fixed RAM word, a0 holds the target count and ra is where a
        // completed wait returns.
        cpu.R[4] = target;
        cpu.R[31] = 0x80012345u;
        cpu.ShouldUnwind = unwind;
        // BeginSubTickFrame marks the CPU as inside a replay, which keeps this retail-path patch
        // from intercepting.
        if (inReplay)
            cpu.BeginSubTickFrame();

        Assert.Equal(intercepted, ((IGameFramePatch)hook.SubTickHook).TryInterceptCall(cpu, Hook.VSyncWaitPc));
        if (intercepted)
            Assert.Equal(returned ? 0x80012345u : Hook.VSyncWaitPc, cpu.Pc);
    }

    [Theory]
    [InlineData(false)] // the module's own hook: counted, and the guest's stub runs
    [InlineData(true)] // bring-up fail-fast: break, exit requested
    public void AssertStub_IsCounted_AndFailsFastOnlyInBringUp(bool failFast)
    {
        using var kit = new ModuleTestKit();
        var cpu = kit.Cpu;
        // The fail-fast hook is built directly with no host; the other case uses the hook the
        // booted module hands out.
        var hook = failFast ? new Hook(jitBringupFailFast: true) : (Hook)kit.Boot(kit.Host()).SubTickHook;
        cpu.R[31] = 0x80020010u;

        Assert.Equal(failFast, hook.TryInterceptCall(cpu, Hook.SysAssertFailPc));
        // Both modes count the hit and record ra as the caller PC.
        Assert.Equal((1L, 0x80020010u), (hook.AssertHitCount, hook.LastAssertCallerPc));
        Assert.Equal(failFast, cpu.ExitRequested);
        Assert.Equal(failFast, cpu.ShouldUnwind);
        // Only the fail-fast path sets v0 to 1, together with an exit request and an unwind.
        Assert.Equal(failFast ? 1u : 0u, cpu.R[2]);
    }
}
