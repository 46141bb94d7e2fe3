using HMBackToNatureRecomp.Module.Audio;
using HMBackToNatureRecomp.Module.Contracts;
using HMBackToNatureRecomp.Module.Hooks;
using HMBackToNatureRecomp.Module.Input;
using HMBackToNatureRecomp.Module.Manifests;
using HMBackToNatureRecomp.Module.Overlays;
using HMBackToNatureRecomp.Module.Saves;
using HMBackToNatureRecomp.Module.Video;
using reStation.Contracts;
using reStation.Core.Cpu;

namespace HMBackToNatureRecomp.Module;

/// <summary>
/// The module's start, created by the runtime through <see cref="Slus01115ModuleConstants.ModuleTypeName"/>.
/// It creates the module's hooks and observers and joins them to the host.
/// </summary>
public sealed class HMBackToNatureGameModule : IReStationGameModule
{
    private readonly Slus01115NativeActionHook _nativeActionHook = new();
    private readonly IsometricVramGuard _vramGuard = new();
    private readonly DualSlotOverlayTracker _overlayTracker = new();
    private readonly Slus01115HapticRumbleController _rumble = new();
    private readonly Part9SoundbankInspector _soundbankInspector = new();
    private Slus01115SubTickHook? _subTickHook;
    private IReStationHostEx? _hostEx;

    public ReStationModuleManifest Manifest { get; } = Slus01115ModuleConstants.CreateDefaultManifest();

    public IModuleInputProfileProvider InputProfile => Slus01115InputProfile.Instance;

    public INativeGameActionHook NativeActionHook => _nativeActionHook;

    /// <summary>Also the frame patch and the cutscene-skip hook.</summary>
    public ISubTickFrameHook SubTickHook => _subTickHook ?? throw new InvalidOperationException("The module is not booted.");

    public IRecompWidescreenProvider WidescreenProvider => _vramGuard;

    /// <summary>The rumble observed at each tick end.</summary>
    public Slus01115HapticRumbleController Rumble => _rumble;

    /// <summary>The SPU/XA telemetry captured at each tick end.</summary>
    public Part9SoundbankInspector SoundbankInspector => _soundbankInspector;

    /// <summary>
    /// Migrates the data folder (the parent of the game-data folder), stages the boot media,
    /// registers the companion compiled modules and reports readiness, then builds the hooks.
    /// </summary>
    public void Boot(IReStationHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        var psx = host.Cpu as PsxCpu;
        var log = psx?.Logger;
        var dataDir = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(host.GameDataDirectory)))
                      ?? host.GameDataDirectory;

        try { DiscManifestMigrator.MigrateIfNeeded(dataDir, m => log?.Info("MIGRATE", m), m => log?.Warn("MIGRATE", m)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            log?.Warn("MIGRATE", ex.Message);
        }

        SaveMigrationHelper.MigrateLegacySavesAndMemcardsIfNeeded(dataDir, m => log?.Info("MIGRATE", m), m => log?.Warn("MIGRATE", m));

        var staged = Slus01115MediaAndAotHelper.EnsureBootMediaStagedAsync(host, Manifest, Slus01115ModuleConstants.DefaultBootExecutable)
            .GetAwaiter().GetResult();
        log?.Info("MEDIA", staged
            ? $"Boot media '{Slus01115ModuleConstants.DefaultBootExecutable}' staged in '{host.GameDataDirectory}'."
            : $"Boot media '{Slus01115ModuleConstants.DefaultBootExecutable}' not staged: no disc image or extracted files found.");

        var registeredExeIds = new HashSet<int>();
        var recipe = Slus01115MediaAndAotHelper.TryLoadAdjacentAotRecipe(Manifest);
        var registered = Slus01115MediaAndAotHelper.RegisterCompanionAotModules(host, recipe, registeredExeIds);
        log?.Info("AOT", $"{registered} compiled module(s) registered.");
        log?.Info("READY", Slus01115PureStaticReadiness.Evaluate(host.Cpu, registeredExeIds).Summary);

        _hostEx = host as IReStationHostEx;
        _vramGuard.ViewportPolicy.ApplyControlOptions(_hostEx?.ModuleOptions);
        _subTickHook = new Slus01115SubTickHook(
            _hostEx,
            _vramGuard,
            _overlayTracker,
            pendingPadOverrideProvider: _nativeActionHook.ConsumePendingPadOverride);
        if (psx is not null)
            psx.Bus.OnRamWriteRange += (physAddr, length) => _overlayTracker.RecordPhysicalRamWrite(physAddr, length);
    }

    public void OnTickEnd(IReStationCpu cpu)
    {
        _rumble.ObserveTickEnd(cpu, _hostEx?.IsRumbleEnabled ?? true);
        _soundbankInspector.CaptureTelemetry(cpu);
        if (cpu is IReStationCpuEx cpuEx)
            _overlayTracker.SyncGameOverlayIdFromRam(cpuEx.Ram);
    }

    public IReadOnlyDictionary<string, byte[]> CreateQuickSaveChunks() => _overlayTracker.CreateQuickSaveExtraChunks();

    public bool TryRestoreQuickSaveChunks(IReadOnlyDictionary<string, byte[]> chunks, out string error) =>
        _overlayTracker.TryRestoreFromQuickSaveChunks(chunks, out error);
}
