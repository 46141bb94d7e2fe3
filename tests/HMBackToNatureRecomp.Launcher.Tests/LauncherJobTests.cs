using System.Text.Json;

namespace HMBackToNatureRecomp.Launcher.Tests;

/// <summary>One test per launcher job (PLAN §5, L1–L12), each run through Program.Run.</summary>
public sealed class LauncherJobTests
{
    [Theory]
    [InlineData("--help", "Usage: MeadowValley-BackToEarth-SlateOne-04.exe [options]")]
    [InlineData("--version", "MeadowValley-BackToEarth-SlateOne-04 0.5.0")]
    public void L1_HelpAndVersion_PrintAndExit0(string arg, string expected)
    {
        using var t = new Bed();
        Assert.Equal(0, t.Run(arg));
        Assert.Contains(expected, t.Out.ToString());
        Assert.Null(t.Started);
    }

    [Theory]
    [InlineData("Launcher argument error: Unknown option '--bogus'", "--bogus")]
    [InlineData("Automation loopback", "--automation-port", "9000")]
    public void L2_ArgumentErrorAndAutomationGate_Exit2(string message, params string[] args)
    {
        using var t = new Bed();
        Assert.Equal(2, t.Run(t.Args(t.Package(), args)));
        Assert.Contains(message, t.Err.ToString());
        Assert.Null(t.Started);
    }

    [Fact]
    public void L3_IsolatedRunWithoutDataDir_Exit3()
    {
        using var t = new Bed();
        Bed.Env("APP_ISOLATED_TEST", "1");
        Assert.Equal(3, t.Run("--module", t.Package()));
        Assert.Contains("Isolation Violation", t.Err.ToString());
        Assert.Null(t.Started);
    }

    [Fact]
    public void L4_LegacySettings_CopiedToConfigAndMigratedToSchema2WithBackup()
    {
        using var t = new Bed();
        const string legacy = "{\"schemaVersion\":1,\"widescreen16By9\":true}";
        t.Write("box/data/settings.json", legacy);

        Assert.Equal(0, t.Run(t.Args(t.Package())));

        var cfg = Bed.Json(t.P("box/data/config/settings.json"));
        Assert.Equal(2, (int)cfg["schemaVersion"]!);
        Assert.Equal("horPlus16By9", (string?)cfg["aspectRatioMode"]);
        var backup = Assert.Single(Directory.GetFiles(t.P("box/data/config_history"), "settings.v1.*.bak.json"));
        Assert.Equal(legacy, File.ReadAllText(backup));
    }

    [Fact]
    public void L5_LegacyDiscManifest_MigratedAtStartWithBackup()
    {
        using var t = new Bed();
        var image = t.Write("box/data/gamedata/disc/game.cue");
        var manifest = t.Write("box/data/gamedata/disc_manifest.json", t.Q(
            @"{'moduleId':'hmbacktonature-recomp','productCode':'SLUS-01115','primaryImagePath':'disc/game.cue'," +
            @"'preloadRomDir':' .\\data\\rom\\','files':[{'discPath':'.\\SLUS_011.15;1','sha256':'AB'}],'note':1}"));

        Assert.Equal(0, t.Run(t.Args(t.Package())));

        var m = Bed.Json(manifest);
        Assert.Equal("meadowvalley-backtoearth-slateone-04", (string?)m["moduleId"]);
        Assert.Equal("SLUS-01115", (string?)m["serialNumber"]);
        Assert.Null(m["productCode"]);
        Assert.Equal(image, (string?)m["primaryImagePath"]);
        Assert.Equal("data/rom", (string?)m["preloadRomDir"]);
        Assert.Equal("SLUS_011.15", (string?)m["files"]![0]!["relativeFile"]);
        Assert.Equal("ab", (string?)m["files"]![0]!["sha256Hex"]);
        Assert.Equal(1, (int)m["note"]!);
        Assert.Single(Directory.GetFiles(t.P("box/data/config_history"), "disc_manifest.v1.*.bak.json"));
    }

