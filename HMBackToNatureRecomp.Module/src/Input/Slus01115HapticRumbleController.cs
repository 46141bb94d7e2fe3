using Foundation.Core;
using reStation.Contracts;
using reStation.Core.Cpu;

namespace HMBackToNatureRecomp.Module.Input;

/// <summary>
/// Per-tick DualShock rumble observation for Back to Earth (<c>SLUS-01115</c>).
/// Reads the motor state cached on the <see cref="PsxCpu"/> joypad.
/// </summary>
public sealed class Slus01115HapticRumbleController
{
    /// <summary>Last rumble gate passed by the caller.</summary>
    public bool IsEnabled { get; private set; } = true;

    /// <summary>Last small/high-frequency motor value observed (0 when rumble is off).</summary>
    public byte LastSmallMotor { get; private set; }

    /// <summary>Last large/low-frequency motor value observed (0 when rumble is off).</summary>
    public byte LastLargeMotor { get; private set; }

    /// <summary>Cumulative count of ticks observed with a non-zero motor value (session telemetry).</summary>
    public long PulseCount { get; private set; }

    /// <summary>Diagnostic — observer never mutates guest RAM.</summary>
    public bool HasGuestRamMutation { get; private set; }

    /// <summary>
    /// Observe one end-of-tick haptic state.
    /// Never mutates guest RAM — only reads the already-cached motor bytes off the joypad.
    /// </summary>
    public Slus01115HapticSample ObserveTickEnd(IReStationCpu cpu, bool isRumbleEnabled)
    {
        IsEnabled = isRumbleEnabled;
        // Render passes inside a tick return early without touching the motors or PulseCount, so
        // one tick is counted once. IsEnabled is still updated.
        if (cpu is IReStationCpuEx ex && ex.InSubTickRender)
        {
            return Snapshot();
        }

        // When disabled or on another CPU type, the motors read as zero and PulseCount is
        // unchanged.
        if (!isRumbleEnabled || cpu is not PsxCpu psx)
        {
            LastSmallMotor = 0;
            LastLargeMotor = 0;
            return Snapshot();
        }

        // Only joypad index 0 is read.
        var (small, large) = psx.Joypad.GetMotorState(0);
        LastSmallMotor = small;
        LastLargeMotor = large;
        if (small != 0 || large != 0)
        {
            // PulseCount counts active ticks, not distinct pulses.
            PulseCount++;
        }

        return Snapshot();
    }

    public void Reset()
    {
        // IsEnabled is not reset; it keeps the last gate.
        LastSmallMotor = 0;
        LastLargeMotor = 0;
        PulseCount = 0;
        HasGuestRamMutation = false;
    }

    public Slus01115HapticSample Snapshot() =>
        new(IsEnabled, LastSmallMotor, LastLargeMotor, PulseCount, HasGuestRamMutation);
}

/// <summary>Immutable snapshot of controller DualShock (SLUS-01115 rumble observation).</summary>
public sealed record Slus01115HapticSample(
    bool IsEnabled,
    byte SmallMotor,
    byte LargeMotor,
    long PulseCount,
    bool HasGuestRamMutation);
