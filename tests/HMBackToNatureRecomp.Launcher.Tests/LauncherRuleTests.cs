/*
 * Tests how the launcher parses arguments, enforces folder containment, chooses the module
 * package, disc media and engine, and migrates settings and legacy disc manifests. Each test
 * builds a fresh Bed in a using block, which gives it its own root folder. Run returns the exit
 * code, with 0 for success, 2 for a parse error, 3 for a containment failure and 4 for a missing
 * or refused input. The tests then check Err for the message, Started for whether a player was
 * started, Forwarded for the arguments passed on, and the files left on disk.
 */
using System.Text.Json.Nodes;
using HMBackToNatureRecomp.Launcher.Manifests;
using HMBackToNatureRecomp.Launcher.Settings;

namespace HMBackToNatureRecomp.Launcher.Tests;

/// <summary>The rules, branches and error paths the launcher's jobs rest on.</summary>
public sealed class LauncherRuleTests
{
    /// <summary>
    /// Each row gives the expected message and then the arguments appended after the package. In
    /// the '--data-dir' row, '--wait' follows the option, so the option counts as having no value.
    /// 'NaN' falls outside 0 to 1, and '-1' is not accepted as a whole number.
    /// </summary>
    [Theory]
    [InlineData("'--module' requires a value", "--module")]
    [InlineData("'--data-dir' requires a value", "--data-dir", "--wait")]
    [InlineData("'--cdda-volume' expects a number from 0 to 1", "--cdda-volume", "NaN")]
    [InlineData("'--port' expects a whole number", "--port", "http")]
    [InlineData("'--frames' expects a whole number", "--frames", "-1")]
    [InlineData("'--vsync' takes 'on' or 'off'", "--vsync", "maybe")]
    [InlineData("Unexpected argument 'stray'", "stray")]
    public void ParseError_NamesTheOptionAndExits2(string message, params string[] args)
    {
        using var t = new Bed();
        // Every parse failure must map to exit code 2, not to the containment code (3) or the
        // missing-input code (4).
        Assert.Equal(2, t.Run(t.Args(t.Package(), args)));
        Assert.Contains(message, t.Err.ToString());
    }

    /// <summary>
    /// Under isolation, both folders must stay inside the test boundary, which is why box/logs
    /// passes. Without isolation, an outside log folder is allowed but an outside save folder still
    /// fails with the general containment message.
    /// </summary>
    [Theory]
    [InlineData(true, "--log-dir", "elsewhere/logs", 3)]
    [InlineData(true, "--save-dir", "elsewhere", 3)]
    [InlineData(true, "--log-dir", "box/logs", 0)]
    [InlineData(false, "--log-dir", "elsewhere/logs", 0)]
    [InlineData(false, "--save-dir", "elsewhere", 3)]
    public void Containment_FolderOutsideBoundaryOrDataDir_Exits3(bool isolated, string option, string path, int expected)
    {
        using var t = new Bed();
        if (isolated) Bed.Env("APP_ISOLATED_TEST", "1");
        Assert.Equal(expected, t.Run(t.Args(t.Package(), option, t.P(path))));
        // The expected message must appear only when the exit code is 3. Runs that succeed must
        // print neither message.
        Assert.Equal(expected == 3, t.Err.ToString().Contains(isolated ? "outside the isolated test boundary" : "Containment Violation"));
        // A player is started only on success, so a containment failure is caught before anything
        // is launched.
        Assert.Equal(expected == 0, t.Started is not null);
    }

    [Fact]
    public void DefaultPackage_FirstExistingCandidateWins_MissingExplicitIsNotReplaced()
    {
        using var t = new Bed();
        // Two packages exist in candidate locations. The .recomp file must win over
        // module.recomp.json, and it shows up as the second forwarded argument.
        var recomp = t.Package("app/base/MeadowValley-BackToEarth-SlateOne-04.recomp");
        t.Package("app/base/app/module.recomp.json");

        Assert.Equal(0, t.Run("--data-dir", t.Data));
        Assert.Equal(recomp, t.Forwarded[1]);

        // Started is cleared so the null check further down applies only to the second run.
        t.Started = null;
        // An explicit --module that does not exist must end with code 4. It must not fall back to
        // the package that the first run found.
        Assert.Equal(4, t.Run("--data-dir", t.Data, "--module", t.P("missing.recomp")));
        Assert.Contains("Module package not found", t.Err.ToString());
        Assert.Null(t.Started);
    }

