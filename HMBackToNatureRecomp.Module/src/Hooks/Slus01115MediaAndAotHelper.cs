/*
 * Supplies startup steps for a reStation module: finding its AOT recipe, loading and registering
 * compiled companion modules, and staging the boot executable into the game data directory. The
 * recipe comes from the manifest or from a relative file beside the assembly or app base, and it
 * can name the companion assembly. That assembly is searched for among loaded assemblies, then by
 * name, then as a file, and its modules are deduplicated, sorted and handed to the host. Boot
 * staging returns early when the boot file exists; otherwise it walks candidate media directories,
 * trying disc-image ingestion before copying a verified set of extracted files. Paths built from
 * manifest, recipe or boot-path input are checked with AppEnvironment.AssertPathContained against
 * their root.
 */
using System.Reflection;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text.Json;
using Foundation.Core;
using HMBackToNatureRecomp.Module.Adapters;
using HMBackToNatureRecomp.Module.Contracts;
using reStation.Contracts;
using reStation.Core;
using reStation.Core.Cpu;
using reStation.Core.DiscIngestion;

namespace HMBackToNatureRecomp.Module.Hooks;

/// <summary>
/// Startup helpers: adjacent media ingestion and companion AOT module registration.
/// </summary>
public static class Slus01115MediaAndAotHelper
{
    public static AotRecipeSpec? TryLoadAdjacentAotRecipe(ReStationModuleManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // Prefer the recipe inlined in the manifest; fall back to a recipe file on disk.
        if (manifest.AotRecipeSpec is not null)
        {
            manifest.AotRecipeSpec.Validate("manifest:aotRecipeSpec");
            return manifest.AotRecipeSpec;
        }

        // A blank AotRecipe falls back to aot-recipe.json; forward slashes become the platform
        // separator below, and a rooted path is rejected before any disk access.
        var relativeRecipePath = string.IsNullOrWhiteSpace(manifest.AotRecipe)
            ? "aot-recipe.json"
            : manifest.AotRecipe.Trim();
        if (Path.IsPathRooted(relativeRecipePath))
            throw new InvalidDataException($"AOT recipe path '{relativeRecipePath}' must be relative.");

        // Base directories are tried in order, this assembly's folder and then the app base
        // directory; the first existing recipe file wins.
        foreach (var baseDir in EnumerateUniqueAssemblyBaseDirs())
        {
            var recipePath = AppEnvironment.AssertPathContained(Path.GetFullPath(
                Path.Combine(baseDir, relativeRecipePath.Replace('/', Path.DirectorySeparatorChar))), baseDir);
            if (!File.Exists(recipePath))
                continue;

            var recipe = JsonSerializer.Deserialize<AotRecipeSpec>(
                             File.ReadAllText(recipePath), ReStationModuleManifest.JsonOptions)
                         ?? throw new InvalidDataException($"Failed to deserialize AOT recipe '{recipePath}'.");
            recipe.Validate(recipePath);
            // Caching the parsed recipe on the manifest makes later calls return it through the
            // inline branch without reading the file again.
            manifest.AotRecipeSpec = recipe;
            return recipe;
        }

        // Null when neither the manifest nor any base directory supplies a recipe.
        return null;
    }

    /// <summary>
    /// Discover and register compiled companion modules (e.g. HMBackToNatureRecomp.Generated.dll).
    /// </summary>
    public static int RegisterCompanionAotModules(
        IReStationHost host,
        AotRecipeSpec? recipe = null,
        ICollection<int>? registeredExeIdsOut = null)
    {
        ArgumentNullException.ThrowIfNull(host);

        var entryAsm = typeof(Slus01115MediaAndAotHelper).Assembly;
        // Returns 0 when there is no load context for this assembly, no companion assembly, or no
        // module instance.
        var alc = AssemblyLoadContext.GetLoadContext(entryAsm);
        var generated = FindCompanionAssembly(alc, entryAsm, recipe);
        if (generated is null)
            return 0;

        var rawModules = InstantiateModulesFromAssembly(generated);
        if (rawModules.Count == 0)
            return 0;

        // Wrapping runs before deduplication, and the key (overlay?, ExeId, TextStart) keeps the
        // first module for each key. Registration order is then non-overlay modules first, each
        // group ordered by ExeId and then TextStart. Example: overlays (3, 0x100), (3, 0x100), (2,
        // 0x200) and a main module (1, 0x80) register as main 1, overlay 2, overlay 3.
        var seen = new HashSet<(bool, int, uint)>();
        var modules = rawModules
            .Select(WrapOverlayIfKnown)
            .Where(m => seen.Add((m is IOverlayRecompModule, m.ExeId, m.TextStart)))
            .OrderBy(m => m is IOverlayRecompModule ? 1 : 0)
            .ThenBy(m => m.ExeId)
            .ThenBy(m => m.TextStart)
            .ToList();
        var overlayCount = 0;
        foreach (var module in modules)
        {
            if (module is IOverlayRecompModule)
                overlayCount++;
            // registeredExeIdsOut gets one entry per registered module, so an ExeId registered at
            // two text starts appears twice.
            registeredExeIdsOut?.Add(module.ExeId);
            host.RegisterModule(module);
        }

        (host.Cpu as PsxCpu)?.Logger?.Info("AOT",
            $"Registered {modules.Count} compiled module(s) ({overlayCount} overlay(s)) from '{generated.GetName().Name}'.");
        return modules.Count;
    }

