// M2 boot media staging, M3 AOT recipe and companion module registration, M4 pure-static readiness.
using System.Security.Cryptography;
using HMBackToNatureRecomp.Generated;
using HMBackToNatureRecomp.Module.Adapters;
using HMBackToNatureRecomp.Module.Contracts;
using HMBackToNatureRecomp.Module.Hooks;
using HMBackToNatureRecomp.Module.Tests.TestSupport;
using reStation.Contracts;
using reStation.Core.Cpu;
using reStation.Core.Hosting;
using Aot = HMBackToNatureRecomp.Module.Hooks.Slus01115MediaAndAotHelper;

namespace HMBackToNatureRecomp.Module.Tests;

public sealed class MediaAndAotTests
{
    private const string Boot = Slus01115ModuleConstants.DefaultBootExecutable;

    // ---------- M2 ----------

    [Fact]
    public void Boot_IngestsTheDiscImageInRom_IntoGameData()
    {
        using var kit = new ModuleTestKit();
        // 5000 bytes cycling through 0 to 255, so a truncated or shifted copy would not compare
        // equal.
        var bootBytes = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
        ModuleTestKit.WriteBootIso(Path.Combine(kit.Dir("rom"), "disc.iso"), bootBytes);

        // Booting alone stages the boot executable out of the image found in the rom folder.
        kit.Boot(kit.Host());

        Assert.Equal(bootBytes, File.ReadAllBytes(Path.Combine(kit.GameDataDir, Boot)));
        Assert.Contains($"[MEDIA] Boot media '{Boot}' staged", kit.Log);
    }

    [Theory]
    [InlineData("ok", "ok", true, true)]
    [InlineData("ok", "badSize", false, false)]
    [InlineData("ok", "badSha", false, false)]
    [InlineData("optionalBadSha", "ok", true, false)]
    [InlineData("missing", "ok", false, false)]
    [InlineData("ok", null, false, true)]
    public async Task ExtractedFiles_AreCheckedBySizeAndSha256_BeforeAnyIsCopied(string cnf, string? boot, bool staged, bool cnfCopied)
    {
        using var kit = new ModuleTestKit();
        // Only the bytes of the CNF text matter here, for its size and hash.
        byte[] bootBytes = [1, 2, 3, 4, 5], cnfBytes = "BOOT = cdrom:\\SLUS_011.15;1"u8.ToArray();
        File.WriteAllBytes(Path.Combine(kit.Dir("rom"), Boot), bootBytes);
        File.WriteAllBytes(Path.Combine(kit.Dir("rom/sub"), "system.cnf"), cnfBytes); // found whatever its casing
        var manifest = Slus01115ModuleConstants.CreateDefaultManifest();
        // The CNF entry comes first. When a row has no boot entry the null is dropped by OfType,
        // leaving the CNF entry alone.
        manifest.RequiredDiscChecksums = new[] { Entry("SUB/SYSTEM.CNF", cnf, cnfBytes), boot is null ? null : Entry(Boot, boot, bootBytes) }
            .OfType<DiscChecksumEntry>().ToList();

        // Every entry is checked before copying. A bad boot entry blocks the CNF copy too, and an
        // absent required file blocks both. An optional bad CNF is skipped while boot still
        // stages. With no boot entry the CNF is copied, but staging reports false.
        Assert.Equal(staged, await Aot.EnsureBootMediaStagedAsync(kit.Host(), manifest, Boot));
        Assert.Equal(staged, File.Exists(Path.Combine(kit.GameDataDir, Boot)));
        Assert.Equal(cnfCopied, File.Exists(Path.Combine(kit.GameDataDir, "SUB", "SYSTEM.CNF")));
    }

    /// <summary>
    /// Builds one checksum entry per mode. "ok" carries the data's lowercase hex SHA-256 and its
    /// length, and "badSize" carries a length one too large with no hash. The default names a path
    /// that is written nowhere in rom.
    /// </summary>
    private static DiscChecksumEntry Entry(string path, string check, byte[] data) => check switch
    {
        "ok" => new(path, Convert.ToHexStringLower(SHA256.HashData(data)), data.Length),
        "badSize" => new(path, null, data.Length + 1),
        "badSha" => new(path, new string('0', 64)),
        "optionalBadSha" => new(path, new string('0', 64), IsRequired: false),
        _ => new("SUB/ABSENT.BIN"),
    };