    [Fact]
    public void L6_LegacyCardAndQuickSave_CopiedToCanonicalNamesUnderSaveDir()
    {
        using var t = new Bed();
        t.Write("box/data/profile1/memcards/memcard_SLUS-01115_slot1.mcr", "card");
        t.Write("box/data/profile1/saves/SLUS-01115_slot3.rst", "quick");

        Assert.Equal(0, t.Run(t.Args(t.Package(), "--save-dir", "profile1")));

        var card = Assert.Single(Directory.GetFiles(t.P("box/data/profile1/memcards"), "memcard_*_slot1.mcr"),
            f => !f.EndsWith("memcard_SLUS-01115_slot1.mcr", StringComparison.Ordinal));
        Assert.Equal("card", File.ReadAllText(card));
        var quick = Assert.Single(Directory.GetFiles(t.P("box/data/profile1/saves"), "*_slot3.rst"),
            f => !f.EndsWith("SLUS-01115_slot3.rst", StringComparison.Ordinal));
        Assert.Equal("quick", File.ReadAllText(quick));
    }

    [Fact]
    public void L7_MigrateLegacy_OptIn_CopiesOnlyMissingFiles()
    {
        using var t = new Bed();
        Bed.Env("APP_ISOLATED_TEST", "1");
        t.Write("box/legacy/HMBackToNatureRecomp/data/rom/game.bin", "rom");
        t.Write("box/legacy/HMBackToNatureRecomp/data/saves/a.sav", "legacy");
        t.Write("box/legacy/HMBackToNatureRecomp/saves/b.sav", "b");
        var mine = t.Write("box/data/saves/a.sav", "mine");
        var pkg = t.Package();

        Assert.Equal(0, t.Run(t.Args(pkg)));
        Assert.False(File.Exists(t.P("box/data/rom/game.bin")));

        Assert.Equal(0, t.Run(t.Args(pkg, "--migrate-legacy")));
        Assert.Equal("rom", File.ReadAllText(t.P("box/data/rom/game.bin")));
        Assert.Equal("b", File.ReadAllText(t.P("box/data/saves/b.sav")));
        Assert.Equal("mine", File.ReadAllText(mine));
    }

    [Fact]
    public void L8_ExplicitPackageVerified_SettingsSeededWithOverrides()
    {
        using var t = new Bed();
        t.Engine("suite/engines", "0.4.0");
        var pkg = t.Package();

        Assert.Equal(0, t.Run(t.Args(pkg, "--profile", "full", "--execution-tier", "staticAotOnly",
            "--suite-dir", t.P("suite"), "--reengine-dir", t.P("re/reEngine"))));

        Assert.Equal(["--module", pkg], t.Forwarded[..2]);
        var cfg = Bed.Json(t.P("box/data/config/settings.json"));
        Assert.Equal(2, (int)cfg["schemaVersion"]!);
        Assert.Equal("full", (string?)cfg["installProfile"]);
        Assert.Equal("staticAotOnly", (string?)cfg["executionTierMode"]);
        Assert.Equal(t.P("suite"), (string?)cfg["suiteInstallDir"]);
        Assert.Equal(t.P("re/reEngine"), (string?)cfg["reEngineInstallDir"]);
    }

    [Fact]
    public void L9_MediaInDataRom_HandedToPlayerAsPreloadMedia()
    {
        using var t = new Bed();
        var media = t.Write("box/data/rom/game.cue");
        Assert.Equal(0, t.Run(t.Args(t.Package())));
        Assert.Equal(["--preload-media", media], t.Forwarded[8..10]);
    }

