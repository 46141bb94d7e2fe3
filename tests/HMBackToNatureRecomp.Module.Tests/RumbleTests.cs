// M9: the rumble observation the module takes at each tick end.
using HMBackToNatureRecomp.Module.Input;
using HMBackToNatureRecomp.Module.Tests.TestSupport;
using reStation.Core.Cpu;
using reStation.Core.Hosting;

namespace HMBackToNatureRecomp.Module.Tests;

public sealed class RumbleTests
{
    [Fact]
    public void TickEnd_ReadsThePort0MotorsAndCountsActiveTicks()
    {
        using var kit = new ModuleTestKit();
        var cpu = kit.Cpu;
        // A host with rumble enabled is needed, otherwise the module's tick-end observation reads
        // the motors as zero.
        var module = kit.Boot(new StandInHost(cpu, kit.GameDataDir) { IsRumbleEnabled = true });
        cpu.Joypad.SetMotorState(0, 0x40, 0xFF);
        // Port 1 gets different motor values, so the sample shows that only port 0 is read.
        cpu.Joypad.SetMotorState(1, 0x11, 0x22);

        module.OnTickEnd(cpu);
        // The first tick with a motor running raises the pulse count to 1.
        Assert.Equal(new Slus01115HapticSample(true, 0x40, 0xFF, 1, false), module.Rumble.Snapshot());

        cpu.Joypad.SetMotorState(0, 0, 0);
        module.OnTickEnd(cpu);
        // With the motors stopped the sample reads zero and the count stays at 1; a count rises
        // only with an active tick.
        Assert.Equal(new Slus01115HapticSample(true, 0, 0, 1, false), module.Rumble.Snapshot());
    }

    [Theory]
    [InlineData(false, false)] // rumble off: motors read zero, nothing counted
    [InlineData(true, true)]   // a render pass inside the tick: the tick is not counted twice
    public void GatedOrRenderPassObservation_DoesNotCount(bool enabled, bool inSubTickRender)
    {
        var cpu = new PsxCpu();
        var rumble = new Slus01115HapticRumbleController();
        cpu.Joypad.SetMotorState(0, 0x40, 0x80);
        // This first, enabled observation counts the one active tick the assertions expect.
        rumble.ObserveTickEnd(cpu, true);
        if (inSubTickRender)
        {
            // Marks a render pass inside the tick, which the second observation must not count
            // again.
            cpu.BeginSubTickFrame();
        }

        var sample = rumble.ObserveTickEnd(cpu, enabled);

        // In both cases the count stays at 1; a disabled controller also reports both motors as
        // zero.
        Assert.Equal(1, sample.PulseCount);
        Assert.Equal(enabled, sample.IsEnabled);
        Assert.Equal(enabled ? (byte)0x40 : (byte)0, sample.SmallMotor);
        Assert.Equal(enabled ? (byte)0x80 : (byte)0, sample.LargeMotor);
    }
}
