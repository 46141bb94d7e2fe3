// M10: the VRAM guard, widescreen and viewport policy — framing, sprite bank 0x0E, VRAM rects, HUD safe rect, control options.
using System.Buffers.Binary;
using HMBackToNatureRecomp.Module.Tests.TestSupport;
using HMBackToNatureRecomp.Module.Video;
using reStation.Core.Cpu;
using reStation.Core.Gpu;

namespace HMBackToNatureRecomp.Module.Tests;

/// <summary>
/// Tests how the video module handles VRAM and widescreen rules, mostly by priming PSX memory with
/// a baseline gameplay state and then overwriting one word per case. FieldCpu builds that baseline,
/// and each test then checks an IsometricVramGuard or its SmartIsometricViewportPolicy: widescreen
/// refusal reasons, 4:3 HUD framing, loose option parsing, sprite bank 0x0E header checks and
/// sprite slot rectangles. Each guard is created fresh, so its validation and violation counters
/// start at zero and show exactly one outcome per case.
/// </summary>
public sealed class VideoTests
{
    /// <summary>
    /// Gp1 is the PSX GPU control register; the other two are RAM words the widescreen policy
    /// reads.
    /// </summary>
    private const uint Gp1 = 0x1F80_1814, EngineMode = 0x8005_E39C, LoadFlag = 0x8007_0CC0;
    private const uint Display320 = 0x0800_0001, Display480i = 0x0800_0025;

    /// <summary>
    /// Passing the kit's CPU lets a booted module see the same state; without it, a new CPU is
    /// built.
    /// </summary>
    private static PsxCpu FieldCpu(uint loadFlag = 0, PsxCpu? cpu = null)
    {
        cpu ??= new PsxCpu();
        cpu.Write32(Gp1, Display320);
        cpu.Write32(EngineMode, 2);
        cpu.Write32(LoadFlag, loadFlag);
        return cpu;
    }

    [Fact]
    public void ModuleWidescreenProvider_AppliesTheHostsIndoorWidthClamp()
    {
        using var kit = new ModuleTestKit();
        var defaults = kit.Boot(kit.Host());
        var clamped = kit.Boot(kit.Host(options: new Dictionary<string, string> { ["indoorWidthClampPx"] = "256" }));

        // A 320-pixel display with load flag 2 (the GPU-width check): compact under the default 320 clamp only.
        Assert.False(defaults.WidescreenProvider.IsActiveTrueWidescreenSupported(FieldCpu(2, kit.Cpu)));
        // This reuses the kit CPU that the previous line already primed with load flag 2; a
        // 320-pixel display exceeds the 256 clamp, so the room is not compact.
        Assert.True(clamped.WidescreenProvider.IsActiveTrueWidescreenSupported(kit.Cpu));
    }

    /// <summary>
    /// Each row overwrites one word of the baseline field state, and an empty reason means
    /// widescreen is allowed.
    /// </summary>
    [Theory]
    [InlineData(Gp1, Display480i, null, "480i-or-highres")]
    [InlineData(EngineMode, 0x0Du, null, "non-gameplay-overlay-0x0D")]
    [InlineData(LoadFlag, 1u, null, "area-loading")]
    [InlineData(0x8005_E3C4u, 1u, null, "fade-transition")]
    [InlineData(0x8006_C844u, 0x0800_0000u, null, "modal-or-dialogue")]
    [InlineData(LoadFlag, 2u, null, "compact-indoor-room")] // GPU width 320 <= clamp 320
    [InlineData(LoadFlag, 0u, 320, "compact-indoor-room")]  // a scene width equal to the clamp is compact
    [InlineData(LoadFlag, 2u, 321, "")]                     // a scene width overrides the GPU fallback
    [InlineData(LoadFlag, 0u, null, "")]
    public void Widescreen_RefusalReasons(uint address, uint value, int? sceneWidth, string reason)
    {
        var cpu = FieldCpu();
        cpu.Write32(address, value);
        var guard = new IsometricVramGuard();

        // The reason comes back through the out parameter, so both it and the result are checked.
        var allowed = guard.ViewportPolicy.IsWidescreenAllowed(cpu, guard, out var actual, sceneWidth);

        Assert.Equal(reason, actual);
        Assert.Equal(reason.Length == 0, allowed);
    }

    /// <summary>
    /// When pinned, the HUD keeps a centred 4:3 rect: 1920x1080 gives 1440x1080 at
    /// x=(1920-1440)/2=240, and 1000x1000 gives 1000x750 at y=125. Non-positive sizes clamp to 1x1,
    /// and unpinned uses the full surface.
    /// </summary>
    [Theory]
    [InlineData(1920, 1080, true, 240, 0, 1440, 1080)]
    [InlineData(1000, 1000, true, 0, 125, 1000, 750)]
    [InlineData(0, -5, true, 0, 0, 1, 1)]
    [InlineData(1920, 1080, false, 0, 0, 1920, 1080)]
    public void FramingOfACompactRoom_KeepsTheHudSafeRect(int w, int h, bool pinned, int x, int y, int hw, int hh)
    {
        var guard = new IsometricVramGuard();
        guard.ViewportPolicy.IsHudPinned4By3 = pinned;

        // A scene width of 300 is within the default 320 clamp, so the room is always compact and
        // widescreen is refused.
        var decision = guard.ViewportPolicy.EvaluateFraming(FieldCpu(), guard, w, h, sceneWidthPx: 300);

        Assert.False(decision.AllowWidescreen);
        Assert.True(decision.IsCompactIndoorRoom);
        Assert.Equal(new HudSafeRect(x, y, hw, hh, pinned), decision.HudSafeZone);
    }

