// M7 native input actions to pad masks, M8 input profile — through the hooks the module hands out.
using HMBackToNatureRecomp.Module.Input;
using HMBackToNatureRecomp.Module.Tests.TestSupport;
using HMBackToNatureRecomp.Module.Video;
using reStation.Contracts;
using reStation.Core.Cpu;

namespace HMBackToNatureRecomp.Module.Tests;

public sealed class InputTests
{
    private const uint OverlayIdAddr = 0x8005E39Cu, TitlePhaseAddr = 0x800C4A24u, HeldItemAddr = 0x80071A22u;
    private const ushort Cross = 0x4000, Start = 0x0008, DpadUpCode = 1 << 11; // gamepad code 2012 is bit 11

    /// <summary>
    /// A fresh module is built per call, so no hook state such as a swallowed press carries between
    /// tests.
    /// </summary>
    private static Slus01115NativeActionHook NativeHook() => (Slus01115NativeActionHook)new HMBackToNatureGameModule().NativeActionHook;

    // ---------- M7 ----------

    [Fact]
    public void TitleBridge_ConfirmSendsStartOnPressStart_AndAHeldConfirmIsSwallowedByTheMenu()
    {
        var cpu = new PsxCpu();
        var hook = NativeHook();
        cpu.Write32(OverlayIdAddr, 0x0D);
        // Writes the phase and physical buttons, applies one frame of held and pressed actions,
        // checks the out flag and returns pad 0's buttons after the hook ran.
        ushort Frame(ushort phase, ushort physical, string[] held, string[] pressed)
        {
            cpu.Write16(TitlePhaseAddr, phase);
            cpu.SetControllerState(0, physical, 0x80, 0x80, 0x80, 0x80);
            hook.ApplyNativeActions(cpu, held, pressed, default(NativeGameActionContext), gameplayActive: false, out var release);
            Assert.True(release);
            return cpu.GetControllerButtons(0);
        }

        Assert.Equal(Start, Frame(6, Cross, ["primaryAttack"], ["primaryAttack"])); // START, and CROSS masked
        Assert.Equal(0, Frame(7, Cross | Start, ["primaryAttack"], ["primaryAttack"])); // the same press reaching the menu: swallowed
        // A frame with nothing held ends the swallow. That lets the next fresh press in the menu
        // pass Cross through.
        Assert.Equal(0, Frame(7, 0, [], [])); // released
        Assert.Equal(Cross, Frame(7, 0, ["primaryAttack"], ["primaryAttack"])); // a fresh press in the menu
    }

    [Theory]
    [InlineData("quickActions", "cropGrid", null, "", 0x01, false, 0f, 0x0030, 0x00F0)] // keyboard up on the crop grid: up-right
    [InlineData("quickActions", "cropGrid", null, "", 0, true, 0f, 0x0100, 0x00F0)] // d-pad up is a quick action (L2)
    [InlineData("dpadWalkStickRun", "cropGrid", null, "", 0, true, 0f, 0x0010, 0x20F0)] // d-pad walks: CIRCLE cleared
    [InlineData("quickActions", "cropGrid", "STICKWALKDPADRUN", "", 0, true, 0f, 0x2010, 0x00F0)] // the module option wins: d-pad runs
    [InlineData("quickActions", "cropGrid", null, "", 0, false, 1f, 0x2020, 0x00F0)] // full stick runs
    [InlineData("quickActions", "cropGrid", null, "", 0, false, 0.6f, 0x0020, 0x20F0)] // half stick walks
    [InlineData("quickActions", "screenSpace", null, "sprint", 0x01, false, 0f, 0x2010, 0x00F0)]
    [InlineData("quickActions", "screenSpace", null, "cyclePrev", 0x01, false, 0f, 0x0280, 0x00F0)] // R2+LEFT, movement ignored
    [InlineData("quickActions", "screenSpace", null, "secondaryAction", 0, false, 0f, 0x8000, 0x00F0)] // item held: SQUARE
    public void Gameplay_MovementModes_GiveTheseMasks(string dpadMode, string isoMode, string? option, string action, byte kbm,
        bool dpadUp, float stickX, int orMask, int clearMask)
    {
        var cpu = new PsxCpu();
        var hook = NativeHook();
        // A held item is what makes secondaryAction map to SQUARE in the last row.
        cpu.Write32(HeldItemAddr, 1);
        // Options are null unless the row names a dpad mode, so the other rows rely on the
        // context's own mode.
        var options = option is null ? null : new Dictionary<string, string> { ["controllerDpadMode"] = option };
        // stickX fills two positions. The ninth argument is true when d-pad up or the stick is in
        // use, and d-pad up is passed as its bit-11 code.
        var context = new NativeGameActionContext(stickX, 0, 0, 0, dpadMode, isoMode, stickX, 0, dpadUp || stickX != 0,
            dpadUp ? DpadUpCode : 0u, kbm, 0, options);
        // The same array serves as both held and pressed, so each action reaches the hook as a
        // fresh press.
        string[] actions = action.Length > 0 ? [action] : [];

        hook.ApplyNativeActions(cpu, actions, actions, context, gameplayActive: true, out _);

        // The hook's work shows up as a queued pair of masks, OR then clear, which this call
        // returns.
        Assert.Equal(((ushort)orMask, (ushort)clearMask), hook.ConsumePendingPadOverride());
    }