    [Theory]
    [InlineData("unreadableImageFirst")]
    [InlineData("discFolderBeforeRom")]
    [InlineData("trailingSeparator")]
    [InlineData("alreadyStaged")]
    public async Task DiscImages_AreProbedInOrder_AndAStagedBootIsKept(string scenario)
    {
        using var kit = new ModuleTestKit();
        byte[] wanted = [7, 7, 7];
        var cpu = kit.Cpu;
        var gameDataDir = kit.GameDataDir;
        // Each scenario sets up its images before the one shared staging call below, which must
        // succeed with the bytes in "wanted".
        switch (scenario)
        {
            case "unreadableImageFirst": // every .chd is tried before any .iso
                File.WriteAllText(Path.Combine(kit.Dir("rom"), "a.chd"), "not a disc image");
                ModuleTestKit.WriteBootIso(Path.Combine(kit.Dir("rom"), "b.iso"), wanted);
                break;
            case "discFolderBeforeRom":
                ModuleTestKit.WriteBootIso(Path.Combine(kit.Dir("gamedata/disc"), "a.iso"), wanted);
                // The rom image holds different bytes, so reading [7,7,7] proves the gamedata/disc
                // image won.
                ModuleTestKit.WriteBootIso(Path.Combine(kit.Dir("rom"), "a.iso"), [9]);
                break;
            case "trailingSeparator":
                ModuleTestKit.WriteBootIso(Path.Combine(kit.Dir("rom"), "a.iso"), wanted);
                // Only the host's path gets the trailing separator. Checks still read the kit's
                // folder, so both must resolve to the same place.
                gameDataDir += Path.DirectorySeparatorChar;
                break;
            case "alreadyStaged": // staged once, image gone: the boot file stays and the disc manifest is attached
                var image = Path.Combine(kit.Dir("rom"), "a.iso");
                ModuleTestKit.WriteBootIso(image, wanted);
                // The first staging runs against the kit's CPU, before the image is deleted.
                Assert.True(await Aot.EnsureBootMediaStagedAsync(kit.Host(), Slus01115ModuleConstants.CreateDefaultManifest(), Boot));
                File.Delete(image);
                // A fresh CPU starts without a disc, so the NotNull check below covers the second
                // call alone.
                cpu = new PsxCpu();
                break;
        }

        // StandInHost lets each scenario supply its own CPU and game data path.
        var host = new StandInHost(cpu, gameDataDir);
        Assert.True(await Aot.EnsureBootMediaStagedAsync(host, Slus01115ModuleConstants.CreateDefaultManifest(), Boot));
        Assert.Equal(wanted, File.ReadAllBytes(Path.Combine(kit.GameDataDir, Boot)));
        Assert.NotNull(cpu.Disc);
    }

    [Fact]
    public async Task BootPathOutsideTheGameDataFolder_IsRefused()
    {
        using var kit = new ModuleTestKit();
        // A boot path that climbs out of the game data folder throws, rather than returning false.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Aot.EnsureBootMediaStagedAsync(kit.Host(), Slus01115ModuleConstants.CreateDefaultManifest(), "../" + Boot));
    }

    // ---------- M3 ----------

    [Theory]
    [InlineData(null)] // the recipe file beside the module
    [InlineData("Absent.Generated.dll")] // a recipe naming a missing assembly: the built-in names, or the loaded *.Generated, serve
    public void CompanionModules_AreDeduplicated_AdaptedAndRegisteredInOrder(string? recipeName)
    {
        var manifest = Slus01115ModuleConstants.CreateDefaultManifest();
        if (recipeName is not null)
            manifest.AotRecipeSpec = new AotRecipeSpec { GeneratedCacheAssemblyName = recipeName };
        // Without an AotRecipeSpec the loader reads the adjacent recipe and stores it on the
        // manifest. With one, it hands back that same instance.
        var recipe = Aot.TryLoadAdjacentAotRecipe(manifest);
        Assert.Same(manifest.AotRecipeSpec, recipe);
        // The inline row's assembly name does not exist. Registration below still yields the same
        // six modules, so the built-in names or the loaded Generated assembly stand in.
        Assert.Equal(recipeName ?? "HMBackToNatureRecomp.Generated.dll", recipe!.GeneratedCacheAssemblyName);

        var host = new RecordingHost(new PsxCpu());
        var ids = new List<int>();
        // Six modules are registered, and each one's ExeId is appended to ids in registration
        // order.
        Assert.Equal(6, Aot.RegisterCompanionAotModules(host, recipe, ids));

        // Residents first (by TextStart within an ExeId), then overlays by ExeId; the second part-11 copy is dropped.
        Assert.Equal(new[] { 0, 0, 0, 2, 3, 99 }, ids);
        // The two residents come first, ordered by TextStart, and stay plain modules rather than
        // overlay modules.
        Assert.Equal(new[] { 0x80011270u, 0x80020000u }, host.Registered.Take(2).Select(m => m.TextStart));
        Assert.All(host.Registered.Take(2), m => Assert.False(m is IOverlayRecompModule));
        Assert.IsType<CompiledOverlay>(host.Registered[2]); // resident ExeId: an overlay, but not adapted
        // Overlays under a known non-resident ExeId are wrapped in the text-scoped adapter, which
        // keeps the spec and the inner CompiledOverlay.
        Assert.Equal(2, Assert.IsType<TextScopedOverlayModuleAdapter>(host.Registered[3]).Spec.ExeId);
        Assert.IsType<CompiledOverlay>(Assert.IsType<TextScopedOverlayModuleAdapter>(host.Registered[4]).Inner);
        Assert.IsType<CompiledOverlay>(host.Registered[5]); // unknown ExeId: not adapted
    }