    /// <summary>
    /// A .recomp package holding generated C# or a disc image is refused. Without a recipe, the two
    /// package forms report different messages.
    /// </summary>
    [Theory]
    [InlineData("pkg/m.recomp", true, "gen/Module.g.cs", "unexpected generated C#")]
    [InlineData("pkg/m.recomp", true, "disc/game.bin", "disc image 'disc/game.bin'")]
    [InlineData("pkg/module.recomp.json", false, "readme.txt", "Missing clean-room AOT recipe")]
    [InlineData("pkg/m.recomp", false, "readme.txt", "missing required 'aot-recipe.json'")]
    public void Package_RefusedWhenNotCleanRoomOrWithoutRecipe_Exits4(string rel, bool recipe, string extra, string message)
    {
        using var t = new Bed();
        Assert.Equal(4, t.Run(t.Args(t.Package(rel, recipe: recipe, extra: [extra]))));
        Assert.Contains(message, t.Err.ToString());
        Assert.Null(t.Started);
    }

    /// <summary>Files are relative to Root; the expected pick is handed on as --preload-media, or none.</summary>
    [Theory]
    [InlineData("box/data/rom/a.bin|box/data/rom/disc2/z.cue", "box/data/rom/disc2/z.cue")]
    [InlineData("box/data/rom/B.iso|box/data/rom/a.chd", "box/data/rom/a.chd")]
    [InlineData("box/data/rom/x.bin|app/base/data/rom/y.cue", "box/data/rom/x.bin")]
    [InlineData("pkg/data/rom/m.iso|box/data/rom/notes.txt", "pkg/data/rom/m.iso")]
    [InlineData("box/data/rom/a.bin|box/data/gamedata/disc_manifest.json", "")]
    public void MediaPick_CueFirstThenNameInFirstRomFolderWithMedia(string files, string expected)
    {
        using var t = new Bed();
        // Only the paths matter here. The "{}" content is just filler.
        foreach (var f in files.Split('|')) t.Write(f, "{}");
        // Worked rows: z.cue in a rom subfolder beats a.bin. The box rom folder beats app/base.
        // The pkg rom folder is used when the box folder holds only notes.txt. With
        // disc_manifest.json present, a.bin produces no flag.
        Assert.Equal(0, t.Run(t.Args(t.Package())));

        var forwarded = t.Forwarded;
        // When a pick is expected, the --preload-media pair must sit at positions 8 and 9 of the
        // forwarded arguments.
        if (expected.Length == 0) Assert.DoesNotContain("--preload-media", forwarded);
        else Assert.Equal(["--preload-media", t.P(expected)], forwarded[8..10]);
    }

    /// <summary>
    /// --verify needs media to work with. An explicit --disc or --preload-media that names a
    /// missing file, or a folder with no media, also fails with code 4.
    /// </summary>
    [Theory]
    [InlineData(4, "--verify")]
    [InlineData(0, "--verify", "--disc", "disc.cue")]
    [InlineData(4, "--disc", "missing.cue")]
    [InlineData(4, "--preload-media", "nomedia")]
    public void MediaChecks_VerifyWithoutMediaOrMissingExplicitMedia_Exit4(int expected, params string[] args)
    {
        using var t = new Bed();
        t.Write("disc.cue");
        t.Write("nomedia/readme.txt");
        // Option names are kept as they are, and every other token becomes a full path under the
        // test root. That way 'disc.cue' points at the file written just above.
        var resolved = args.Select(a => a.StartsWith("--", StringComparison.Ordinal) ? a : t.P(a)).ToArray();

        Assert.Equal(expected, t.Run(t.Args(t.Package(), resolved)));
        Assert.Equal(expected == 0, t.Started is not null);
    }

