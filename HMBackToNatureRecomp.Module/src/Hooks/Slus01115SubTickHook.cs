/*
 * Intercepts guest calls by canonical PC. It counts assert-stub hits and can fail fast on them,
 * takes over VSync waits, and applies pending pad overrides. At the sub-tick entry PC it can
 * replay the frame's draw routine several times with an interpolated camera, presenting each clean
 * replay and spacing the replays over the measured frame time. The RAM guard snapshots RAM and CPU
 * registers before the replays and restores them afterwards. While a replay runs,
 * TryInterceptSubTickCall skips the sync and swap routines, and OnAfterCall clears the
 * rasterization skip flag once the native entry call returns.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using HMBackToNatureRecomp.Module.Overlays;
using HMBackToNatureRecomp.Module.Video;
using reStation.Contracts;
using reStation.Core.Cpu;

namespace HMBackToNatureRecomp.Module.Hooks;

public sealed class Slus01115SubTickHook : ISubTickFrameHook, IGameFramePatch, ISkipCutsceneHook, IDisposable
{
    /// <summary>
    /// Guest addresses compared against the canonical PC given to the intercept methods. The first
    /// is the default sub-tick entry.
    /// </summary>
    public const uint HmGpuSwapBuffersAndDrawOtPc = 0x8001B118u;
    public const uint HmFrameSyncAndPollPc = 0x80011C24u;
    public const uint HmWaitVsyncAndCdSyncPc = 0x80012D30u;
    public const uint SysRunVsyncCbAndSwapPc = 0x80011334u;
    public const uint HmGpuResetOtAndSpritesPc = 0x8001B074u;
    public const uint SysSetVsyncStridePc = 0x80011F2Cu;
    public const uint SysAssertFailPc = 0x800129E8u;
    public const uint VSyncWaitPc = 0x80032CFCu;
    public const uint VSyncCounterAddr = 0x800575D4u;

    public const uint FadeStateAddr = 0x8005E3C4u;

    public const uint CameraIsoStateAddr = 0x80061DE8u;

    private readonly IReStationHostEx? _host;
    private readonly Func<long> _timestampProvider;
    private readonly Func<(ushort OrMask, ushort ClearMask)>? _pendingPadOverrideProvider;
    private readonly bool _jitBringupFailFast;
    private readonly Slus01115CutsceneSkipHook _cutsceneSkipHook;
    private readonly Slus01115SubTickRamGuard _ramGuard = new();
    /// <summary>
    /// A value of -1 means no frame timestamp has been taken yet. The first replay then measures
    /// zero elapsed time, gets a zero budget and never waits.
    /// </summary>
    private long _lastFrameTicks = -1;

    public Slus01115SubTickHook(
        IReStationHostEx? host = null,
        IsometricVramGuard? vramGuard = null,
        DualSlotOverlayTracker? overlayTracker = null,
        uint subTickEntryPc = HmGpuSwapBuffersAndDrawOtPc,
        Func<long>? timestampProvider = null,
        long? tickFrequency = null,
        Func<(ushort OrMask, ushort ClearMask)>? pendingPadOverrideProvider = null,
        bool? jitBringupFailFast = null,
        bool enableLiveSubTickExecution = false,
        Slus01115CutsceneSkipHook? cutsceneSkipHook = null)
    {
        _host = host;
        VramGuard = vramGuard ?? new IsometricVramGuard();
        OverlayTracker = overlayTracker;
        SubTickEntryPc = subTickEntryPc;
        _timestampProvider = timestampProvider ?? Stopwatch.GetTimestamp;
        // Clamped to at least 1, so the per-frame budget arithmetic never runs with a zero or
        // negative frequency.
        TickFrequency = Math.Max(1, tickFrequency ?? Stopwatch.Frequency);
        _pendingPadOverrideProvider = pendingPadOverrideProvider;
        // When not supplied, fail-fast is decided once, here, from the command-line flag or the
        // load context's JitBringupEnabled property.
        _jitBringupFailFast = jitBringupFailFast ?? IsJitBringupActive();
        EnableLiveSubTickExecution = enableLiveSubTickExecution;
        _cutsceneSkipHook = cutsceneSkipHook ?? new Slus01115CutsceneSkipHook();
    }

    /// <inheritdoc />
    public uint SubTickEntryPc { get; }

    /// <summary>
    /// Cycle allowance for each replay. Before each RunSlice it is added to TotalCycles to form
    /// SubTickDeadlineCycle.
    /// </summary>
    public uint MaxSubTickCycles { get; set; } = 80_000;

    public int MaxSubFramesPerTick { get; set; } = 8;

    public long TickFrequency { get; }

    /// <summary>
    /// When true, clean sub-frames are presented back to back without waiting on the host clock.
    /// </summary>
    public bool DeterministicPacing { get; set; }

    /// <summary>
    /// When false, the live sub-tick replay at the entry pc is skipped.
    /// </summary>
    public bool EnableLiveSubTickExecution { get; set; }

    public IsometricVramGuard VramGuard { get; }

    public Slus01115CutsceneSkipHook CutsceneSkipHook => _cutsceneSkipHook;

    public DualSlotOverlayTracker? OverlayTracker { get; }

    public byte LastObservedVSyncStride { get; private set; }

    public int LastSubFramesPresented { get; private set; }

    public long SubTickRamWriteViolationCount => _ramGuard.WriteViolationCount;
    public uint LastViolationGuestAddress => _ramGuard.LastViolationGuestAddress;

    public string LastDisableReason { get; private set; } = string.Empty;

    /// <summary>Assert stub hits recorded by the trap hook.</summary>
    public long AssertHitCount { get; private set; }

    /// <summary>Last assert stub caller pc (<c>r31</c>) recorded by the trap hook.</summary>
    public uint LastAssertCallerPc { get; private set; }

    public static byte ReadVSyncStride(IReStationCpu cpu)
    {
        ArgumentNullException.ThrowIfNull(cpu);
        return Slus01115CadenceHelper.ReadVSyncStride(cpu);
    }

    public void AttachCpu(IReStationCpu cpu)
    {
        ArgumentNullException.ThrowIfNull(cpu);
        _ramGuard.AttachCpu(cpu);
    }

    public void DetachCpu()
    {
        _ramGuard.DetachCpu();
    }

    public void Dispose()
    {
        _ramGuard.Dispose();
    }

    public void CaptureProtectedRamSnapshot(IReStationCpuEx cpuEx)
    {
        ArgumentNullException.ThrowIfNull(cpuEx);
        _ramGuard.CaptureBaseline(cpuEx);
    }

    /// <summary>
    /// Clears the guard, the counters and the cutscene hook. The timestamp returns to -1, so the
    /// next replay behaves as the first.
    /// </summary>
    public void Reset()
    {
        _ramGuard.Reset();
        _lastFrameTicks = -1;
        LastObservedVSyncStride = 0;
        LastSubFramesPresented = 0;
        LastDisableReason = string.Empty;
        AssertHitCount = 0;
        LastAssertCallerPc = 0;
        _cutsceneSkipHook.Reset();
    }

    public bool TrySkipCutscene(IReStationCpu cpu, IReStationHost host)
    {
        return _cutsceneSkipHook.TrySkipCutscene(cpu, host);
    }

    /// <summary>
    /// Always returns false. Replays are driven from TryInterceptCall instead.
    /// </summary>
    public bool ShouldRunSubTick(uint subFrameIndex, uint totalSubFrames)
    {
        _ = subFrameIndex;
        _ = totalSubFrames;
        return false;
    }

    /// <summary>
    /// Attaches the guard to this CPU before evaluating. The stride and reason are stored even on
    /// refusal, so LastDisableReason explains the latest decision.
    /// </summary>
    public bool IsSubTickAllowed(IReStationCpu cpu, out string reason, out int subFrames)
    {
        ArgumentNullException.ThrowIfNull(cpu);

        _ramGuard.AttachCpu(cpu);
        var allowed = Slus01115CadenceHelper.EvaluateEligibility(
            cpu,
            _host,
            VramGuard,
            OverlayTracker,
            MaxSubFramesPerTick,
            out var stride,
            out reason,
            out subFrames);
        LastObservedVSyncStride = stride;
        LastDisableReason = reason;
        return allowed;
    }

    // ---------- Retail frame-path interception ----------
    public bool TryInterceptCall(IReStationCpu cpu, uint canonPc)
    {
        // Calls made during a replay are routed to TryInterceptSubTickCall instead. A CPU without
        // the extended interface is never intercepted.
        if (cpu is not IReStationCpuEx cpuEx || cpuEx.InSubTickRender)
        {
            return false;
        }

        if (canonPc == SysAssertFailPc)
        {
            return HandleRetailAssertStub(cpuEx);
        }

        // The timestamp is taken only when the helper actually handled the wait, which marks a
        // frame boundary for the next replay's budget.
        if (canonPc == VSyncWaitPc && Slus01115VSyncHelper.TryInterceptVSyncWait(cpuEx))
        {
            _lastFrameTicks = _timestampProvider();
            return true;
        }

        // The pad override is applied here, but the original routine still runs because the method
        // returns false.
        if (canonPc == HmFrameSyncAndPollPc)
        {
            ApplyPendingPadOverride(cpuEx);
            return false;
        }

        if (canonPc != SubTickEntryPc)
        {
            return false;
        }

        ApplyPendingPadOverride(cpuEx);

        LastSubFramesPresented = 0;
        // The checks short-circuit in this order: live flag, eligibility, compiled entry, camera
        // history. Any failure lets the native routine run once without replays.
        if (!EnableLiveSubTickExecution
            || !IsSubTickAllowed(cpuEx, out var reason, out var subFrames)
            || !cpuEx.HasCompiledEntry(SubTickEntryPc)
            || !_ramGuard.PrepareFrameCameraHistory(cpuEx.Ram))
        {
            // Camera history is dropped when the live flag is off or a disable reason was
            // recorded. Otherwise it is kept.
            if (LastDisableReason.Length > 0 || !EnableLiveSubTickExecution)
            {
                _ramGuard.ResetCameraHistory();
            }

            _lastFrameTicks = _timestampProvider();
            return false;
        }

        var frameStartTicks = _timestampProvider();
        var actualFrameTicks = _lastFrameTicks >= 0 ? frameStartTicks - _lastFrameTicks : 0;
        // The native frame length is stride vsyncs at 60 Hz, with the stride clamped to 1..4.
        // Example: at frequency 10,000,000 and stride 2, it is 20,000,000/60 = 333,333 ticks. The
        // measured time is capped at this value.
        var nativeFrameTicks = (TickFrequency * Math.Clamp((int)LastObservedVSyncStride, 1, 4)) / 60;
        var frameBudgetTicks = Math.Clamp(actualFrameTicks, 0, nativeFrameTicks);

        // RAM and registers are captured before any replay. The finally block restores both even
        // if a replay throws.
        _ramGuard.CaptureBaseline(cpuEx);
        _ramGuard.SaveCpuRegisters(cpuEx);
        var presented = 0;
        try
        {
            for (var currentSubFrame = 0; currentSubFrame < subFrames; currentSubFrame++)
            {
                _ramGuard.ApplyInterpolatedCamera(cpuEx, (uint)currentSubFrame, (uint)subFrames);

                // A pending unwind request is cleared so it cannot abort the slice. If the flag is
                // set after the slice, the run was cut short, and the caller's value is put back
                // either way.
                var originalUnwind = cpuEx.ShouldUnwind;
                cpuEx.ShouldUnwind = false;
                cpuEx.SubTickDeadlineCycle = cpuEx.TotalCycles + MaxSubTickCycles;
                cpuEx.NextEventCycle = cpuEx.TotalCycles + 0x1000u;
                cpuEx.BeginSubTickFrame();
                cpuEx.RunSlice(SubTickEntryPc, 0xFFFFFFFCu, true);
                var completedCleanly = !cpuEx.ShouldUnwind;
                cpuEx.ShouldUnwind = originalUnwind;

                // RAM is restored after every replay, clean or not, so each sub-frame starts from
                // the same baseline.
                OnSubTickEnd(cpuEx, (uint)currentSubFrame, completedCleanly);

                if (completedCleanly)
                {
                    _host.PresentSubTickFrame();
                    presented++;
                    // Only clean replays are presented. Waits happen only between sub-frames,
                    // never after the last one, and only with a positive budget.
                    if (currentSubFrame + 1 < subFrames && frameBudgetTicks > 0)
                    {
                        if (DeterministicPacing)
                        {
                            continue;
                        }

                        // Targets are spread evenly across the budget. Example: with a budget of
                        // 333,333 and 4 sub-frames, the waits end at start+83,333, +166,666 and
                        // +249,999.
                        var nextTargetTicks =
                            frameStartTicks + ((frameBudgetTicks * (currentSubFrame + 1)) / subFrames);
                        _host.WaitUntilTimestamp(nextTargetTicks);
                    }
                }
            }
        }
        finally
        {
            cpuEx.SubTickDeadlineCycle = 0;
            _ramGuard.RestoreBaseline(cpuEx);
            _ramGuard.RestoreCpuRegisters(cpuEx);
            // The current camera becomes the previous one for the next frame's interpolation.
            _ramGuard.CommitCurrentCameraAsPrevious();
            _lastFrameTicks = _timestampProvider();
            LastSubFramesPresented = presented;

            // Skip the trailing rasterization only when this entry presented sub-frames.
            cpuEx.SkipPolygonRasterization = presented > 0;
        }

        // Returns false even after replaying, so the native entry still runs once. The flag set in
        // finally suppresses that run's rasterization only when sub-frames were shown, and
        // OnAfterCall clears it.
        return false;
    }

    public bool TryInterceptSubTickCall(IReStationCpuEx cpu, uint canonPc)
    {
        if (!cpu.InSubTickRender)
        {
            return false;
        }

        if (canonPc == HmFrameSyncAndPollPc
            || canonPc == HmWaitVsyncAndCdSyncPc
            || canonPc == VSyncWaitPc
            || canonPc == SysRunVsyncCbAndSwapPc
            || canonPc == HmGpuResetOtAndSpritesPc
            || canonPc == SysSetVsyncStridePc)
        {
            // These sync, swap and reset routines are skipped during a replay. Each is treated as
            // returning 0 in r2, so no vsync wait or buffer swap happens inside a sub-frame.
            cpu.R[2] = 0;
            return true;
        }

        return false;
    }

    public void OnSubTickBegin(IReStationCpuEx cpu, uint subFrameIndex, uint totalSubFrames)
    {
        // The baseline for this sub-frame is ensured before the interpolated camera is written.
        _ramGuard.EnsureSubTickBaseline(cpu, subFrameIndex);
        _ramGuard.ApplyInterpolatedCamera(cpu, subFrameIndex, totalSubFrames);
    }

    public void OnSubTickEnd(IReStationCpuEx cpu, uint subFrameIndex, bool completedCleanly)
    {
        _ = subFrameIndex;
        _ = completedCleanly;
        // Only restores RAM. The index and completion flag are ignored.
        _ramGuard.RestoreBaseline(cpu);
    }

    public void OnAfterCall(IReStationCpuEx cpu, uint canonPc)
    {
        if (canonPc == SubTickEntryPc)
        {
            cpu.SkipPolygonRasterization = false;
        }
    }

    private void ApplyPendingPadOverride(IReStationCpuEx cpu)
    {
        // Needs a provider and a PsxCpu. Two zero masks mean nothing is pending.
        if (_pendingPadOverrideProvider is null
            || cpu is not PsxCpu psx)
        {
            return;
        }

        var (orMask, clearMask) = _pendingPadOverrideProvider();
        if (orMask == 0 && clearMask == 0)
        {
            return;
        }

        var before = psx.GetControllerButtons(0);
        // Bits set in clearMask are cleared and bits set in orMask are set. Example: 0xFFFF with
        // clearMask 0x0010 gives 0xFFEF.
        var after = (ushort)((before & ~clearMask) | orMask);
        // Controller state is written only when the buttons actually change.
        if (after == before)
        {
            return;
        }

        // Axes come from the reflected accessor when it was found. Otherwise all four are set to
        // 0x80.
        var axes = s_getControllerAxes is { } axesFn
            ? axesFn(psx, 0)
            : ((byte)0x80, (byte)0x80, (byte)0x80, (byte)0x80);
        psx.SetControllerState(0, after, axes.Item1, axes.Item2, axes.Item3, axes.Item4);
    }

    private bool HandleRetailAssertStub(IReStationCpuEx cpu)
    {
        // The hit count and caller (r31) are recorded on every hit. Without fail-fast the stub
        // runs normally.
        AssertHitCount++;
        LastAssertCallerPc = cpu.R[31];
        if (!_jitBringupFailFast)
        {
            return false;
        }

        (cpu as PsxCpu)?.Logger?.Error(
            "BRINGUP",
            $"Fail-fast assert stub 0x{SysAssertFailPc:X8} reached (ra=0x{cpu.R[31]:X8} a0=0x{cpu.R[4]:X8}); unwinding --jit-bringup (exitCode=5).");
        // In fail-fast mode the CPU breaks, r2 is set to 1 and exit is requested, and the stub is
        // skipped. The process exit code becomes 5 only if the flag is on the command line, not
        // when fail-fast came from the load context.
        cpu.Break(1024u);
        cpu.R[2] = 1;
        cpu.RequestExit();
        if (HasCliJitBringupFlag())
        {
            Environment.ExitCode = 5;
        }

        return true;
    }

    // GetControllerAxes is `internal` in reStation; bind it once via reflection so
    // the sub-tick pad override can write axes without forking the upstream CPU.
    private static readonly Func<PsxCpu, int, (byte, byte, byte, byte)>? s_getControllerAxes =
        CreateAxesAccessor();

    /// <summary>
    /// Looks up an instance method by name taking a single int, public or not. Returns null when
    /// absent, so pad overrides fall back to fixed axes.
    /// </summary>
    private static Func<PsxCpu, int, (byte, byte, byte, byte)>? CreateAxesAccessor()
    {
        var method = typeof(PsxCpu).GetMethod(
            "GetControllerAxes",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            binder: null,
            types: [typeof(int)],
            modifiers: null);
        return method?.CreateDelegate<Func<PsxCpu, int, (byte, byte, byte, byte)>>();
    }

    private static bool HasCliJitBringupFlag()
    {
        return Environment.GetCommandLineArgs().Any(static arg =>
            string.Equals(arg, "--jit-bringup", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsJitBringupActive()
    {
        if (HasCliJitBringupFlag())
        {
            return true;
        }

        // Reads the public instance property JitBringupEnabled from this assembly's load context.
        // A missing property or any value other than true gives false.
        var context = AssemblyLoadContext.GetLoadContext(typeof(Slus01115SubTickHook).Assembly);
        var property = context?.GetType().GetProperty("JitBringupEnabled", BindingFlags.Instance | BindingFlags.Public);
        return property?.GetValue(context) is true;
    }
}