    internal static IRecompModule WrapOverlayIfKnown(IRecompModule module)
    {
        // Non-overlay modules and modules that are already adapters pass through unchanged, so
        // calling this twice does not nest adapters.
        if (module is not IOverlayRecompModule overlay)
            return module;

        if (overlay is TextScopedOverlayModuleAdapter)
            return module;

        // Only an ExeId that the module constants list as an overlay binary gets the text-scoped
        // adapter; any other overlay is registered as it is.
        var binary = Slus01115ModuleConstants.TryGetBinaryByExeId(overlay.ExeId);
        return binary is { IsOverlay: true }
            ? new TextScopedOverlayModuleAdapter(overlay, binary)
            : module;
    }

    /// <summary>
    /// Stage boot media by ingesting adjacent container dumps through <see cref="DiscVerifierAndExtractor"/>,
    /// or fall back to an extracted file lane (<c>game/SLUS_011.15</c> plus optional relative paths from
    /// <see cref="ReStationModuleManifest.RequiredDiscChecksums"/>). Attaches <see cref="PsxCpu.Disc"/> on success.
    /// </summary>
    public static async Task<bool> EnsureBootMediaStagedAsync(
        IReStationHost host,
        ReStationModuleManifest manifest,
        string bootPath,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentException.ThrowIfNullOrWhiteSpace(bootPath);

        ct.ThrowIfCancellationRequested();

        // Example: GameDataDirectory /x/data/game gives dataDir /x/data, and a relative bootPath
        // SLUS_011.15 resolves to /x/data/game/SLUS_011.15; a boot path outside the game data
        // directory fails the containment check.
        var gameDataDir = Path.GetFullPath(host.GameDataDirectory);
        var dataDir = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(gameDataDir));
        var targetBoot = Path.IsPathRooted(bootPath)
            ? Path.GetFullPath(bootPath)
            : Path.GetFullPath(Path.Combine(gameDataDir, bootPath));
        targetBoot = AppEnvironment.AssertPathContained(targetBoot, gameDataDir);

        var psxCpu = host.Cpu as PsxCpu;
        // A boot file that is already staged only needs a disc: a DiscManifest is loaded from the
        // parent data directory when the CPU is a PsxCpu with no disc yet.
        if (File.Exists(targetBoot))
        {
            if (psxCpu is { Disc: null } && !string.IsNullOrEmpty(dataDir))
            {
                var loaded = DiscManifest.TryLoad(dataDir);
                if (loaded is not null)
                    psxCpu.AttachDisc(loaded);
            }

            return true;
        }

        // When the game data directory has no parent, ingestion writes into the game data
        // directory itself.
        var effectiveDataDir = string.IsNullOrEmpty(dataDir) ? gameDataDir : dataDir;

        foreach (var candidateDir in EnumerateCandidateMediaDirs(gameDataDir, dataDir))
        {
            ct.ThrowIfCancellationRequested();

            // In each candidate directory, disc-image ingestion is tried before extracted files;
            // the first directory that produces the boot file ends the search.
            if (await TryIngestContainerAsync(candidateDir, effectiveDataDir, manifest, psxCpu, targetBoot, ct)
                    .ConfigureAwait(false))
            {
                return true;
            }

            if (await TryStageExtractedFilesAsync(candidateDir, gameDataDir, manifest, psxCpu?.Logger, targetBoot, ct)
                    .ConfigureAwait(false))
            {
                return true;
            }
        }