    [Fact]
    public void ControlOptions_AreClampedParsedLooselyAndIgnoredWhenUnparseable()
    {
        var policy = new SmartIsometricViewportPolicy();
        // Values are trimmed and matched case-insensitively; 9999 is clamped, and "maybe" cannot
        // be parsed, so that option keeps its prior value.
        policy.ApplyControlOptions(new Dictionary<string, string>
        {
            ["indoorWidthClampPx"] = " 9999 ",
            ["isHudPinned4By3"] = " OFF ",
            ["shouldSuppress480iSmoothing"] = "maybe",
        });
        // An unparseable width is ignored, so the clamp set by the first call survives.
        policy.ApplyControlOptions(new Dictionary<string, string> { ["indoorWidthClampPx"] = "wide" });

        Assert.Equal(SmartIsometricViewportPolicy.MaxIndoorWidthClampPx, policy.IndoorWidthClampPx);
        Assert.False(policy.IsHudPinned4By3);
        Assert.True(policy.ShouldSuppress480iSmoothing);
    }

    [Theory]
    [InlineData("valid", true)]
    [InlineData("short", false)]
    [InlineData("magic", false)]
    [InlineData("chain", false)]
    [InlineData("past-end", false)]
    public void SpriteBank0EHeader_Checks(string shape, bool valid)
    {
        // Counts 3,1,1,1: sections at 0x24, 0x3C, 0x40, 0x4C and 0x50, which ends the pack.
        var pack = new byte[80];
        // The header is laid out as a tag byte at 0, u16 counts at 4..11, and u32 section offsets
        // at 16..35.
        pack[0] = 0x0E;
        ushort[] counts = [3, 1, 1, 1];
        uint[] offsets = [36, 60, 64, 76, 80];
        for (var i = 0; i < counts.Length; i++) BinaryPrimitives.WriteUInt16LittleEndian(pack.AsSpan(4 + 2 * i), counts[i]);
        for (var i = 0; i < offsets.Length; i++) BinaryPrimitives.WriteUInt32LittleEndian(pack.AsSpan(16 + 4 * i), offsets[i]);
        // Range slices copy, so the short shapes end before the offset table (35 bytes) or before
        // the final offset (79 < 80).
        var bytes = shape switch
        {
            "short" => pack[..35],
            "past-end" => pack[..79],
            _ => pack,
        };
        if (shape == "magic") bytes[3] = 0x0E;
        // Byte 24 is the low byte of the third offset, which turns 64 into 65 so the offsets no
        // longer chain.
        if (shape == "chain") bytes[24] = 65;
        var guard = new IsometricVramGuard();

        Assert.Equal(valid, guard.TryValidateSpriteBank0E(bytes, out var header, out var error));

        Assert.Equal(valid ? 1 : 0, guard.ValidatedSpriteBankCount);
        Assert.Equal(valid ? 0 : 1, guard.GuardViolationCount);
        Assert.Equal(valid, error.Length == 0);
        if (valid) Assert.Equal(((ushort)3, 76u, 80), (header.Section0Count, header.Section3Offset, header.PackLengthBytes));
    }

    [Theory]
    [InlineData(0x0002_0000u, 0, 320, 0, 64, 64, false, false, true)]     // beside a 320x240 display
    [InlineData(0x0002_0000u, 0, 100, 300, 16, 16, false, false, false)]  // the second display field
    [InlineData(0x0002_0000u, 0, 100, 300, 16, 16, false, true, true)]    // overlap allowed by the caller
    [InlineData(0x0002_0000u, 0, 1000, 0, 64, 64, false, false, false)]   // past the VRAM edge
    [InlineData(0x0002_0000u, 0, 640, 0, 64, 64, true, false, false)]     // CLUT past the VRAM edge
    [InlineData(0x004E_0000u, 0, 600, 250, 16, 16, false, false, false)]  // 640x480i: one tall region
    [InlineData(0x0002_0000u, -1, 320, 0, 64, 64, false, false, false)]   // negative slot
    public void SpriteSlot_VramRects(uint gpuStat, int slot, int x, int y, int w, int h, bool clutOutside, bool allowOverlap, bool ok)
    {
        var guard = new IsometricVramGuard();
        guard.UpdateFromGpuStat(gpuStat);
        // A CLUT at x=1020 that is 16 wide reaches 1036, past the 1024-pixel VRAM width.
        VramRect? clut = clutOutside ? new VramRect(1020, 511, 16, 1) : null;

        Assert.Equal(ok, guard.TryRegisterSpriteSlot(slot, new VramRect(x, y, w, h), out _, clut, allowOverlap));

        // A refused slot must leave no entry behind.
        Assert.Equal(ok, guard.SpriteSlots.ContainsKey(slot));
        Assert.Equal(ok ? 0 : 1, guard.GuardViolationCount);
    }
}