    [Theory]
    [InlineData("25", "95", 0.2f, 128, false)] // inside the inner deadzone
    [InlineData("10", "85", 0.9f, 255, true)] // past the outer cap: full deflection
    [InlineData("60", "95", 0.55f, 142, true)] // inner capped at 50%
    [InlineData("", "95", 0.26f, 145, true)] // no inner option: the profile's 15%
    public void Stick_IsRescaledBetweenTheDeadzoneOptions(string inner, string outer, float rawX, byte axisX, bool right)
    {
        var cpu = new PsxCpu();
        var hook = NativeHook();
        // An empty inner value falls back to the profile's 15%, as the last row shows.
        var options = new Dictionary<string, string> { ["stickDeadzoneInnerPercent"] = inner, ["stickDeadzoneOuterPercent"] = outer };
        var context = new NativeGameActionContext(rawX, 0, 0, 0, "quickActions", "cropGrid", rawX, 0, true, ModuleOptions: options);

        // The rows fit a linear rescale between the deadzones onto 128 plus up to 127 steps. For
        // example, with inner clamped to 0.5 and outer 0.95, (0.55-0.5)/0.45 of 127 is 14, giving
        // 142. With 0.15 and 0.95, (0.26-0.15)/0.8 of 127 is 17, giving 145.
        hook.ApplyNativeActions(cpu, [], [], context, gameplayActive: true, out _);

        var (x, y, _, _) = ModuleTestKit.Axes(cpu);
        Assert.Equal((axisX, (byte)0x80), (x, y));
        // Any X outside the deadzone also sets the pad's 0x0020 bit. Inside it, X stays at 0x80
        // and the bit stays clear.
        Assert.Equal(right, (cpu.GetControllerButtons(0) & 0x0020) != 0);
    }

    // ---------- M8 ----------

    [Fact]
    public void Profile_DeclaresTheActionsAndOptionsItsConsumersRead()
    {
        var profile = new HMBackToNatureGameModule().InputProfile;
        var ids = profile.ModernActions.Select(a => a.Id).ToList();
        // Action ids must be unique, and every id in the list must be declared.
        Assert.Equal(ids.Count, ids.Distinct().Count());
        Assert.Subset(ids.ToHashSet(), new HashSet<string> { "moveUp", "moveDown", "moveLeft", "moveRight", "primaryAttack", "secondaryAction", "sprint",
            "cyclePrev", "cycleNext", "callMount", "callCompanion", "inventory", "journal", "map", "pause", "menuConfirm" });
        // Exactly one action is flagged for quick save and one for quick load, with these ids.
        Assert.Equal(["quickSave"], profile.ModernActions.Where(a => a.IsQuickSave).Select(a => a.Id));
        Assert.Equal(["quickLoad"], profile.ModernActions.Where(a => a.IsQuickLoad).Select(a => a.Id));

        var options = profile.ControlOptions.ToDictionary(o => o.Id);
        Assert.All(options.Values, o => Assert.Contains(o.DefaultValue, o.Choices.Select(c => c.Value)));
        // Each mode choice must already be in normalized form, so the consumers' normalizers leave
        // it unchanged.
        Assert.All(options["controllerDpadMode"].Choices, c => Assert.Equal(c.Value, NativeInputModeIds.NormalizeControllerDpadMode(c.Value)));
        Assert.All(options["isometricMoveMode"].Choices, c => Assert.Equal(c.Value, NativeInputModeIds.NormalizeIsometricMoveMode(c.Value)));
        // The declared defaults are the viewport policy's own.
        var policy = new IsometricVramGuard().ViewportPolicy;
        // Applying every option's declared default to a new viewport policy must give the policy's
        // own default values.
        policy.ApplyControlOptions(options.Values.ToDictionary(o => o.Id, o => o.DefaultValue));
        Assert.Equal((SmartIsometricViewportPolicy.DefaultIndoorWidthClampPx, true, true),
            (policy.IndoorWidthClampPx, policy.IsHudPinned4By3, policy.ShouldSuppress480iSmoothing));
    }

    [Theory]
    [InlineData(0x06u, 0u, 0u, 0u, true)]
    [InlineData(0x06u, 6u, 0u, 0u, false)] // the shell state is matched exactly: 2|4 is refused
    [InlineData(0x0Du, 0u, 0u, 0u, false)] // not a gameplay overlay
    [InlineData(0x02u, 4u, 0x8006C844u, 0x04000000u, true)] // only bits 27-28 of the engine flags veto
    [InlineData(0x02u, 4u, 0x8006C844u, 0x08000000u, false)]
    public void GameplayContext_NeedsAGameplayOverlay_AShellState_AndNoVeto(uint overlay, uint shell, uint vetoAddr, uint veto, bool active)
    {
        var cpu = new PsxCpu();
        cpu.Write32(OverlayIdAddr, overlay);
        // This is the shell-state word. Values 0 and 4 pass with a gameplay overlay, while 6 is
        // refused.
        cpu.Write32(0x80070CC0u, shell);
        if (vetoAddr != 0)
            cpu.Write32(vetoAddr, veto);

        // Each call builds a new module, so the result depends only on the words written to this
        // CPU.
        Assert.Equal(active, new HMBackToNatureGameModule().InputProfile.IsGameplayContextActive(cpu));
    }
}