    [Theory]
    [InlineData("/abs/aot-recipe.json", null, typeof(InvalidDataException))]
    [InlineData("../aot-recipe.json", null, typeof(InvalidOperationException))]
    [InlineData(null, "HMBackToNatureRecomp.Generated", typeof(InvalidDataException))] // inline recipe without .dll
    [InlineData("absent-recipe.json", null, null)]
    public void RecipePath_MustStayInThePackage_AndTheRecipeMustBeValid(string? recipePath, string? inlineName, Type? error)
    {
        var manifest = Slus01115ModuleConstants.CreateDefaultManifest();
        manifest.AotRecipe = recipePath;
        if (inlineName is not null)
            manifest.AotRecipeSpec = new AotRecipeSpec { GeneratedCacheAssemblyName = inlineName };

        if (error is null)
            Assert.Null(Aot.TryLoadAdjacentAotRecipe(manifest));
        else
            Assert.Throws(error, () => Aot.TryLoadAdjacentAotRecipe(manifest));
    }

    /// <summary>
    /// Records every module passed to RegisterModule, in order, so the assertions above can inspect
    /// type, TextStart and wrapping.
    /// </summary>
    private sealed class RecordingHost(IReStationCpu cpu) : IReStationHost
    {
        public List<IRecompModule> Registered { get; } = [];
        public IReStationCpu Cpu => cpu;
        public string GameDataDirectory => Path.GetTempPath();
        public void RegisterModule(IRecompModule module) => Registered.Add(module);
    }

    // ---------- M4 ----------

    [Theory]
    [InlineData("compiled", "", true, true, "pureStaticReady (tier=aot, bins=14/14, compiled=1, jit=0, ir=0, interp=0)")]
    [InlineData("compiled", "7,3", true, false, "notPureStatic (tier=aot, bins=12/14, jit=0, ir=0, interp=0, missing=2)")]
    [InlineData("compiled", "7,3", false, true, "pureStaticReady (tier=aot, bins=12/14, compiled=1, jit=0, ir=0, interp=0)")]
    [InlineData("fallback", "", true, false, "notPureStatic (tier=aot, bins=14/14, jit=0, ir=0, interp=1, missing=0)")]
    [InlineData("noCpu", "7,3", true, false, "notPureStatic (cpu=unavailable, bins=12/14)")]
    public void Readiness_NeedsEveryBinaryCompiled_AndNoFallback(string cpuState, string missing, bool requireAll, bool ready, string summary)
    {
        var cpu = new PsxCpu();
        if (cpuState is "compiled" or "fallback")
        {
            // A no-op scripted module at the resident text start gives the CPU one compiled module
            // to run.
            cpu.RegisterModule(new ScriptedModule(Slus01115ModuleConstants.ResidentTextStart, _ => { }));
            // A pc that no compiled module holds counts as an interpreter fallback.
            cpu.RunSlice(cpuState == "compiled" ? Slus01115ModuleConstants.ResidentPc0 : 0x80001000u, 0xFFFFFFFCu, false);
        }

        // The comma list names ExeIds to leave out of the registered set.
        var missingIds = missing.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
        // 99 is added as an id outside the binary table. The bins counts show it never counts
        // toward the 14.
        var registered = Slus01115ModuleConstants.Binaries.Select(b => b.ExeId).Except(missingIds).Append(99).ToHashSet();
        // With requireAll false, missing binaries do not block readiness, as the third row shows,
        // though the summary still reports 12/14 and drops the missing count.
        var report = Slus01115PureStaticReadiness.Evaluate(cpuState == "noCpu" ? null! : cpu, registered, requireAll);

        Assert.Equal(ready, report.IsPureStaticReady);
        Assert.Equal(summary, report.Summary);
        // Expected in ascending order, so the rows' "7,3" input is sorted before comparing.
        Assert.Equal(missingIds.Order(), report.MissingBinaryExeIds); // in the binary table's order
        if (cpuState == "noCpu")
            Assert.Throws<ArgumentNullException>(() => Slus01115PureStaticReadiness.Evaluate(null!, null!)); // a null cpu is reported, a null set throws
    }
}