    [Theory]
    [InlineData("--dry-run")]
    [InlineData("--verify")]
    public void DryRunAndVerify_StartPlayerButMigrateAndSeedNothing(string mode)
    {
        using var t = new Bed();
        // The schema-1 settings text, used below to prove that the file is left byte for byte.
        const string v1 = "{\"schemaVersion\":1}";
        var cfg = t.Write("box/data/config/settings.json", v1);
        t.Write("box/data/memcards/memcard_slot1.mcr", "card");

        // t.Write returns the full path of the file it wrote, so the disc path can be built
        // inline.
        Assert.Equal(0, t.Run(t.Args(t.Package(), mode, "--profile", "full", "--disc", t.Write("disc.cue"))));

        Assert.Contains(mode, t.Forwarded);
        // Neither mode may migrate settings, create a config_history backup, or add a memory card
        // next to the one already there.
        Assert.Equal(v1, File.ReadAllText(cfg));
        Assert.False(Directory.Exists(t.P("box/data/config_history")));
        Assert.Single(Directory.GetFiles(t.P("box/data/memcards")));
    }

    /// <summary>
    /// Leaves under one engines root, "version flags": r = .ready, p = a *.part file, m&lt;v&gt; =
    /// engine.manifest.json naming version v. Leaves below 0.3.0 need no .ready.
    /// </summary>
    [Theory]
    [InlineData("0.4.x", "0.4.0", "0.4.0 r;0.4.2", "0.4.0")]
    [InlineData("0.2.x", "0.2.0", "0.2.0;0.2.1 p", "0.2.0")]
    [InlineData("0.4.x", "0.4.0", "0.4.0 r;0.4.2 rm0.3.9", "0.4.0")]
    [InlineData("1.2.x", "1.2.0-beta", "1.2.0-beta r;1.2.0 r;1.2.0-hf.2 r;1.2.0-hf.10 r", "1.2.0-hf.10")]
    [InlineData("0.1.x\",\"0.2.x", "0.1.0", "0.2.0;0.1.5", "0.1.5")]
    public void SideBySideEngines_ReadyPartManifestHotfixAndTrackOrder(string tracks, string min, string leaves, string expected)
    {
        using var t = new Bed();
        foreach (var spec in leaves.Split(';'))
        {
            // Each spec reads "version flags", for example "0.4.2 rm0.3.9". A spec with no space
            // gets empty flags.
            var (version, flags) = (spec.Split(' ')[0], spec.Contains(' ') ? spec.Split(' ')[1] : "");
            t.Engine("e", version, ready: flags.Contains('r'));
            if (flags.Contains('p')) t.Write($"e/reSlate/{version}/install.part", "");
            // The text after 'm' runs to the end of the flags and becomes the manifest's version.
            // In "rm0.3.9" that gives 0.3.9, which sits outside track 0.4.x, so that leaf is
            // rejected.
            if (flags.IndexOf('m') is var m and >= 0) t.Write($"e/reSlate/{version}/engine.manifest.json", $"{{\"version\":\"{flags[(m + 1)..]}\"}}");
        }

        // A tracks value such as 0.1.x","0.2.x carries its own quotes, so it becomes a two-element
        // array. The fifth row then picks 0.1.5 over the newer 0.2.0, because 0.1.x is listed
        // first.
        var pkg = t.Package(engine: $"\"engineVersion\":\"{min}\",\"supportedEngineTracks\":[\"{tracks}\"]");
        Assert.Equal(0, t.Run(t.Args(pkg, "--engines-root", t.P("e"))));
        // Worked rows: 0.4.2 lacks .ready, so 0.4.0 wins. 0.2.1 has a .part file, so 0.2.0 wins.
        // Among the 1.2.x leaves, hf.10 beats hf.2, which shows the hotfix suffix is compared as a
        // number.
        Assert.Equal(t.P($"e/reSlate/{expected}/reSlate.Player.exe"), t.Started!.FileName);
    }

