// M1: the module's start as the runtime joins it — manifest, boot, hooks handed to the host.
using System.Text.Json;
using HMBackToNatureRecomp.Module.Contracts;
using HMBackToNatureRecomp.Module.Hooks;
using HMBackToNatureRecomp.Module.Input;
using HMBackToNatureRecomp.Module.Tests.TestSupport;
using reStation.Contracts;
using reStation.Core.Cpu;

namespace HMBackToNatureRecomp.Module.Tests;

public sealed class ModuleStartTests
{
    [Fact]
    public void Start_IsCreatedByTypeName_BootsOnTheHost_AndHandsOverJoinedHooks()
    {
        using var kit = new ModuleTestKit();
        var manifest = Slus01115ModuleConstants.CreateDefaultManifest();
        var entry = typeof(Slus01115ModuleConstants).Assembly;
        // The manifest's entry assembly must be the file name of the assembly that holds the
        // module constants.
        Assert.Equal(manifest.EntryAssembly, Path.GetFileName(entry.Location));
        // The shipped package manifest holds the same values as the module's own.
        var shipped = ReStationModuleManifest.LoadFromFile(Path.Combine(AppContext.BaseDirectory, ReStationModuleManifest.FileName));
        // Serializing both manifests with the same options compares every field in one assertion.
        Assert.Equal(JsonSerializer.Serialize(manifest, ReStationModuleManifest.JsonOptions),
            JsonSerializer.Serialize(shipped, ReStationModuleManifest.JsonOptions));

        // The module is created as a loader would create it, from the manifest's type name and a
        // parameterless constructor; throwOnError makes a wrong name fail here instead of giving
        // null.
        var module = (IReStationGameModule)Activator.CreateInstance(entry.GetType(manifest.ModuleTypeName, throwOnError: true)!)!;
        module.Boot(kit.Host());

        // These log lines come from booting against the test kit, where no boot media is staged.
        Assert.Contains("[MEDIA] Boot media 'SLUS_011.15' not staged", kit.Log);
        Assert.Contains("[AOT] 6 compiled module(s) registered.", kit.Log);
        Assert.Contains("[READY] notPureStatic (tier=aot, bins=3/14, jit=0, ir=0, interp=0, missing=11)", kit.Log);

        Assert.Same(Slus01115InputProfile.Instance, module.InputProfile);
        var subTick = Assert.IsType<Slus01115SubTickHook>(module.SubTickHook);
        Assert.IsAssignableFrom<ISkipCutsceneHook>(subTick);
        // The sub-tick hook's VRAM guard is the same instance the module exposes as its widescreen
        // provider.
        Assert.Same(module.WidescreenProvider, subTick.VramGuard);

        // The native hook's pending pad override reaches the pad at the frame's poll call, once.
        module.NativeActionHook.ApplyNativeActions(kit.Cpu, ["sprint"], [], new NativeGameActionContext(0, 0, 0, 0, null, null, 0, 0, false), true, out _);
        kit.Cpu.SetControllerState(0, 0, 0x80, 0x80, 0x80, 0x80);
        // The first poll-call interception returns false, yet it still writes the queued override
        // over the neutral pad state just set.
        Assert.False(subTick.TryInterceptCall(kit.Cpu, Slus01115SubTickHook.HmFrameSyncAndPollPc));
        Assert.Equal(0x2000, kit.Cpu.GetControllerButtons(0));
        // After the pad is reset and polled again, no buttons are set, so the override was used up
        // by the first poll.
        kit.Cpu.SetControllerState(0, 0, 0x80, 0x80, 0x80, 0x80);
        subTick.TryInterceptCall(kit.Cpu, Slus01115SubTickHook.HmFrameSyncAndPollPc);
        Assert.Equal(0, kit.Cpu.GetControllerButtons(0));
    }
}
