// Stand-in for the reSlate runtime's controller ports: per-port buttons, analog axes and rumble motors.
namespace reStation.Core.Cpu;

public sealed class PsxJoypad
{
    public const int PortCount = 2;
    private const byte AxisCentre = 0x80;

    private readonly ushort[] _buttons = new ushort[PortCount];
    private readonly (byte LeftX, byte LeftY, byte RightX, byte RightY)[] _axes =
        [(AxisCentre, AxisCentre, AxisCentre, AxisCentre), (AxisCentre, AxisCentre, AxisCentre, AxisCentre)];
    private readonly (byte Small, byte Large)[] _motors = new (byte, byte)[PortCount];

    /// <summary>Motor bytes last sent to the pad on <paramref name="port"/>: small (fast) and large (slow) motor.</summary>
    public (byte Small, byte Large) GetMotorState(int port) => _motors[CheckPort(port)];

    /// <summary>Records the motor bytes the guest sent to the pad; this stand-in has no serial port to carry them.</summary>
    public void SetMotorState(int port, byte small, byte large) => _motors[CheckPort(port)] = (small, large);

    internal ushort GetButtons(int port) => _buttons[CheckPort(port)];

    internal (byte, byte, byte, byte) GetAxes(int port) => _axes[CheckPort(port)];

    internal void SetState(int port, ushort buttons, byte leftX, byte leftY, byte rightX, byte rightY)
    {
        _buttons[CheckPort(port)] = buttons;
        _axes[port] = (leftX, leftY, rightX, rightY);
    }

    private static int CheckPort(int port)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(port);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(port, PortCount);
        return port;
    }
}
