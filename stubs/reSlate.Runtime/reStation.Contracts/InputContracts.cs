// Stand-in for the reSlate runtime's input contracts: modern actions, control options, pad types.
namespace reStation.Contracts;

/// <summary>
/// A modern (keyboard, mouse, gamepad) action a module offers, with its default bindings and the
/// guest pad bits it presses in gameplay and in menus (0: none there).
/// </summary>
public sealed record GameActionDescriptor(
    string Id,
    string DisplayName,
    IReadOnlyList<int> DefaultKeyCodes,
    IReadOnlyList<int> DefaultGamepadCodes,
    ushort GameplayPadMask,
    ushort MenuPadMask,
    bool IsQuickSave = false,
    bool IsQuickLoad = false);

/// <summary>A per-module option the host shows in its settings, stored as one of its choice values.</summary>
public sealed record GameControlOptionDescriptor(
    string Id,
    string DisplayName,
    string DefaultValue,
    IReadOnlyList<GameControlOptionChoice> Choices,
    string Category);

public sealed record GameControlOptionChoice(string Value, string DisplayName);

/// <summary>
/// One frame of host input state for <see cref="INativeGameActionHook"/>. Sticks are in -1..1 (Y
/// below 0 is up). <see cref="GamepadButtonsMask"/> has bit n set for gamepad code 2001 + n.
/// <see cref="KbmMoveMask"/> and <see cref="ControllerDpadClaimedByNonMoveMask"/> use the nibble
/// bit0 up, bit1 down, bit2 left, bit3 right. <see cref="ModuleOptions"/> holds the module's
/// control option values by option id.
/// </summary>
public readonly record struct NativeGameActionContext(
    float LeftStickX,
    float LeftStickY,
    float RightStickX,
    float RightStickY,
    string? ControllerDpadMode,
    string? IsometricMoveMode,
    float RawLeftStickX,
    float RawLeftStickY,
    bool ControllerConnected,
    uint GamepadButtonsMask = 0,
    byte KbmMoveMask = 0,
    byte ControllerDpadClaimedByNonMoveMask = 0,
    IReadOnlyDictionary<string, string>? ModuleOptions = null);

/// <summary>The canonical ids of the two movement options; any casing maps to them, anything else to the first.</summary>
public static class NativeInputModeIds
{
    private static readonly string[] ControllerDpadModes = ["quickActions", "dpadWalkStickRun", "stickWalkDpadRun"];
    private static readonly string[] IsometricMoveModes = ["cropGrid", "screenSpace"];

    public static string NormalizeControllerDpadMode(string? raw) =>
        KnownIds.Find(ControllerDpadModes, raw) ?? ControllerDpadModes[0];

    public static string NormalizeIsometricMoveMode(string? raw) =>
        KnownIds.Find(IsometricMoveModes, raw) ?? IsometricMoveModes[0];
}

/// <summary>Controller types a pad port can hold.</summary>
public static class PsxPadTypes
{
    private static readonly string[] Known = ["none", "digital", "analogDualStick"];

    /// <summary>The canonical id for any casing of a known type; anything else gives <paramref name="fallback"/>.</summary>
    public static string Normalize(string? raw, string fallback) => KnownIds.Find(Known, raw) ?? fallback;
}

internal static class KnownIds
{
    /// <summary>The id that equals the trimmed value ignoring case, or null.</summary>
    internal static string? Find(string[] ids, string? raw)
    {
        var value = raw?.Trim();
        return ids.FirstOrDefault(id => string.Equals(id, value, StringComparison.OrdinalIgnoreCase));
    }
}
