/*
 * Prepares and starts an external player process for a recompiled module. It locates the module
 * package, scans it and seeds the settings file, picks disc media, resolves a compatible engine
 * executable and builds the player's argument list. The module path found first feeds manifest
 * loading and the forwarded arguments, and the auto-selected media path feeds both media
 * validation and those arguments. The settings file at the configured path is shared state:
 * SeedAndApplyLauncherSettings writes the install directories to it, and ReadPersistedSuiteDirs
 * later reads them back to widen the engine search. LaunchSeamForTests is static and replaces the
 * real process start whenever it is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Foundation.Core;
using HMBackToNatureRecomp.Launcher.Settings;
using reEngine.Core.Aot;
using reEngine.Core.Bootstrap;
using reEngine.Core.Manifests;
using reEngine.Core.Resolution;
using reStation.Contracts;
using reStation.Core;

namespace HMBackToNatureRecomp.Launcher;

internal static class LauncherContainmentAndModule
{
    /// <summary>
    /// Name of the embedded settings template that TryLoadExampleTemplate reads when no
    /// settings.example.json exists in the base directory.
    /// </summary>
    private const string SettingsExampleResource = "HMBackToNatureRecomp.Launcher.SettingsExample.json";

    /// <summary>
    /// Compared case-insensitively against Path.GetExtension, which includes the leading dot. The
    /// list drives both automatic media selection and the check on a --preload-media directory.
    /// </summary>
    private static readonly string[] MediaExtensions =
    {
        ".m3u", ".cue", ".bin", ".chd", ".iso", ".img", ".pbp", ".zip", ".7z",
    };

    /// <summary>
    /// An explicit path always wins and must exist. Otherwise the first existing candidate is taken
    /// in a fixed order: the app subfolder before the base folder, and the named packages before
    /// the loose json manifest. The error reports the first candidate as its file name.
    /// </summary>
    internal static string ResolveModulePackagePath(string baseDir, string? explicitModulePath)
    {
        if (!string.IsNullOrWhiteSpace(explicitModulePath))
        {
            // GetFullPath resolves a relative explicit path against the current working directory,
            // not against baseDir.
            var explicitResolved = Path.GetFullPath(explicitModulePath);
            if (!File.Exists(explicitResolved))
            {
                throw new FileNotFoundException($"Module package not found: '{explicitResolved}'.", explicitResolved);
            }

            return explicitResolved;
        }

        var fullBase = Path.GetFullPath(baseDir);
        var candidates = new[]
        {
            Path.Combine(fullBase, "app", "MeadowValley-BackToEarth-SlateOne-04.recomp"),
            Path.Combine(fullBase, "MeadowValley-BackToEarth-SlateOne-04.recomp"),
            Path.Combine(fullBase, "app", "HMBackToNatureRecomp.recomp"),
            Path.Combine(fullBase, "HMBackToNatureRecomp.recomp"),
            Path.Combine(fullBase, "app", "module.recomp.json"),
            Path.Combine(fullBase, "module.recomp.json"),
        };

        return candidates.FirstOrDefault(File.Exists)
            ?? throw new FileNotFoundException(
                "Could not locate MeadowValley-BackToEarth-SlateOne-04.recomp, HMBackToNatureRecomp.recomp, or module.recomp.json.",
                candidates[0]);
    }

    /// <summary>
    /// Creates the cache and rom directories, scans the package, loads the manifest and checks the
    /// recipe. It touches settings only for real runs, so any thrown check leaves the config file
    /// as it was.
    /// </summary>
    internal static ReStationModuleManifest ValidateCleanRoomAndLoadManifest(
        string modulePath,
        string baseDir,
        AppEnvironment env,
        LauncherCliOptions options,
        LauncherLogSession log)
    {
        Directory.CreateDirectory(Path.Combine(env.DataDirectory, "cache"));
        var romDir = Path.Combine(env.DataDirectory, "rom");
        Directory.CreateDirectory(romDir);
        var keepPath = Path.Combine(romDir, ".keep");
        // The placeholder is written only once and never overwritten.
        if (!File.Exists(keepPath))
        {
            File.WriteAllText(keepPath, "# Place legally dumped SLUS-01115 disc image here.\n");
        }

        var aot = new AotCacheManager(env.DataDirectory);
        var scan = aot.ValidateCleanRoomRecompPackage(modulePath);
        // The package scan runs before the manifest is parsed, so a package that fails the scan is
        // never loaded.
        if (!scan.IsClean)
        {
            throw new InvalidDataException($"Clean-room package check failed for '{modulePath}': {scan.Summary}");
        }

        var manifest = ReStationModuleManifest.LoadFromFile(modulePath);
        EnsureAotRecipePresent(modulePath, manifest);

        // Verify-only and dry runs leave the config file untouched.
        if (!options.VerifyOnly && !env.DryRun)
        {
            SeedAndApplyLauncherSettings(env, baseDir, options, log);
        }

        // When the manifest names no recipe, the log shows the same default name that
        // EnsureAotRecipePresent looks for.
        log.Info("CLEANROOM", $"Verified clean-room module '{manifest.ModuleId}' v{manifest.Version} (recipe='{manifest.AotRecipe ?? "aot-recipe.json"}').");
        return manifest;
    }

    /// <summary>
    /// The three rom directories are searched in order, and the first one holding any media wins,
    /// even if a later one holds a .cue. Within a directory, .cue files come first, then paths in
    /// case-insensitive order. For example, a.bin and b.cue give b.cue, while a.bin and b.bin give
    /// a.bin. Returns null when nothing matches.
    /// </summary>
    internal static string? SelectPrimaryPreloadMediaFile(string dataDir, string baseDir, string? modulePath = null)
    {
        // Falls back to baseDir when no module path is given or the reader returns null.
        var moduleRoot = string.IsNullOrWhiteSpace(modulePath)
            ? baseDir
            : RecompPackageReader.ResolveModuleRootDirectory(modulePath) ?? baseDir;

        var romDirs = new[]
        {
            Path.Combine(dataDir, "rom"),
            Path.Combine(baseDir, "data", "rom"),
            Path.Combine(moduleRoot, "data", "rom"),
        };

        foreach (var romDir in romDirs)
        {
            if (!Directory.Exists(romDir))
            {
                continue;
            }

            // The search is recursive and orders whole paths, so subfolder names take part in the
            // tie-break.
            var selected = Directory.EnumerateFiles(romDir, "*", SearchOption.AllDirectories)
                .Where(f => MediaExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                .OrderBy(f => f.EndsWith(".cue", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(f => f, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();

            if (selected != null)
            {
                return Path.GetFullPath(selected);
            }
        }

        return null;
    }

    /// <summary>
    /// Explicit --disc and --preload-media targets are checked in every mode. The missing-media
    /// error is raised only in verify-only mode, and only when there is no explicit path, no
    /// auto-selected media and no extracted disc manifest.
    /// </summary>
    internal static void ValidateByoMediaAvailability(LauncherCliOptions options, AppEnvironment env, string? preloadMedia)
    {
        if (!string.IsNullOrWhiteSpace(options.DiscPath))
        {
            var disc = Path.GetFullPath(options.DiscPath);
            if (!File.Exists(disc))
            {
                throw new FileNotFoundException($"Explicit --disc SLUS-01115 image not found: '{disc}'.", disc);
            }
        }

        if (!string.IsNullOrWhiteSpace(options.PreloadMediaPath))
        {
            var preload = Path.GetFullPath(options.PreloadMediaPath);
            var isMediaFile = File.Exists(preload);
            // A file is accepted whatever its extension. A directory is accepted only if at least
            // one media file exists anywhere beneath it.
            var isMediaDir = Directory.Exists(preload) && Directory.EnumerateFiles(preload, "*", SearchOption.AllDirectories)
                .Any(f => MediaExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase));
            if (!isMediaFile && !isMediaDir)
            {
                throw new FileNotFoundException($"Explicit --preload-media target contains no disc image: '{preload}'.", preload);
            }
        }

        if (options.VerifyOnly
            && string.IsNullOrWhiteSpace(options.DiscPath)
            && string.IsNullOrWhiteSpace(options.PreloadMediaPath)
            && string.IsNullOrWhiteSpace(preloadMedia)
            && !File.Exists(Path.Combine(env.DataDirectory, "gamedata", "disc_manifest.json")))
        {
            var romDir = Path.Combine(env.DataDirectory, "rom");
            throw new FileNotFoundException(
                "BYO SLUS-01115 retail disc media missing. Place your legally dumped disc image in data\\rom\\ or pass --disc <path>.",
                romDir);
        }
    }

    internal static string[] BuildEffectiveForwardedArgs(
        LauncherCliOptions options,
        AppEnvironment env,
        string resolvedModulePath,
        string? preloadMediaPath)
    {
        // The fixed pairs come first. The extra capacity of 10 covers the eight fixed entries plus
        // the two for an optional preload.
        var args = new List<string>(options.PlayerForwardedArgs.Length + 10)
        {
            "--module", resolvedModulePath,
            "--data-dir", env.DataDirectory,
            "--config", env.ConfigFilePath,
            "--log-dir", env.LogDirectory,
        };

        // The auto-selected media is forwarded only when the user gave neither --disc nor
        // --preload-media and no extracted disc manifest exists. This way, extracted game data
        // takes precedence over automatic preloading.
        var discManifestExists = File.Exists(Path.Combine(env.DataDirectory, "gamedata", "disc_manifest.json"));
        if (string.IsNullOrWhiteSpace(options.DiscPath)
            && string.IsNullOrWhiteSpace(options.PreloadMediaPath)
            && !discManifestExists
            && !string.IsNullOrWhiteSpace(preloadMediaPath))
        {
            args.Add("--preload-media");
            args.Add(preloadMediaPath);
        }

        // User-forwarded arguments are appended last and in their original order, after everything
        // the launcher supplies.
        foreach (var forwarded in options.PlayerForwardedArgs)
        {
            args.Add(forwarded);
        }

        return args.ToArray();
    }

    /// <summary>
    /// Does nothing unless the migrate-legacy option is set; the check lives in the helper.
    /// </summary>
    internal static void RunOptInLegacyMigration(string dataDir, LauncherCliOptions options, LauncherLogSession log)
    {
        LauncherLegacyMigrationHelper.Run(dataDir, options, log);
    }

    /// <summary>
    /// For a .recomp archive, every entry is visited and any .g.cs entry throws, even after the
    /// recipe has been found. For any other module path, the recipe is looked up as a file beside
    /// the module, for example beside a module.recomp.json.
    /// </summary>
    private static void EnsureAotRecipePresent(string modulePath, ReStationModuleManifest manifest)
    {
        // Backslashes become forward slashes here and in entry names, so archive paths compare in
        // one form.
        var recipe = string.IsNullOrWhiteSpace(manifest.AotRecipe) ? "aot-recipe.json" : manifest.AotRecipe.Replace('\\', '/');

        if (File.Exists(modulePath) && Path.GetExtension(modulePath).Equals(".recomp", StringComparison.OrdinalIgnoreCase))
        {
            using var archive = ZipFile.OpenRead(modulePath);
            var found = false;
            foreach (var entry in archive.Entries)
            {
                if (entry.FullName.EndsWith(".g.cs", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException($"Clean-room package check failed: unexpected generated C# inside '{modulePath}'.");
                }

                if (!found && string.Equals(entry.FullName.Replace('\\', '/'), recipe, StringComparison.OrdinalIgnoreCase))
                {
                    found = true;
                }
            }

            if (!found)
            {
                throw new InvalidDataException($"Clean-room package '{modulePath}' is missing required '{recipe}'.");
            }

            return;
        }

        // GetDirectoryName returns null for a root path, so "." is used instead.
        var recipePath = Path.Combine(Path.GetDirectoryName(modulePath) ?? ".", recipe);
        if (!File.Exists(recipePath))
        {
            throw new FileNotFoundException($"Missing clean-room AOT recipe: '{recipePath}'.", recipePath);
        }
    }

    /// <summary>
    /// Exits early when a config exists and neither an install profile nor an execution tier is
    /// given, so a suite or engine directory alone never rewrites an existing file. The starting
    /// content is the existing config, or else the example template, or else built-in defaults. An
    /// existing config that fails to parse is replaced by the template or the defaults.
    /// </summary>
    private static void SeedAndApplyLauncherSettings(AppEnvironment env, string baseDir, LauncherCliOptions options, LauncherLogSession log)
    {
        var cfgExists = File.Exists(env.ConfigFilePath);
        if (cfgExists && options.InstallProfile == null && options.ExecutionTierMode == null)
        {
            return;
        }

        var payload = cfgExists
            ? TryParseObject(File.ReadAllText(env.ConfigFilePath, Encoding.UTF8))
            : TryLoadExampleTemplate(baseDir);
        // Also covers a template or existing file that was not a JSON object.
        payload ??= new JsonObject
        {
            ["schemaVersion"] = SettingsMigrator.CurrentSchemaVersion,
            ["appId"] = "meadowvalley-backtoearth-slateone-04",
            ["isWidescreen16By9"] = false,
            ["controllerDpadMode"] = "quickActions",
            ["isometricMoveMode"] = "cropGrid",
        };

        if (options.InstallProfile != null)
        {
            payload["installProfile"] = options.InstallProfile;
        }

        if (options.ExecutionTierMode != null)
        {
            payload["executionTierMode"] = options.ExecutionTierMode;
        }

        if (options.SuiteDir != null)
        {
            // Stored as absolute paths, so reading them back through ReadPersistedSuiteDirs does
            // not depend on the working directory.
            payload["suiteInstallDir"] = Path.GetFullPath(options.SuiteDir);
        }

        if (options.ReEngineDir != null)
        {
            payload["reEngineInstallDir"] = Path.GetFullPath(options.ReEngineDir);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(env.ConfigFilePath) ?? env.DataDirectory);
        // The whole object is rewritten, indented and without a byte order mark, so other keys
        // from the parsed file are kept.
        File.WriteAllText(env.ConfigFilePath, payload.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        log.Info("CONFIG", cfgExists ? "Updated settings overrides cleanly." : "Seeded clean-room settings defaults.");
    }

    /// <summary>
    /// The base-directory file takes precedence. If it exists but does not parse as an object, null
    /// is returned and the embedded resource is not tried.
    /// </summary>
    private static JsonObject? TryLoadExampleTemplate(string baseDir)
    {
        var baseDirExample = Path.Combine(Path.GetFullPath(baseDir), "settings.example.json");
        if (File.Exists(baseDirExample))
        {
            return TryParseObject(File.ReadAllText(baseDirExample, Encoding.UTF8));
        }

        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(SettingsExampleResource);
        if (stream is null)
        {
            return null;
        }

        using var reader = new StreamReader(stream, Encoding.UTF8);
        return TryParseObject(reader.ReadToEnd());
    }

    /// <summary>
    /// Returns a pair of nulls for a blank or missing path, a non-object file, or read failures.
    /// InvalidOperationException from GetValue is caught together with the I/O errors.
    /// </summary>
    internal static (string? ReEngineDir, string? SuiteDir) ReadPersistedSuiteDirs(string? cfgPath)
    {
        if (string.IsNullOrWhiteSpace(cfgPath) || !File.Exists(cfgPath))
        {
            return default;
        }

        try
        {
            var root = TryParseObject(File.ReadAllText(cfgPath, Encoding.UTF8));
            return root is null
                ? default
                : (root["reEngineInstallDir"]?.GetValue<string?>(), root["suiteInstallDir"]?.GetValue<string?>());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return default;
        }
    }

    /// <summary>
    /// Blank input gives null. Otherwise the path is trimmed, environment variables are expanded,
    /// and the result is made absolute. With a sandbox active, a non-isolated path outside it is
    /// rejected before alwaysAllow is consulted. Non-isolated or alwaysAllow paths are then
    /// accepted, while isolated ones need a boundary that contains them. For example, isolated with
    /// alwaysAllow false and a null boundary gives null.
    /// </summary>
    internal static string? TryExpandAllowedRoot(string? raw, bool isolated, string? boundary, bool alwaysAllow)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var expanded = Path.GetFullPath(Environment.ExpandEnvironmentVariables(raw.Trim()));
        var sandbox = SandboxEnvironmentSeam.ResolveCurrent();
        if (sandbox.IsSandboxActive && !isolated && !SandboxEnvironmentSeam.IsPathWithinSandbox(expanded, sandbox))
        {
            return null;
        }

        if (!isolated || alwaysAllow)
        {
            return expanded;
        }

        if (string.IsNullOrWhiteSpace(boundary))
        {
            return null;
        }

        try
        {
            // AssertPathContained reports escape by throwing InvalidOperationException, which is
            // turned into null below.
            AppEnvironment.AssertPathContained(expanded, boundary);
            return expanded;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Valid JSON that is not an object, such as an array or a number, also yields null.
    /// </summary>
    private static JsonObject? TryParseObject(string raw)
    {
        try
        {
            return JsonNode.Parse(raw) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

internal static class LauncherLegacyMigrationHelper
{
    /// <summary>
    /// For each existing legacy root, copies rom, saves, memcards and config into the data
    /// directory without overwriting anything. The data-prefixed and top-level saves and memcards
    /// folders share one destination, so the first copy of a file wins. settings.json is copied
    /// only while the data directory lacks one, so the earliest root that has one wins.
    /// </summary>
    internal static void Run(string dataDir, LauncherCliOptions options, LauncherLogSession log)
    {
        if (!options.MigrateLegacy)
        {
            return;
        }

        var copied = 0;
        foreach (var legacyRoot in EnumerateLegacyRoots(options))
        {
            if (!Directory.Exists(legacyRoot))
            {
                continue;
            }

            copied += CopyMissingFiles(Path.Combine(legacyRoot, "data", "rom"), Path.Combine(dataDir, "rom"));
            copied += CopyMissingFiles(Path.Combine(legacyRoot, "data", "saves"), Path.Combine(dataDir, "saves"));
            copied += CopyMissingFiles(Path.Combine(legacyRoot, "saves"), Path.Combine(dataDir, "saves"));
            copied += CopyMissingFiles(Path.Combine(legacyRoot, "data", "memcards"), Path.Combine(dataDir, "memcards"));
            copied += CopyMissingFiles(Path.Combine(legacyRoot, "memcards"), Path.Combine(dataDir, "memcards"));
            copied += CopyMissingFiles(Path.Combine(legacyRoot, "data", "config"), Path.Combine(dataDir, "config"));

            // data/settings.json is preferred over a settings.json at the root.
            var legacyCfg = File.Exists(Path.Combine(legacyRoot, "data", "settings.json"))
                ? Path.Combine(legacyRoot, "data", "settings.json")
                : Path.Combine(legacyRoot, "settings.json");
            var dataCfg = Path.Combine(dataDir, "settings.json");
            if (File.Exists(legacyCfg) && !File.Exists(dataCfg))
            {
                Directory.CreateDirectory(dataDir);
                File.Copy(legacyCfg, dataCfg, overwrite: false);
                // The settings copy is counted together with the folder copies in the logged
                // total.
                copied++;
            }
        }

        log.Info("MIGRATE", $"Opt-in launcher legacy migration completed (copiedFiles={copied}).");
    }

    /// <summary>
    /// In isolated test mode, only the two roots under the test boundary are yielded and local app
    /// data is never touched. Otherwise four roots under local app data are yielded, or none if
    /// that folder cannot be resolved.
    /// </summary>
    private static IEnumerable<string> EnumerateLegacyRoots(LauncherCliOptions options)
    {
        if (LauncherCliAndContainment.IsIsolatedTestEnabled() && !string.IsNullOrWhiteSpace(options.DataDir))
        {
            var boundary = LauncherCliAndContainment.ResolveIsolatedBoundary(options.DataDir);
            yield return Path.Combine(boundary, "legacy", "HMBackToNatureRecomp");
            yield return Path.Combine(boundary, "legacy", "HMBackToNature-Recomp");
            yield break;
        }

        var local = KnownFolderPaths.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, null);
        if (string.IsNullOrWhiteSpace(local))
        {
            yield break;
        }

        yield return Path.Combine(local, "Programs", "IxriDor", "reEngine", "games", "HMBackToNatureRecomp");
        yield return Path.Combine(local, "Programs", "HMBackToNature-Recomp");
        yield return Path.Combine(local, "Programs", "HMBackToNatureRecomp");
        yield return Path.Combine(local, "Programs", "IxriDor", "HMBackToNatureRecomp");
    }

    /// <summary>
    /// Preserves the relative layout and returns the number of files newly copied. The destination
    /// directory is created even for files that are then skipped because they already exist.
    /// </summary>
    private static int CopyMissingFiles(string srcDir, string dstDir)
    {
        if (!Directory.Exists(srcDir))
        {
            return 0;
        }

        var copied = 0;
        foreach (var file in Directory.EnumerateFiles(srcDir, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(srcDir, file);
            var dest = Path.Combine(dstDir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            if (File.Exists(dest))
            {
                continue;
            }

            File.Copy(file, dest, overwrite: false);
            copied++;
        }

        return copied;
    }
}

internal static class LauncherLoggerAndRunner
{
    /// <summary>
    /// When set, LaunchPlayer passes the prepared start info to this delegate and returns its
    /// result instead of starting a process.
    /// </summary>
    internal static Func<ProcessStartInfo, int>? LaunchSeamForTests { get; set; }

    /// <summary>
    /// An explicit --engine-dir short-circuits the search and returns its result, found or not.
    /// Otherwise the candidate roots are walked in priority order, and the first root that yields
    /// either a side-by-side leaf or a resolver match decides the result. diagnostic is assigned on
    /// every path.
    /// </summary>
    internal static string? ResolvePlayerExecutable(
        string baseDir,
        LauncherCliOptions options,
        ReStationModuleManifest manifest,
        out string diagnostic,
        string? configPath = null)
    {
        // These defaults apply when the manifest leaves the engine version or track empty.
        var minVerStr = string.IsNullOrWhiteSpace(manifest.EngineVersion) ? "0.4.0" : manifest.EngineVersion;
        var track = string.IsNullOrWhiteSpace(manifest.CompatibleEngineTrack) ? "0.4.x" : manifest.CompatibleEngineTrack;

        if (!string.IsNullOrWhiteSpace(options.EngineDir))
        {
            var resolved = TryResolveExplicitEnginePath(options.EngineDir, manifest.EngineId, track, minVerStr);
            diagnostic = resolved is not null
                ? $"Resolved via --engine-dir: {resolved}"
                : $"--engine-dir '{options.EngineDir}' does not contain a compatible {manifest.EngineId} ({track} >= {minVerStr}) player.";

            return resolved;
        }

        // Rebuilds the module manifest as the resolver's manifest type, copying the supported
        // tracks into a new list.
        var packageManifest = new RecompPackageManifest
        {
            ModuleId = manifest.ModuleId,
            Title = manifest.Title,
            EngineId = manifest.EngineId,
            EngineVersion = minVerStr,
            CompatibleEngineTrack = track,
            SupportedEngineTracks = manifest.SupportedEngineTracks?.ToList(),
        };

        var resolver = new EngineVersionResolver();
        var isolated = LauncherCliAndContainment.IsIsolatedTestEnabled();
        var boundary = isolated && !string.IsNullOrWhiteSpace(options.DataDir)
            ? LauncherCliAndContainment.ResolveIsolatedBoundary(options.DataDir)
            : null;
        foreach (var engineRoot in EnumerateEnginesRoots(baseDir, options, configPath, isolated, boundary))
        {
            if (!Directory.Exists(engineRoot))
            {
                continue;
            }

            // Leaf lookup uses the manifest's supported tracks when there are any, otherwise the
            // single compatible track.
            var (leafExe, leafVer) = LauncherSemVerHelper.TryResolveSideBySideLeaf(
                engineRoot,
                manifest.EngineId,
                manifest.SupportedEngineTracks?.Any() == true
                    ? manifest.SupportedEngineTracks.ToArray()
                    : new[] { track },
                minVerStr);

            var resolution = resolver.ResolveForManifest(engineRoot, packageManifest);
            // The leaf wins ties because the comparison is >= 0. For example, leaf 0.4.2 against
            // resolver 0.4.1 picks the leaf, while leaf 0.4.1 against resolver 0.4.2 falls through
            // to the resolver result.
            if (leafExe != null
                && leafVer.HasValue
                && (!resolution.Found
                    || resolution.SelectedEngine == null
                    || LauncherSemVerHelper.CompareEcosystemSemVer(leafVer.Value, resolution.SelectedEngine.Version) >= 0))
            {
                diagnostic = $"Resolved {manifest.EngineId} v{leafVer} at '{leafExe}'.";
                return leafExe;
            }

            if (resolution.Found && resolution.SelectedEngine != null)
            {
                diagnostic = $"Resolved {resolution.SelectedEngine.EngineId} v{resolution.SelectedEngine.Version} at '{resolution.SelectedEngine.ExecutablePath}'.";
                return resolution.SelectedEngine.ExecutablePath;
            }
        }

        // Reached only when no candidate root produced an executable.
        diagnostic =
            $"Unable to locate compatible {manifest.EngineId} ({track} >= {minVerStr}) runtime offline. " +
            "Install reEngine v0.7.0 + reSlate v0.4.0 under %LOCALAPPDATA%\\Programs\\IxriDor\\reEngine\\, or pass --engine-dir <dir>, --engines-root <dir>, --reengine-dir <dir>, or --suite-dir <dir>.";

        return null;
    }

    /// <summary>
    /// Yield order is the search priority: the engines-root option; then the re-engine directory
    /// from the option, the config and the REENGINE_HOME variable, two paths each; then
    /// baseDir/engines; then suite directories from the option, the base directory's grandparent,
    /// the config and the default install location, two paths each. The sequence is lazy and may
    /// repeat paths.
    /// </summary>
    private static IEnumerable<string> EnumerateEnginesRoots(
        string baseDir,
        LauncherCliOptions options,
        string? configPath,
        bool isolated,
        string? boundary)
    {
        // Derived only from --data-dir, preferring the canonical settings path when that file
        // exists. An explicit configPath argument, then the config option, take precedence over
        // it.
        var cfgPath = options.DataDir is { } explicitData
            ? (File.Exists(SettingsMigrationHelper.ResolveCanonicalSettingsPath(explicitData))
                ? SettingsMigrationHelper.ResolveCanonicalSettingsPath(explicitData)
                : Path.Combine(explicitData, "settings.json"))
            : null;
        var (cfgRe, cfgSuite) = LauncherContainmentAndModule.ReadPersistedSuiteDirs(
            configPath ?? options.ConfigPath ?? cfgPath);

        if (!string.IsNullOrWhiteSpace(options.EnginesRootDir))
        {
            yield return Path.GetFullPath(options.EnginesRootDir);
        }

        // Only the command-line value bypasses the isolation boundary; config and environment
        // values must fall inside it.
        var reCandidates = new (string? Raw, bool AlwaysAllow)[]
        {
            (options.ReEngineDir, true),
            (cfgRe, false),
            (Environment.GetEnvironmentVariable("REENGINE_HOME"), false),
        };
        foreach (var (raw, alwaysAllow) in reCandidates)
        {
            var reDir = LauncherContainmentAndModule.TryExpandAllowedRoot(raw, isolated, boundary, alwaysAllow);
            if (reDir != null)
            {
                yield return ReEngineBootstrapHelper.ResolveEnginesRootDir(reDir);
                yield return Path.Combine(reDir, "engines");
            }
        }

        var fullBase = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDir));
        yield return Path.Combine(fullBase, "engines");
        // Two levels above the base directory, so a base of C:\X\games\App gives C:\X.
        var grandparent = Directory.GetParent(fullBase)?.Parent?.FullName;

        var sandbox = SandboxEnvironmentSeam.ResolveCurrent();
        // In isolated mode there is no default suite. Under an active sandbox, the host default
        // path is mapped into the sandbox.
        var defaultSuite = isolated
            ? null
            : sandbox.IsSandboxActive
                ? KnownFolderPaths.MapHostPathToSandbox(ReEngineBootstrapHelper.ResolveDefaultSuiteInstallDir(), sandbox)
                : ReEngineBootstrapHelper.ResolveDefaultSuiteInstallDir();

        var suiteCandidates = new (string? Raw, bool AlwaysAllow)[]
        {
            (options.SuiteDir, true),
            (grandparent, true),
            (cfgSuite, false),
            (defaultSuite, true),
        };
        foreach (var (raw, alwaysAllow) in suiteCandidates)
        {
            var suiteDir = LauncherContainmentAndModule.TryExpandAllowedRoot(raw, isolated, boundary, alwaysAllow);
            if (suiteDir != null)
            {
                yield return Path.Combine(suiteDir, "engines");
                yield return Path.Combine(suiteDir, "reEngine", "engines");
            }
        }
    }

    /// <summary>
    /// A path to an existing .exe is returned directly. For a directory, it is used as a leaf when
    /// it holds a player exe, has no top-level .part file and matches the version. Otherwise
    /// side-by-side leaves beneath it are searched. A path that does not exist gives null.
    /// </summary>
    private static string? TryResolveExplicitEnginePath(string rawPath, string engineId, string track, string minVerStr)
    {
        var full = Path.GetFullPath(rawPath);
        if (File.Exists(full) && full.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return full;
        }

        if (!Directory.Exists(full))
        {
            return null;
        }

        var exe = LauncherSemVerHelper.FindPlayerExeInLeaf(full);
        if (exe != null
            && !Directory.EnumerateFiles(full, "*.part", SearchOption.TopDirectoryOnly).Any()
            && LauncherSemVerHelper.MatchesManifestVersion(full, track, minVerStr))
        {
            return exe;
        }

        var (leafExe, _) = LauncherSemVerHelper.TryResolveSideBySideLeaf(full, engineId, new[] { track }, minVerStr);
        return leafExe;
    }

    /// <summary>
    /// Window suppression comes from the override or else from TrayOnly. The working directory
    /// falls back to the exe's folder, then to the app base. Returns 0 at once when not waiting,
    /// otherwise the player's exit code.
    /// </summary>
    internal static int LaunchPlayer(string playerExe, string[] forwardedArgs, string workingDir, LauncherCliOptions options, LauncherLogSession log, bool? suppressWindowOverride = null)
    {
        var suppressWindow = suppressWindowOverride ?? options.TrayOnly;
        var startInfo = new ProcessStartInfo
        {
            FileName = playerExe,
            WorkingDirectory = Directory.Exists(workingDir) ? workingDir : Path.GetDirectoryName(playerExe) ?? AppContext.BaseDirectory,
            UseShellExecute = false,
            CreateNoWindow = suppressWindow,
        };

        foreach (var arg in forwardedArgs)
        {
            // ArgumentList passes each argument separately, so paths containing spaces stay
            // intact.
            startInfo.ArgumentList.Add(arg);
        }

        log.Info("LAUNCH", $"Starting '{playerExe}' ({forwardedArgs.Length} args).");

        if (LaunchSeamForTests is { } seam)
        {
            return seam(startInfo);
        }

        // Process.Start may return null, which becomes an exception here.
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException($"Failed to launch '{playerExe}'.");

        if (!ShouldWaitForPlayerExit(options, suppressWindow))
        {
            return 0;
        }

        process.WaitForExit();
        log.Info("EXIT", $"Player exited with code {process.ExitCode}.");
        return process.ExitCode;
    }

    /// <summary>
    /// Waits for any hidden-window, diagnostic, automation, capture or isolated-test run. Only a
    /// plain interactive launch returns without waiting.
    /// </summary>
    internal static bool ShouldWaitForPlayerExit(LauncherCliOptions options, bool suppressWindow = false)
    {
        if (options.WaitForExit || suppressWindow || options.TrayOnly || options.DryRun || options.JitBringup || options.VerifyOnly || options.RunDoctor)
        {
            return true;
        }

        if (options.AutomationPort.HasValue
            || !string.IsNullOrWhiteSpace(options.RequireBackendId)
            || !string.IsNullOrWhiteSpace(options.FixturePath)
            || !string.IsNullOrWhiteSpace(options.DumpAudioPath)
            || !string.IsNullOrWhiteSpace(options.DumpScreenshotPath))
        {
            return true;
        }

        return LauncherCliAndContainment.IsIsolatedTestEnabled();
    }

    /// <summary>
    /// Always logs the message and writes it to stderr. The message box is shown only for an
    /// interactive Windows run that is not tray-only, dry, verify-only, isolated or sandboxed, and
    /// that has no FOUNDATION_SUPPRESS_MODALS variable set.
    /// </summary>
    internal static void ReportMissingEngine(LauncherCliOptions options, string message, LauncherLogSession log)
    {
        log.Error("ENGINE", message);
        Console.Error.WriteLine(message);

        if (!options.TrayOnly
            && !options.DryRun
            && !options.VerifyOnly
            && !LauncherCliAndContainment.IsIsolatedTestEnabled()
            && !SandboxEnvironmentSeam.ResolveCurrent().IsSandboxActive
            && string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("FOUNDATION_SUPPRESS_MODALS"))
            && Environment.UserInteractive
            && OperatingSystem.IsWindows())
        {
            // 0x30 requests the Win32 warning icon with a single OK button; the return value is
            // ignored.
            _ = MessageBoxW(nint.Zero, message, "MeadowValley BackToEarth (SlateOne) 04 v0.5.0 — Missing reSlate Engine", 0x30);
        }
    }

    /// <summary>
    /// Win32 MessageBoxW with Unicode string marshaling; only called on Windows because of the
    /// check above.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);
}
