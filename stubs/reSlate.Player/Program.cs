// Stand-in player (host) for the reSlate runtime: loads a module package, boots its game module on
// the stand-in CPU and host, runs frames through the hooks it hands over and prints its report.
// It interprets no guest code and renders nothing.
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using reStation.Contracts;
using reStation.Core;
using reStation.Core.Cpu;
using reStation.Core.DiscIngestion;
using reStation.Core.Hosting;

var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
for (var i = 0; i < args.Length; i++)
{
    if (args[i].StartsWith("--", StringComparison.Ordinal))
        options[args[i]] = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal) ? args[++i] : "on";
}

if (!options.TryGetValue("--module", out var modulePath) || !options.TryGetValue("--data-dir", out var dataDir))
{
    Console.Error.WriteLine("usage: reSlate.Player --module <package> --data-dir <dir> [--config <file>] [--log-dir <dir>] [--frames <n>]");
    return 2;
}

var logger = new ReStationLogger(Console.Out);
var manifest = ReStationModuleManifest.LoadFromFile(modulePath);
var packageDir = Path.GetDirectoryName(Path.GetFullPath(modulePath))!;
if (modulePath.EndsWith(".recomp", StringComparison.OrdinalIgnoreCase))
{
    packageDir = Path.Combine(Path.GetFullPath(dataDir), "cache", "modules", manifest.ModuleId);
    ZipFile.ExtractToDirectory(modulePath, packageDir, overwriteFiles: true);
}

var entry = Assembly.LoadFrom(Path.Combine(packageDir, manifest.EntryAssembly!));
var module = (IReStationGameModule)Activator.CreateInstance(entry.GetType(manifest.ModuleTypeName!, throwOnError: true)!)!;
logger.Info("PLAYER", $"Loaded {module.Manifest.ModuleId} v{module.Manifest.Version} from '{entry.GetName().Name}'.");

// Dry-run and verify write nothing into the data folder, so the module is not booted.
if (options.ContainsKey("--dry-run") || options.ContainsKey("--verify"))
{
    logger.Info("PLAYER", "Dry run or verify: the module is not booted.");
    return 0;
}

// Module options and the rumble setting come from the settings file; --rumble/--no-rumble win.
// A settings file that does not parse counts as no settings.
JsonObject? settings = null;
try
{
    if (options.TryGetValue("--config", out var configPath) && File.Exists(configPath))
        settings = JsonNode.Parse(File.ReadAllText(configPath)) as JsonObject;
}
catch (JsonException ex)
{
    logger.Warn("PLAYER", $"Settings not read: {ex.Message}");
}

var moduleOptions = (settings?["metadataJson"] as JsonObject)?
    .Where(p => p.Value is JsonValue)
    .ToDictionary(p => p.Key, p => p.Value!.ToString());
var rumble = !options.ContainsKey("--no-rumble")
             && (options.TryGetValue("--rumble", out var rumbleRaw)
                 ? !rumbleRaw.Equals("off", StringComparison.OrdinalIgnoreCase)
                 : settings?["isRumbleEnabled"]?.GetValue<bool>() ?? true);

var cpu = new PsxCpu { Logger = logger };
var host = new StandInHost(cpu, Path.Combine(Path.GetFullPath(dataDir), "gamedata"))
{
    ModuleOptions = moduleOptions,
    IsRumbleEnabled = rumble,
};

// The disc the launcher picked is mounted: its image is ingested into <data>/gamedata, where the
// module's staging finds the boot file. The ingest logs why an image cannot be used, and the boot goes on.
var disc = options.GetValueOrDefault("--disc") ?? options.GetValueOrDefault("--open") ?? options.GetValueOrDefault("--preload-media");
if (disc is not null)
{
    DiscVerifierAndExtractor.IngestAsync(disc, dataDir, module.Manifest, logger, Environment.CurrentDirectory, CancellationToken.None)
        .GetAwaiter().GetResult();
}

try
{
    module.Boot(host);
}
catch (Exception ex)
{
    logger.Error("PLAYER", $"The module did not boot: {ex.Message}");
    return 1;
}

var frames = options.TryGetValue("--frames", out var framesRaw) ? int.Parse(framesRaw) : 60;
var subTick = module.SubTickHook;
var widescreenFrames = 0;
var frame = 0;
for (; frame < frames && !cpu.ExitRequested; frame++)
{
    var gameplay = module.InputProfile.IsGameplayContextActive(cpu);
    module.NativeActionHook.ApplyNativeActions(cpu, [], [], new NativeGameActionContext(0f, 0f, 0f, 0f, "quickActions", "cropGrid", 0f, 0f, false, ModuleOptions: moduleOptions), gameplay, out _);
    if (subTick is IGameFramePatch patch && !patch.TryInterceptCall(cpu, subTick.SubTickEntryPc))
    {
        cpu.RunSlice(subTick.SubTickEntryPc, 0xFFFFFFFCu, false);
        patch.OnAfterCall(cpu, subTick.SubTickEntryPc);
        cpu.ShouldUnwind = false;
    }

    if (module.WidescreenProvider.IsActiveTrueWidescreenSupported(cpu))
        widescreenFrames++;
    cpu.TryAdvanceToNextVBlank();
    module.OnTickEnd(cpu);
}

// The rumble controller and the SPU telemetry are the module's own types, read by name.
dynamic reported = module;
var haptic = reported.Rumble.Snapshot();
string moduleReport = $"rumble small={haptic.SmallMotor} large={haptic.LargeMotor} pulses={haptic.PulseCount}, " +
                      $"{reported.SoundbankInspector.ObservedFadeTransitions} fade transition(s)";
logger.Info("PLAYER", $"Ran {frame} frame(s): {host.PresentedSubTickFrames} sub-tick frame(s) presented, widescreen on {widescreenFrames}, " +
                      $"{module.CreateQuickSaveChunks().Count} quick-save chunk(s), {moduleReport}.");
return Environment.ExitCode;
