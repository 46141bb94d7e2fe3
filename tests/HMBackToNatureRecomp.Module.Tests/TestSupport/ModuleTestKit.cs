// Shared test kit for the module tests: a temp data folder, a stand-in CPU whose log is captured,
// a host over it, the booted game module, small ISO 9660 images and a scripted compiled module.
using System.Reflection;
using System.Text;
using DiscUtils.Iso9660;
using reStation.Contracts;
using reStation.Core;
using reStation.Core.Cpu;
using reStation.Core.Hosting;

namespace HMBackToNatureRecomp.Module.Tests.TestSupport;

public sealed class ModuleTestKit : IDisposable
{
    private readonly StringWriter _log = new();

    public ModuleTestKit() => Cpu = new PsxCpu { Logger = new ReStationLogger(_log) };

    public string DataDir { get; } = Directory.CreateTempSubdirectory("hm-module-tests-").FullName;
    public string GameDataDir => Path.Combine(DataDir, "gamedata");
    public PsxCpu Cpu { get; }
    public string Log => _log.ToString();

    public StandInHost Host(bool enhancedFps = false, double targetFps = 60, IReadOnlyDictionary<string, string>? options = null) =>
        new(Cpu, GameDataDir) { IsEnhancedFrameRateEnabled = enhancedFps, TargetFps = targetFps, ModuleOptions = options };

    /// <summary>Creates and boots the module the way the player does.</summary>
    public HMBackToNatureGameModule Boot(IReStationHost host)
    {
        var module = new HMBackToNatureGameModule();
        module.Boot(host);
        return module;
    }

    /// <summary>Creates <paramref name="relative"/> under the data folder and returns its full path.</summary>
    public string Dir(string relative) => Directory.CreateDirectory(Path.Combine(DataDir, relative)).FullName;

    /// <summary>Writes an ISO 9660 image holding a boot executable with <paramref name="bootBytes"/> and the SYSTEM.CNF that names it.</summary>
    public static void WriteBootIso(string path, byte[] bootBytes, string bootName = "SLUS_011.15")
    {
        var builder = new CDBuilder { UseJoliet = true, VolumeIdentifier = "TESTDISC" };
        builder.AddFile(bootName, bootBytes);
        builder.AddFile("SYSTEM.CNF", Encoding.ASCII.GetBytes($"BOOT = cdrom:\\{bootName};1\r\nTCB = 4\r\n"));
        builder.Build(path);
    }

    /// <summary>The four analog axes of pad 0 (the stand-in keeps them internal, as the module's own accessor finds them).</summary>
    public static (byte, byte, byte, byte) Axes(PsxCpu cpu) =>
        ((byte, byte, byte, byte))typeof(PsxCpu).GetMethod("GetControllerAxes", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(cpu, [0])!;

    public void Dispose()
    {
        try { Directory.Delete(DataDir, recursive: true); } catch (IOException) { }
    }
}

/// <summary>A compiled function at <paramref name="textStart"/> whose body the test supplies.</summary>
public sealed class ScriptedModule(uint textStart, Action<PsxCpu> body) : IRecompModule
{
    public int ExeId => 0;
    public uint TextStart => textStart;

    public bool TryExecuteFunction(IReStationCpu cpu, uint pc)
    {
        body((PsxCpu)cpu);
        return true;
    }
}