    /// <summary>Each engine source the launcher searches; the newer of two side-by-side leaves wins.</summary>
    [Theory]
    [InlineData("--engines-root", "e", "e")]
    [InlineData("--reengine-dir", "rs/reEngine", "rs/engines")]
    [InlineData("--suite-dir", "ss", "ss/reEngine/engines")]
    [InlineData("REENGINE_HOME", "rh/reEngine", "rh/reEngine/engines")]
    [InlineData("config", "cf/reEngine", "cf/engines")]
    [InlineData("", "", "app/base/engines")]
    [InlineData("base/", "", "engines")] // the base dir as AppContext gives it, with a trailing separator
    public void L10_EngineFoundThroughEachSource(string source, string value, string enginesRoot)
    {
        using var t = new Bed();
        t.Engine(enginesRoot, "0.4.0");
        var exe = t.Engine(enginesRoot, "0.4.1");
        var args = t.Args(t.Package());
        if (source.StartsWith("--", StringComparison.Ordinal)) args = [.. args, source, t.P(value)];
        else if (source == "REENGINE_HOME") Bed.Env(source, t.P(value));
        else if (source == "config") t.Write("box/data/config/settings.json", $"{{\"reEngineInstallDir\":{JsonSerializer.Serialize(t.P(value))}}}");

        Assert.Equal(0, source == "base/" ? Program.Run(args, t.Base + Path.DirectorySeparatorChar) : t.Run(args));
        Assert.Equal(exe, t.Started!.FileName);
    }

    [Fact]
    public void L11_PlayerStarted_LauncherArgsFirstThenPlayerOptionsInGivenOrder()
    {
        using var t = new Bed();
        var pkg = t.Package();
        var disc = t.Write("disc.cue");

        Assert.Equal(0, t.Run("--frames", "5", "--module", pkg, "--profile", "full", "--vsync", "--fullscreen",
            "--data-dir", t.Data, "--open", Path.GetRelativePath(Environment.CurrentDirectory, disc), "--rumble", "off", "--wait", "--autostart", "--cdda-volume", "0.5", "--no-vsync"));

        Assert.Equal(
            ["--module", pkg, "--data-dir", t.Data, "--config", t.P("box/data/config/settings.json"), "--log-dir", t.P("box/data/logs"),
             "--frames", "5", "--vsync", "--fullscreen", "--open", disc, "--rumble", "off", "--cdda-volume", "0.5", "--no-vsync"],
            t.Forwarded);
    }

    /// <summary>A real player (a script exiting 7): waiting modes return its code, a plain start 0.</summary>
    [Theory]
    [InlineData(7, "--wait")]
    [InlineData(7, "--fixture", "f.json")]
    [InlineData(0)]
    public void L11_RealPlayer_WaitingModesReturnItsExitCode(int expected, params string[] extra)
    {
        if (OperatingSystem.IsWindows()) return;
        using var t = new Bed();
        LauncherLoggerAndRunner.LaunchSeamForTests = null;
        var exe = t.Engine("app/base/engines", "0.4.0", exeText: "#!/bin/sh\nexit 7\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        Assert.Equal(expected, t.Run(t.Args(t.Package(), extra)));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void L12_LogFile_WrittenWithEnableLogs(bool enable)
    {
        using var t = new Bed();
        var logs = t.P("box/logs");
        Assert.Equal(0, t.Run(t.Args(t.Package(), "--log-dir", logs, enable ? "--enable-logs" : "--show-fps")));

        var files = Directory.Exists(logs) ? Directory.GetFiles(logs, "meadowvalley-backtoearth-slateone-04-launcher-*.log") : [];
        if (!enable)
        {
            Assert.Empty(files);
            return;
        }

        var text = File.ReadAllText(Assert.Single(files));
        Assert.Contains("[BOOT]", text);
        Assert.Contains("[LAUNCH]", text);
    }

    [Fact]
    public void L12_FatalError_WritesCrashBundleAndExits1()
    {
        using var t = new Bed();
        LauncherLoggerAndRunner.LaunchSeamForTests = null;
        var notAProgram = t.Write("bad.exe", "not a program");

        Assert.Equal(1, t.Run(t.Args(t.Package(), "--engine-dir", notAProgram)));

        var bundle = File.ReadAllText(Assert.Single(Directory.GetFiles(t.P("box/data/logs"), "crash-meadowvalley-backtoearth-slateone-04-*.txt")));
        Assert.Contains("[LAUNCH]", bundle);
        Assert.Contains("[FATAL]", bundle);
    }
}
