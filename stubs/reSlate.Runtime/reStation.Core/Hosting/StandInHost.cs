// Stand-in for the reSlate player's host: a PsxCpu and a game-data folder, counting and pacing the sub-tick frames it is handed.
using System.Diagnostics;
using reStation.Contracts;
using reStation.Core.Cpu;

namespace reStation.Core.Hosting;

public sealed class StandInHost : IReStationHost, IReStationHostEx
{
    private readonly PsxCpu _cpu;

    public StandInHost(PsxCpu cpu, string gameDataDirectory)
    {
        ArgumentNullException.ThrowIfNull(cpu);
        ArgumentException.ThrowIfNullOrWhiteSpace(gameDataDirectory);
        _cpu = cpu;
        GameDataDirectory = Path.GetFullPath(gameDataDirectory);
    }

    public IReStationCpu Cpu => _cpu;

    /// <summary>Full path of the folder that holds the game's disc files (<c>&lt;data&gt;/gamedata</c>).</summary>
    public string GameDataDirectory { get; }

    public double TargetFps { get; init; } = 60;
    public bool IsFastForwardEnabled { get; init; }
    public bool IsEnhancedFrameRateEnabled { get; init; }
    public bool HasPendingCapture { get; init; }

    /// <summary>The module's control options from the user's settings, or null when there are none.</summary>
    public IReadOnlyDictionary<string, string>? ModuleOptions { get; init; }

    public bool IsRumbleEnabled { get; init; }

    /// <summary>Sub-tick frames the module has presented.</summary>
    public long PresentedSubTickFrames { get; private set; }

    public void RegisterModule(IRecompModule module) => _cpu.RegisterModule(module);

    public void PresentSubTickFrame() => PresentedSubTickFrames++;

    /// <summary>Returns once <see cref="Stopwatch.GetTimestamp"/> reaches <paramref name="timestamp"/>.</summary>
    public void WaitUntilTimestamp(long timestamp)
    {
        while (true)
        {
            var remaining = timestamp - Stopwatch.GetTimestamp();
            if (remaining <= 0)
            {
                return;
            }

            // Sleep for whole milliseconds while more than 2 ms remain, then spin the rest.
            var remainingMs = remaining * 1000 / Stopwatch.Frequency;
            if (remainingMs > 2)
            {
                Thread.Sleep((int)Math.Min(remainingMs - 1, int.MaxValue));
            }
            else
            {
                Thread.SpinWait(64);
            }
        }
    }
}