    /// <summary>--engine-dir is final: a leaf it refuses is not replaced by the engine under the base dir.</summary>
    [Theory]
    [InlineData("leaf", true)]
    [InlineData("root", true)]
    [InlineData("exe", true)]
    [InlineData("leaf+manifest", false)]
    [InlineData("leaf+part", false)]
    public void ExplicitEngineDir_LeafRootOrExe_RefusedLeafIsFinal(string setup, bool found)
    {
        using var t = new Bed();
        // A compatible engine always sits under the base dir. A refused --engine-dir must still
        // end with code 4 rather than reach it.
        t.Engine("app/base/engines", "0.4.0");
        // The leaf is given .ready only in the root case. The rows show a leaf passed directly is
        // accepted without it.
        var exe = setup == "exe" ? t.Write("x/custom.exe") : t.Engine("x", "0.4.1", ready: setup == "root");
        if (setup.EndsWith("part", StringComparison.Ordinal)) t.Write("x/reSlate/0.4.1/install.part", "");
        if (setup.EndsWith("manifest", StringComparison.Ordinal)) t.Write("x/reSlate/0.4.1/engine.manifest.json", "{\"version\":\"0.5.0\"}");
        // Chooses what --engine-dir points at: the exe file itself, the engines root x, or the
        // leaf folder that holds the exe.
        var dir = setup switch { "exe" => exe, "root" => t.P("x"), _ => Path.GetDirectoryName(exe)! };

        var rc = t.Run(t.Args(t.Package(), "--engine-dir", dir));

        // A leaf whose manifest names 0.5.0, or that holds a .part file, is refused with code 4,
        // and no player is started.
        Assert.Equal(found ? 0 : 4, rc);
        Assert.Equal(found ? exe : null, t.Started?.FileName);
    }

    /// <summary>Isolated: REENGINE_HOME outside the boundary is not searched.</summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void NoCompatibleEngine_MessageAndExit4(bool isolatedWithOutsideHome)
    {
        using var t = new Bed();
        LauncherLoggerAndRunner.LaunchSeamForTests = null;
        if (isolatedWithOutsideHome)
        {
            Bed.Env("APP_ISOLATED_TEST", "1");
            t.Engine("outside/engines", "0.4.0");
            // REENGINE_HOME is set to a folder outside the isolated boundary. Under isolation, no
            // engine is found there.
            Bed.Env("REENGINE_HOME", t.P("outside/reEngine"));
        }

        Assert.Equal(4, t.Run(t.Args(t.Package())));
        // The message names the default package's track and minimum version.
        Assert.Contains("Unable to locate compatible reSlate (0.4.x >= 0.4.0)", t.Err.ToString());
    }

