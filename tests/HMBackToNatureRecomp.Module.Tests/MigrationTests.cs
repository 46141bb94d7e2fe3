// M15 disc-manifest migration, M16 save and memory-card migration — the module's copies, run at its boot.
using System.Text.Json.Nodes;
using HMBackToNatureRecomp.Module.Contracts;
using HMBackToNatureRecomp.Module.Manifests;
using HMBackToNatureRecomp.Module.Saves;
using HMBackToNatureRecomp.Module.Tests.TestSupport;

namespace HMBackToNatureRecomp.Module.Tests;

public sealed class MigrationTests : IDisposable
{
    /// <summary>
    /// Legacy-shaped manifest: it has productCode rather than serialNumber, ingestedAtUtc, a
    /// preload dir with a leading "./" and a trailing slash, a backslash disc path with a ";1"
    /// suffix, an uppercase hash and an extra pluginKey object. The boot test checks how each of
    /// these is rewritten or carried over.
    /// </summary>
    private const string LegacyManifest =
        """{"moduleId":"hmbacktonature-recomp","productCode":"SLUS-01115","ingestedAtUtc":"2001-02-03T04:05:06Z","preloadRomDir":"./data/rom/","files":[{"discPath":".\\SLUS_011.15;1","sha256":"ABCD"}],"pluginKey":{"x":1}}""";

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temp root, and Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("mtests-b-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Tests write paths with forward slashes, and they are converted to the platform separator
    /// before being combined with the root.
    /// </summary>
    private string At(string relative) => Path.Combine(_root, relative.Replace('/', Path.DirectorySeparatorChar));

    private void Put(string relative, string content)
    {
        // File.WriteAllText does not create folders, so the parent is created first; the
        // folder-failure test also uses Put to place a plain file where a folder is expected.
        Directory.CreateDirectory(Path.GetDirectoryName(At(relative))!);
        File.WriteAllText(At(relative), content);
    }

    /// <summary>
    /// Lists every file at any depth under the root, giving the before and after listings that are
    /// compared around a migration.
    /// </summary>
    private string[] Files() => Directory.GetFiles(_root, "*", SearchOption.AllDirectories);

    /// <summary>The files a migration created, by the slot suffix of their names.</summary>
    private Dictionary<string, string> Created(string[] before, Action migrate)
    {
        // The before listing is taken before this call, so only files the migration writes show up
        // in the difference.
        migrate();
        // The key is the file name from its last "_slot" onward, e.g.
        // "memcard_SLUS-01115_slot1.mcr" gives "_slot1.mcr". If two new files shared a slot
        // suffix, ToDictionary would throw, so this also checks there is one output per slot and
        // extension.
        return Files().Except(before)
            .ToDictionary(p => Path.GetFileName(p)[Path.GetFileName(p).LastIndexOf("_slot", StringComparison.Ordinal)..], File.ReadAllText);
    }

    [Fact]
    public void ModuleBoot_MigratesTheLegacyDiscManifest()
    {
        using var kit = new ModuleTestKit();
        // Put gets an absolute path here, and Path.Combine returns a rooted second argument
        // unchanged, so the manifest goes into the kit's game-data folder and not into this
        // class's temp root.
        Put(Path.Combine(kit.GameDataDir, "disc_manifest.json"), LegacyManifest);

        // The manifest migration runs as part of Boot; nothing else in this test triggers it.
        kit.Boot(kit.Host());

        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(kit.GameDataDir, "disc_manifest.json")))!.AsObject();
        Assert.Equal(Slus01115ModuleConstants.ModuleId, (string?)manifest["moduleId"]);
        // productCode becomes serialNumber, "./data/rom/" is trimmed to "data/rom", and
        // ingestedAtUtc is renamed to verifiedAtUtc with its value unchanged.
        Assert.Equal(("SLUS-01115", "data/rom", "2001-02-03T04:05:06Z"), ((string?)manifest["serialNumber"], (string?)manifest["preloadRomDir"], (string?)manifest["verifiedAtUtc"]));
        // The disc path loses its leading ".\" and its ";1" suffix, the hash is lowercased, and
        // the keys are renamed to relativeFile and sha256Hex.
        Assert.Equal("""[{"relativeFile":"SLUS_011.15","sha256Hex":"abcd"}]""", manifest["files"]!.ToJsonString());
        // The unknown pluginKey object passes through unchanged.
        Assert.Equal("""{"x":1}""", manifest["pluginKey"]!.ToJsonString());
        Assert.False(manifest.ContainsKey("productCode"));
        // The untouched legacy text is the only file in config_history, so one migration writes
        // exactly one backup.
        Assert.Equal(LegacyManifest, File.ReadAllText(Directory.GetFiles(Path.Combine(kit.DataDir, "config_history")).Single()));
    }

    [Fact]
    public void ModuleBoot_CopiesLegacyMemoryCardsAndQuickSaves()
    {
        using var kit = new ModuleTestKit();
        // Both legacy names carry the module id and sit in saves/. The card is expected to get a
        // copy in memcards/, and the quick save a new name in saves/.
        Put(Path.Combine(kit.DataDir, "saves/memcard_hmbacktonature-recomp_slot1.mcr"), "card");
        Put(Path.Combine(kit.DataDir, "saves/hmbacktonature-recomp_slot2.rst"), "state");
        var before = Directory.GetFiles(kit.DataDir, "*", SearchOption.AllDirectories);

        kit.Boot(kit.Host());

        // Removing the before listing leaves only new files; a count of two means each legacy file
        // was copied once and nothing else was written.
        var created = Directory.GetFiles(kit.DataDir, "*", SearchOption.AllDirectories).Except(before).ToArray();
        Assert.Equal(2, created.Length);
        Assert.Equal("card", File.ReadAllText(created.Single(p => p.StartsWith(Path.Combine(kit.DataDir, "memcards", "memcard_")) && p.EndsWith("_slot1.mcr"))));
        Assert.Equal("state", File.ReadAllText(created.Single(p => p.StartsWith(Path.Combine(kit.DataDir, "saves")) && p.EndsWith("_slot2.rst"))));
    }

    [Fact]
    public void SaveCandidates_FollowNameOrderSkipEmptyFilesAndCopyOnce()
    {
        // Slot 1 has a serial-named card already in memcards and a legacy card in saves; slot 2
        // has an empty legacy card and a plain card; slot 3 has legacy and serial quick saves;
        // slot 4 has only a serial one.
        Put("profile/memcards/memcard_SLUS-01115_slot1.mcr", "serial-card");
        Put("profile/saves/memcard_hmbacktonature-recomp_slot1.mcr", "legacy-card");
        Put("profile/saves/memcard_hmbacktonature-recomp_slot2.mcr", "");
        Put("profile/memcards/memcard_slot2.mcr", "plain-card");
        Put("profile/saves/hmbacktonature-recomp_slot3.rst", "legacy-state");
        Put("profile/saves/SLUS-01115_slot3.rst", "serial-state");
        Put("profile/saves/SLUS-01115_slot4.rst", "serial-state-4");

        SaveMigrationReport report = null!;
        // The report is assigned inside the lambda so that Created can diff the files around the
        // call.
        var created = Created(Files(), () => report = SaveMigrationHelper.MigrateLegacySavesAndMemcardsIfNeeded(_root, "profile"));

        Assert.Equal((2, 2), (report.CopiedMemcards, report.CopiedQuickSaves));
        // Expected picks: slot 1 gets the legacy card, slot 2 skips the empty file for the plain
        // card, slot 3 takes the legacy state over the serial one, and slot 4 takes its only
        // candidate.
        Assert.Equal(
            new Dictionary<string, string> { ["_slot1.mcr"] = "legacy-card", ["_slot2.mcr"] = "plain-card", ["_slot3.rst"] = "legacy-state", ["_slot4.rst"] = "serial-state-4" },
            created);
        // A second run over the same root copies nothing, because the first run's outputs are
        // already in place.
        report = SaveMigrationHelper.MigrateLegacySavesAndMemcardsIfNeeded(_root, "profile");
        Assert.Equal((0, 0), (report.CopiedMemcards, report.CopiedQuickSaves));
        // A profile name that climbs out of the root throws instead of being resolved.
        Assert.Contains("Containment Violation", Assert.Throws<InvalidOperationException>(() => SaveMigrationHelper.MigrateLegacySavesAndMemcardsIfNeeded(_root, "../elsewhere")).Message);
    }

    [Fact]
    public void SaveCopy_ThatCannotCreateItsFolder_IsAReportWarning()
    {
        Put("profile/saves/memcard_slot1.mcr", "card");
        // A plain file named memcards sits where the target folder must be created, so creating
        // that folder fails.
        Put("profile/memcards", "a file where the folder goes");

        // The failure does not escape the helper: no exception, no copy, and exactly one tagged
        // warning.
        var report = SaveMigrationHelper.MigrateLegacySavesAndMemcardsIfNeeded(_root, "profile");

        Assert.Equal(0, report.CopiedMemcards);
        Assert.StartsWith("[SAVE_MIGRATION_WARN]", Assert.Single(report.Warnings));
    }

    [Theory]
    [InlineData(".\\data\\rom\\GAME.BIN;1", "data/rom/GAME.BIN")]
    [InlineData("././/x/", "x")]
    [InlineData("a..b/c", "a..b/c")]
    [InlineData("/abs/rom", null)]
    [InlineData("../rom", null)]
    [InlineData("C:rom", null)]
    [InlineData("\\\\server\\share\\rom", null)]
    [InlineData("./;1", null)]
    public void PreloadPaths_AreMadeRelativeOrRefused(string raw, string? expected)
    {
        // A null expectation marks inputs that must throw: rooted, parent-climbing, drive-relative
        // and UNC paths, and "./;1", which is empty once "./" and ";1" are stripped. Accepted
        // inputs are reduced, e.g. "././/x/" collapses to "x", while "a..b/c" stays because ".."
        // only appears inside a segment.
        if (expected is null)
        {
            Assert.Contains("Containment Violation", Assert.Throws<InvalidOperationException>(() => DiscManifestMigrator.NormalizePreloadRelativePath(raw)).Message);
        }
        else
        {
            Assert.Equal(expected, DiscManifestMigrator.NormalizePreloadRelativePath(raw));
        }
    }

    [Theory]
    [InlineData("gamedata/b.bin|gamedata/sub/z.cue", null, "gamedata/sub/z.cue")]       // any .cue beats every .bin
    [InlineData("gamedata/B.cue|gamedata/a.cue", null, "gamedata/a.cue")]                // name order ignores case
    [InlineData("gamedata/_meta/x.cue|gamedata/y.bin", null, "gamedata/y.bin")]          // _meta is never picked
    [InlineData("data/rom/r.cue|gamedata/g.iso", null, "gamedata/g.iso")]                // gamedata before the preload dir
    [InlineData("data/rom/r.cue", null, "data/rom/r.cue")]
    [InlineData("gamedata/disc/m.bin|gamedata/a.cue", "disc/m.bin", "gamedata/disc/m.bin")] // an existing manifest path wins
    public void PrimaryImage_PickOrder(string files, string? manifestPath, string expected)
    {
        // Every listed image is created under the root, and the manifest holds only moduleId plus
        // an optional primaryImagePath.
        foreach (var file in files.Split('|')) Put(file, "image");
        var legacy = new JsonObject { ["moduleId"] = "hmbacktonature-recomp" };
        if (manifestPath is not null) legacy["primaryImagePath"] = manifestPath;
        Put("gamedata/disc_manifest.json", legacy.ToJsonString());

        // Even this near-empty manifest counts as legacy and is rewritten.
        Assert.True(DiscManifestMigrator.MigrateIfNeeded(_root).Migrated);

        // The chosen image is stored as an absolute path under the root, and a manifest value such
        // as "disc/m.bin" resolves against gamedata.
        Assert.Equal(At(expected), (string?)JsonNode.Parse(File.ReadAllText(At("gamedata/disc_manifest.json")))!["primaryImagePath"]);
    }

    [Theory]
    [InlineData("../outside.cue")]
    [InlineData("/elsewhere/outside.cue")]
    public void ManifestImagePathsOutsideTheDataFolder_AreRefused(string primary)
    {
        var text = new JsonObject { ["moduleId"] = "hmbacktonature-recomp", ["primaryImagePath"] = primary }.ToJsonString();
        Put("gamedata/disc_manifest.json", text);

        // The refusal happens before anything is written: the call throws and the manifest text
        // stays byte for byte the same.
        Assert.Contains("Containment Violation", Assert.Throws<InvalidOperationException>(() => DiscManifestMigrator.MigrateIfNeeded(_root)).Message);
        Assert.Equal(text, File.ReadAllText(At("gamedata/disc_manifest.json")));
    }

    [Fact]
    public void ModuleBoot_LogsARefusedManifestPathAndGoesOn()
    {
        using var kit = new ModuleTestKit();
        // "../../etc" climbs above the data folder, which makes the migrator throw during boot.
        var text = new JsonObject { ["moduleId"] = "hmbacktonature-recomp", ["preloadRomDir"] = "../../etc" }.ToJsonString();
        var path = Path.Combine(kit.Dir("gamedata"), "disc_manifest.json");
        File.WriteAllText(path, text);

        kit.Boot(kit.Host());

        // Boot catches that refusal, logs it as a warning and still reaches READY, and the
        // manifest file is left as it was.
        Assert.Contains("[WARN] [MIGRATE] Fail-Closed Containment Violation", kit.Log);
        Assert.Contains("[READY]", kit.Log);
        Assert.Equal(text, File.ReadAllText(path));
    }

    [Theory]
    [InlineData("current", "[DISC_METADATA_INVALID]")]
    [InlineData("{", "[DISC_MANIFEST_CORRUPT]")]
    public void CurrentOrUnreadableManifests_AreLeftAlone(string kind, string warningTag)
    {
        Put("gamedata/disc.cue", "image");
        // "current" is a schemaVersion 1 manifest whose hash is not hex, which gives
        // DISC_METADATA_INVALID; "{" is unparseable JSON, which gives DISC_MANIFEST_CORRUPT.
        var text = kind == "current"
            ? new JsonObject
            {
                ["schemaVersion"] = 1,
                ["moduleId"] = Slus01115ModuleConstants.ModuleId,
                ["serialNumber"] = "SLUS-01115",
                ["primaryImagePath"] = At("gamedata/disc.cue"),
                ["files"] = new JsonArray(new JsonObject { ["relativeFile"] = "SLUS_011.15", ["sha256Hex"] = "not-a-hash" }),
            }.ToJsonString()
            : kind;
        Put("gamedata/disc_manifest.json", text);

        var result = DiscManifestMigrator.MigrateIfNeeded(_root);

        Assert.False(result.Migrated);
        Assert.StartsWith(warningTag, Assert.Single(result.Warnings));
        Assert.Equal(text, File.ReadAllText(At("gamedata/disc_manifest.json")));
        // Neither case rewrites the manifest or creates a config_history backup under the root.
        Assert.False(Directory.Exists(At("config_history")));
    }
}