        // Reports whether the boot file exists after every candidate has been tried.
        return File.Exists(targetBoot);
    }

    /// <summary>
    /// Extension order sets ingestion priority: every .chd in a directory is tried before any .iso,
    /// and so on.
    /// </summary>
    private static readonly string[] MediaExts = [".chd", ".iso", ".cue", ".bin", ".7z", ".zip"];

    /// <summary>
    /// The default extracted-file set is used when the manifest lists no disc checksums; each entry
    /// is required, with no size or hash check.
    /// </summary>
    private static readonly string[] RequiredFiles =
    [
        "SLUS_011.15",
        "SYSTEM.CNF",
        "A_FILE.HDT",
        "A_FILE.BIN",
        "STR/01.XA",
        "STR/02.XA",
        "STR/03.XA",
        "STR/04.XA",
    ];

    private static IEnumerable<string> EnumerateUniqueAssemblyBaseDirs()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Blank or nonexistent directories are dropped, which also covers an assembly whose
        // Location is empty.
        static string? Norm(string? p) =>
            string.IsNullOrWhiteSpace(p) ? null :
            Directory.Exists(p) ? p :
            null;

        var assemblyDir = Norm(Path.GetDirectoryName(typeof(Slus01115MediaAndAotHelper).Assembly.Location));
        if (assemblyDir is not null && seen.Add(assemblyDir))
            yield return assemblyDir;

        var ctxBase = Norm(Path.GetFullPath(AppContext.BaseDirectory));
        if (ctxBase is not null && seen.Add(ctxBase))
            yield return ctxBase;
    }

    private static IEnumerable<string> EnumerateCandidateMediaDirs(string gameDataDir, string? dataDir)
    {
        // Search order: the game data disc folder, then the rom and data/rom folders under the
        // data directory, then data/rom under each assembly base directory. Only existing folders
        // are yielded, each once by case-insensitive full path.
        var candidates = new List<string>
        {
            AppEnvironment.AssertPathContained(Path.Combine(gameDataDir, "disc"), gameDataDir),
        };

        if (!string.IsNullOrWhiteSpace(dataDir))
        {
            candidates.Add(Path.Combine(dataDir, "rom"));
            candidates.Add(Path.Combine(dataDir, "data", "rom"));
        }

        foreach (var baseDir in EnumerateUniqueAssemblyBaseDirs())
            candidates.Add(Path.Combine(baseDir, "data", "rom"));

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in candidates)
        {
            var full = Path.GetFullPath(raw);
            if (seen.Add(full) && Directory.Exists(full))
                yield return full;
        }
    }

    /// <summary>
    /// Ordered assembly-name probes for the recompiled overlay companion.
    /// Recipe <c>GeneratedCacheAssemblyName</c> wins when set; the built-in
    /// list follows.
    /// </summary>
    internal static IReadOnlyList<string> BuildCompanionCandidateNames(AotRecipeSpec? recipe)
    {
        // Path.GetFileNameWithoutExtension drops both folder and extension, so a recipe value of
        // out/Foo.Generated.dll is probed as Foo.Generated.
        string? fromRecipe = string.IsNullOrWhiteSpace(recipe?.GeneratedCacheAssemblyName)
            ? null
            : Path.GetFileNameWithoutExtension(recipe.GeneratedCacheAssemblyName.Trim());
        // A blank entry, such as an unset recipe name, is removed, and a case-insensitive
        // duplicate keeps its first position. A recipe that names a built-in candidate therefore
        // just moves it to the front.
        return new[]
            {
                fromRecipe,
                "meadowvalley-backtoearth-slateone-04.Generated",
                "hmbacktonature-recomp.Generated",
                "HMBackToNatureRecomp.Generated",
            }
            .Where(static s => !string.IsNullOrWhiteSpace(s))
            .Cast<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static Assembly? FindCompanionAssembly(AssemblyLoadContext? alc, Assembly entryAsm,
        AotRecipeSpec? recipe)
    {
        if (alc is null)
            return null;

        var candidates = BuildCompanionCandidateNames(recipe);

        // Preference pass: exact candidate-name match (lowest index in the
        // candidate list wins when several compiled dlls are loaded).
        Assembly?[] exactByPriority = new Assembly?[candidates.Count];
        Assembly? looseNonEmpty = null;
        foreach (var asm in alc.Assemblies)
        {
            var name = asm.GetName().Name;
            if (string.IsNullOrWhiteSpace(name))
                continue;
            // A name matching an unfilled candidate slot claims it only if it defines modules;
            // either way, the match keeps that assembly out of the loose fallback below.
            var hitExact = false;
            for (var i = 0; i < candidates.Count; i++)
            {
                if (exactByPriority[i] is not null)
                    continue;
                if (!string.Equals(name, candidates[i], StringComparison.OrdinalIgnoreCase))
                    continue;
                if (DefinesModules(asm))
                    exactByPriority[i] = asm;
                hitExact = true;
                break;
            }

            // Loose fallback: the first loaded assembly, in load-context order, whose name ends in
            // .Generated and that defines modules.
            if (!hitExact && looseNonEmpty is null
                && name.EndsWith(".Generated", StringComparison.OrdinalIgnoreCase)
                && DefinesModules(asm))
            {
                looseNonEmpty = asm;
            }
        }

        for (var i = 0; i < exactByPriority.Length; i++)
        {
            if (exactByPriority[i] is { } hit)
                return hit;
        }

        if (looseNonEmpty is not null)
            return looseNonEmpty;

        // If nothing is loaded yet, the load context is asked to resolve each candidate name in
        // priority order; a missing or invalid image moves on to the next name.
        foreach (var candidate in candidates)
        {
            try
            {
                var loaded = alc.LoadFromAssemblyName(new AssemblyName(candidate));
                if (DefinesModules(loaded))
                    return loaded;
            }
            catch (Exception ex) when (ex is FileNotFoundException or FileLoadException or BadImageFormatException)
            {
                // try next
            }
        }

        var entryLocation = entryAsm.Location;
        if (string.IsNullOrEmpty(entryLocation))
            return null;

        var entryDir = Path.GetDirectoryName(entryLocation);
        if (entryDir is null)
            return null;

        // Last resort: a candidate .dll beside this assembly is loaded from a read-only stream,
        // which is disposed at the end of each iteration.
        foreach (var candidate in candidates)
        {
            var path = Path.Combine(entryDir, candidate + ".dll");
            if (!File.Exists(path))
                continue;

            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var loaded = alc.LoadFromStream(stream);
            if (DefinesModules(loaded))
                return loaded;
        }

        return null;
    }

    private static bool DefinesModules(Assembly asm) =>
        GetLoadableTypes(asm).Any(IsConcreteModuleType);

    /// <summary>
    /// A module type must be concrete and have a public parameterless constructor, because the
    /// fallback scan creates instances with Activator.CreateInstance.
    /// </summary>
    private static bool IsConcreteModuleType(Type t) =>
        !t.IsAbstract && !t.IsInterface &&
        typeof(IRecompModule).IsAssignableFrom(t) &&
        t.GetConstructor(Type.EmptyTypes) is not null;

    private static IEnumerable<Type> GetLoadableTypes(Assembly asm)
    {
        try
        {
            return asm.GetTypes();
        }
        catch (ReflectionTypeLoadException rtle)
        {
            // When some types fail to load, the ones that did load are still used, and the null
            // placeholders are filtered out.
            return rtle.Types.OfType<Type>();
        }
    }

    /// <summary>
    /// Prefer a public static <c>CreateAllModules()</c> factory; fall back to a
    /// scan that instantiates every concrete, parameterless IRecompModule the assembly
    /// exposes.
    /// </summary>
    private static List<IRecompModule> InstantiateModulesFromAssembly(Assembly asm)
    {
        var loaded = GetLoadableTypes(asm);
        var typeList = loaded as Type[] ?? loaded.ToArray();

        // The first type whose CreateAllModules returns at least one non-null module decides the
        // whole set; an empty or null result moves on to the next type.
        foreach (var t in typeList)
        {
            if (t.GetMethod("CreateAllModules", BindingFlags.Static | BindingFlags.Public,
                    Type.EmptyTypes)?.Invoke(null, null) is IEnumerable<IRecompModule> fromStatic)
            {
                var list = fromStatic.Where(m => m is not null).ToList();
                if (list.Count > 0)
                    return list;
            }
        }

        // When no factory produced modules, one instance of each concrete module type is created
        // instead.
        return typeList
            .Where(IsConcreteModuleType)
            .Select(t => Activator.CreateInstance(t) as IRecompModule)
            .Where(m => m is not null)
            .Cast<IRecompModule>()
            .ToList();
    }

    private static async Task<bool> TryIngestContainerAsync(
        string candidateDir,
        string dataDir,
        ReStationModuleManifest manifest,
        PsxCpu? psxCpu,
        string targetBoot,
        CancellationToken ct)
    {
        foreach (var ext in MediaExts)
        {
            // Only the top level of the directory is searched, and files are sorted
            // case-insensitively so ingestion order is stable.
            var mediaPaths = Directory.GetFiles(candidateDir, "*" + ext, SearchOption.TopDirectoryOnly)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase);

            foreach (var mediaPath in mediaPaths)
            {
                var result = await DiscVerifierAndExtractor.IngestAsync(
                    AppEnvironment.AssertPathContained(Path.GetFullPath(mediaPath), candidateDir),
                    dataDir, manifest, psxCpu?.Logger,
                    AppContext.BaseDirectory,
                    ct).ConfigureAwait(false);

                // A failed ingestion, or one without a disc manifest, moves on to the next image.
                if (!result.Success || result.Manifest is null)
                    continue;

                psxCpu?.AttachDisc(result.Manifest);

                // An image can attach a disc without producing the boot file; the search then
                // continues, and a later successful image attaches its own disc.
                if (File.Exists(targetBoot))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Extracted-file fallback. Pass relative paths as
    /// <see cref="ReStationModuleManifest.RequiredDiscChecksums"/> (or rely on the built-in required file list); each path
    /// must resolve underneath <paramref name="candidateDir"/>.
    /// </summary>
    private static async Task<bool> TryStageExtractedFilesAsync(
        string candidateDir,
        string gameDataDir,
        ReStationModuleManifest manifest,
        ReStationLogger? logger,
        string targetBoot,
        CancellationToken ct)
    {
        // Entries are validated first and copied only after the loop, so a required failure
        // returns false before any file is copied.
        var staged = new List<(string Source, string Destination)>();

        IEnumerable<DiscChecksumEntry> required = manifest.RequiredDiscChecksums.Count > 0
            ? manifest.RequiredDiscChecksums
            : RequiredFiles.Select(r => new DiscChecksumEntry(r, string.Empty, null, true));

        foreach (var entry in required)
        {
            // Backslashes become forward slashes and leading slashes are dropped, so \STR\01.XA
            // and STR/01.XA both resolve to STR/01.XA under the candidate directory.
            var norm = entry.RelativePath.Replace('\\', '/').TrimStart('/');
            var src = ResolveContainedFile(candidateDir, norm);
            if (src is null)
            {
                // A missing optional entry is skipped; a missing required entry aborts this lane.
                if (!entry.IsRequired)
                    continue;
                return false;
            }

            // The size check runs before hashing, so a file of the wrong size is rejected without
            // reading it.
            if (entry.ExpectedSizeBytes is { } sz)
            {
                if (new FileInfo(src).Length != sz)
                {
                    logger?.Warn("DISC", $"Size mismatch for '{norm}'.");
                    if (!entry.IsRequired)
                        continue;
                    return false;
                }
            }

            if (!string.IsNullOrWhiteSpace(entry.ExpectedSha256))
            {
                await using var stream = new FileStream(
                    src, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true);
                var digest = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
                // Convert.ToHexString gives uppercase hex; the expected value is trimmed and
                // compared case-insensitively.
                var hex = Convert.ToHexString(digest);
                if (!string.Equals(hex, entry.ExpectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    logger?.Warn("DISC", $"SHA-256 mismatch for '{norm}'.");
                    if (entry.IsRequired)
                        return false;
                    continue;
                }
            }

            var destination = AppEnvironment.AssertPathContained(
                Path.Combine(gameDataDir, norm.Replace('/', Path.DirectorySeparatorChar)), gameDataDir);
            staged.Add((src, destination));
        }

        foreach (var (src, destination) in staged)
        {
            var parent = Path.GetDirectoryName(destination)!;
            Directory.CreateDirectory(parent);
            // Existing destination files are overwritten.
            File.Copy(src, destination, overwrite: true);
        }

        // Success means the boot file now exists; copying other files alone is not enough.
        return File.Exists(targetBoot);
    }

    private static string? ResolveContainedFile(string rootDir, string relativeUnixPath)
    {
        // The exact path is tried first; otherwise the whole tree is scanned for a relative path
        // that matches ignoring case, so STR/01.XA also finds str/01.xa on a case-sensitive file
        // system. The first match in enumeration order wins, and null means no file matched.
        var direct = AppEnvironment.AssertPathContained(Path.GetFullPath(
            Path.Combine(rootDir, relativeUnixPath.Replace('/', Path.DirectorySeparatorChar))), rootDir);
        if (File.Exists(direct))
            return direct;

        foreach (var f in Directory.EnumerateFiles(rootDir, "*", SearchOption.AllDirectories))
        {
            if (string.Equals(Path.GetRelativePath(rootDir, f).Replace('\\', '/'), relativeUnixPath,
                    StringComparison.OrdinalIgnoreCase))
            {
                return AppEnvironment.AssertPathContained(Path.GetFullPath(f), rootDir);
            }
        }

        return null;
    }
}