    /// <summary>A schema-1 file (single quotes for double) and the value one rule writes.</summary>
    [Theory]
    [InlineData("{'resolutionScale':3}", "resolutionScale", "4")]
    [InlineData("{'targetFps':20}", "targetFps", "30")]
    [InlineData("{'widescreen16By9':true}", "aspectRatioMode", "'horPlus16By9'")]
    [InlineData("{'aspectRatioMode':'16:9'}", "isWidescreen16By9", "true")]
    [InlineData("{'fullscreen':true}", "isFullscreen", "true")]
    [InlineData("{'overscanCropPx':{'top':100,'left':-3}}", "overscanCropPx", "{'top':64,'bottom':0,'left':0,'right':0}")]
    [InlineData("{'fastForwardMultiplier':8}", "fastForwardMultiplier", "4")]
    [InlineData("{'BACKENDID':'parallel-cpu'}", "backendId", "'parallelCpu'")]
    [InlineData("{'BACKENDID':'vulkan'}", "BACKENDID", "missing")]
    [InlineData("{'controlMode':1}", "controlMode", "'classicTank'")]
    [InlineData("{'frameRateMode':'unlocked'}", "frameRateMode", "'enhanced'")]
    [InlineData("{'appId':'reStation'}", "appId", "'reslate'")]
    [InlineData("{'padPort2Type':'DIGITAL'}", "padPort2Type", "'digital'")]
    [InlineData("{'schemaVersion':5,'pgxpEnabled':false}", "schemaVersion", "5")]
    [InlineData("{'lastDiscPath':'  '}", "lastDiscPath", "missing")]
    [InlineData("{'custom':{'a':1}}", "custom", "{'a':1}")]
    [InlineData("{'metadataJson':{'indoorWidthClampPx':700}}", "metadataJson.indoorWidthClampPx", "'640'")]
    [InlineData("{'metadataJson':{'isHudPinned4By3':'off'}}", "metadataJson.isHudPinned4By3", "'false'")]
    [InlineData("{'metadataJson':{'stickDeadzoneOuterPercent':120}}", "metadataJson.stickDeadzoneOuterPercent", "'100'")]
    [InlineData("{'keyBindings':{'moveForward':30,'up':31}}", "keyBindings.bindings.DPadUp", "31")]
    [InlineData("{'keyBindings':{'bindings':{'QuickSave':70},'up':31}}", "keyBindings.bindings.DPadUp", "26")]
    [InlineData("{'modernActionBindings':{'showMap':[10,11],'farmMap':[11,12,13]}}", "modernActionBindings.map", "[10,11,12]")]
    public void SettingsMigrator_NormalisesEachValue(string input, string path, string expected)
    {
        using var t = new Bed();
        // t.Q turns the single quotes in the row into double quotes.
        var cfg = t.Write("box/data/config/settings.json", t.Q(input));

        // Every row must count as a migration, including the row that already carries
        // schemaVersion 5.
        Assert.True(SettingsMigrator.MigrateAllIfNeeded(t.Data, cfg).Migrated);

        JsonNode? node = Bed.Json(cfg);
        // Walks the dotted path one key at a time. A missing key, or a value that is not an
        // object, ends the walk as null, which is compared as "missing".
        foreach (var key in path.Split('.')) node = node is JsonObject o && o.TryGetPropertyValue(key, out var v) ? v : null;
        // Worked rows: top 100 is capped at 64, left -3 rises to 0, and the missing sides are
        // filled with 0. showMap [10,11] and farmMap [11,12,13] merge to [10,11,12]. An existing
        // bindings object sets DPadUp to 26 and ignores 'up':31.
        Assert.Equal(t.Q(expected), node?.ToJsonString() ?? "missing");
    }

    /// <summary>
    /// The settings template with one change merged in. A current file is left byte for byte with no
    /// backup; any other is rewritten once with a backup, and the rewritten file is then current.
    /// </summary>
    [Theory]
    [InlineData("{}", false)]
    [InlineData("{'schemaVersion':5,'masterVolume':7,'extra':[1]}", false)]
    [InlineData("{'schemaVersion':'2'}", true)]
    [InlineData("{'appId':' restation '}", true)]
    [InlineData("{'backendId':'GL'}", true)]
    [InlineData("{'pgxpEnabled':true}", true)]
    [InlineData("{'isWidescreen16By9':true}", true)]
    [InlineData("{'overscanCropPx':{'top':1}}", true)]
    [InlineData("{'metadataJson':{'indoorWidthClampPx':320}}", true)]
    [InlineData("{'modernControllerBindings':{'MoveUp':[2001]}}", true)]
    [InlineData("{'keyBindings':{'moveForward':30}}", true)]
    public void SettingsMigrator_CurrentFileLeftAlone_OthersMigratedOnce(string change, bool migrates)
    {
        using var t = new Bed();
        // The template is embedded in the launcher assembly, and a copy of it counts as a current
        // file.
        using var template = typeof(Program).Assembly.GetManifestResourceStream("HMBackToNatureRecomp.Launcher.SettingsExample.json")!;
        var root = JsonNode.Parse(template)!.AsObject();
        // DeepClone is needed because a JsonNode that already belongs to the parsed change cannot
        // be added to a second parent.
        foreach (var (key, value) in JsonNode.Parse(t.Q(change))!.AsObject()) root[key] = value?.DeepClone();
        var cfg = t.Write("box/data/config/settings.json", root.ToJsonString());
        var history = t.P("box/data/config_history");

        Assert.Equal(migrates, SettingsMigrator.MigrateAllIfNeeded(t.Data, cfg).Migrated);
        // Each migration writes exactly one backup into config_history, and a file left alone gets
        // none.
        Assert.Equal(migrates ? 1 : 0, Directory.Exists(history) ? Directory.GetFiles(history).Length : 0);
        if (!migrates)
        {
            Assert.Equal(root.ToJsonString(), File.ReadAllText(cfg));
            return;
        }

        var rewritten = File.ReadAllText(cfg);
        // The second call must find the rewritten file current and must not touch it again.
        Assert.False(SettingsMigrator.MigrateAllIfNeeded(t.Data, cfg).Migrated);
        Assert.Equal(rewritten, File.ReadAllText(cfg));
    }

