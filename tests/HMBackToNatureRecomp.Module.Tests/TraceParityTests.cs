// M14: the trace parity check of guest RAM against each traced scene.
using HMBackToNatureRecomp.Module.Hooks;
using reStation.Core.Cpu;

namespace HMBackToNatureRecomp.Module.Tests;

public sealed class TraceParityTests
{
    /// <summary>
    /// Writes the five values the verifier reads, at fixed guest addresses; the title phase is 16
    /// bits wide and the others are 32.
    /// </summary>
    private static PsxCpu Ram(uint overlay, uint submode = 0, uint flags0 = 0, ushort titlePhase = 0, uint script = 0)
    {
        var cpu = new PsxCpu();
        cpu.Write32(0x8005_E39C, overlay);
        cpu.Write32(0x8007_0CC0, submode);
        cpu.Write32(0x8006_C844, flags0);
        cpu.Write16(0x800C_4A24, titlePhase);
        cpu.Write32(0x800A_0490, script);
        return cpu;
    }

    [Fact]
    public void TitleScreenState_PassesParityWithAReadableSummary()
    {
        // Overlay 0x0D with title phase 5 is a title-screen state that passes.
        var result = Slus01115TraceParityVerifier.VerifyScene(Ram(0x0D, titlePhase: 5), Slus01115TraceSceneId.TitleScreen);

        Assert.True(result.IsParityValid);
        Assert.Equal(0x0Du, result.ActiveOverlayId);
        // Overlay and flags0 are shown in hex, and submode, titlePhase and script in decimal.
        Assert.Equal("TitleScreen: parity=OK (ov=0x0D, submode=0, flags0=0x00000000, titlePhase=5, script=0)", result.Summary);
    }

    [Theory]
    [InlineData(Slus01115TraceSceneId.TitleScreen, 0x0Du, 0u, 0u, 1, 0u, false)]   // phase below 2
    [InlineData(Slus01115TraceSceneId.TitleScreen, 0x0Du, 0u, 0u, 29, 0u, true)]
    [InlineData(Slus01115TraceSceneId.TitleScreen, 0x0Du, 0u, 0u, 30, 0u, false)]
    [InlineData(Slus01115TraceSceneId.FarmhouseInterior, 0x0Eu, 4u, 0u, 0, 0u, true)]
    [InlineData(Slus01115TraceSceneId.FarmhouseInterior, 0x0Eu, 3u, 0u, 0, 0u, false)]
    [InlineData(Slus01115TraceSceneId.OutdoorFarmFreeRoam, 0x13u, 2u, 0u, 0, 0u, true)]
    [InlineData(Slus01115TraceSceneId.OutdoorFarmFreeRoam, 0x13u, 1u, 0u, 0, 0u, false)]
    [InlineData(Slus01115TraceSceneId.OutdoorFarmFreeRoam, 0x0Eu, 0u, 0u, 0, 0u, false)]
    [InlineData(Slus01115TraceSceneId.Year3EvaluationAndCredits, 0x10u, 0u, 0x1000_0000u, 0, 0u, false)] // modal, no script
    [InlineData(Slus01115TraceSceneId.Year3EvaluationAndCredits, 0x10u, 0u, 0x1000_0000u, 0, 1u, true)]  // script running
    [InlineData(Slus01115TraceSceneId.Year3EvaluationAndCredits, 0x04u, 0u, 0u, 0, 0u, true)]
    [InlineData((Slus01115TraceSceneId)9, 0x0Du, 0u, 0u, 5, 0u, false)]
    public void SceneParity_Rules(Slus01115TraceSceneId scene, uint overlay, uint submode, uint flags0, int titlePhase, uint script, bool valid)
    {
        // The rows show that the title phase passes from 2 through 29, the farmhouse needs submode
        // 4 (3 fails), and the outdoor farm needs overlay 0x13 with submode 2. The year-three
        // scene with flag 0x1000_0000 passes only with a script running, and an undefined scene id
        // fails.
        var result = Slus01115TraceParityVerifier.VerifyScene(Ram(overlay, submode, flags0, (ushort)titlePhase, script), scene);

        Assert.Equal(valid, result.IsParityValid);
        Assert.Contains(valid ? "parity=OK" : "parity=MISMATCH", result.Summary);
    }
}