    /// <summary>A legacy manifest with one path that leaves the data folder: refused, file untouched.</summary>
    [Theory]
    [InlineData("'preloadRomDir':'../rom'")]
    [InlineData("'preloadRomDir':'C:/rom'")]
    [InlineData("'primaryImagePath':'gamedata/../../../x.cue'")]
    [InlineData("'primaryImagePath':'{root}/x.cue'")]
    [InlineData("'files':[{'relativeFile':'a/../../x.bin'}]")]
    public void DiscManifest_PathLeavingDataFolder_Refused(string field)
    {
        using var t = new Bed();
        // The manifest carries the module id along with one field whose path escapes the data
        // folder.
        var manifest = t.Write("box/data/gamedata/disc_manifest.json", t.Q("{'moduleId':'hmbacktonature-recomp'," + field + "}"));
        var before = File.ReadAllText(manifest);

        // The migrator throws rather than returning a result, and the file text must stay
        // unchanged.
        var ex = Assert.Throws<InvalidOperationException>(() => DiscManifestMigrator.MigrateIfNeeded(t.Data));
        Assert.Contains("Containment Violation", ex.Message);
        Assert.Equal(before, File.ReadAllText(manifest));
    }

    /// <summary>With no stored image: gamedata before the rom folder, then extension order, then name; _meta skipped.</summary>
    [Theory]
    [InlineData("gamedata/x.bin|gamedata/y.cue", "gamedata/y.cue")]
    [InlineData("rom/a.cue|gamedata/sub/b.iso", "gamedata/sub/b.iso")]
    [InlineData("gamedata/B.bin|gamedata/a.bin", "gamedata/a.bin")]
    [InlineData("gamedata/_meta/m.cue|rom/r.bin", "rom/r.bin")]
    public void DiscManifest_PrimaryImagePickOrder(string files, string expected)
    {
        using var t = new Bed();
        // Only the listed image files exist under box/data. Their contents do not matter.
        foreach (var f in files.Split('|')) t.Write("box/data/" + f);
        // The manifest names no primaryImagePath, so the migrator has to choose one from the
        // files.
        t.Write("box/data/gamedata/disc_manifest.json", t.Q("{'moduleId':'hmbacktonature-recomp','serialNumber':'SLUS-01115'}"));

        Assert.True(DiscManifestMigrator.MigrateIfNeeded(t.Data).Migrated);
        // Worked rows: gamedata/sub/b.iso beats rom/a.cue, so folders are searched in order and
        // include subfolders. a.bin beats B.bin by name. A cue file under _meta is skipped, so
        // rom/r.bin wins.
        Assert.Equal(t.P("box/data/" + expected), (string?)Bed.Json(t.P("box/data/gamedata/disc_manifest.json"))["primaryImagePath"]);
    }
}
