/*
 * Describes the game's modern PC input profile to a host through IModuleInputProfileProvider. It
 * holds a fixed table of game actions with their binding codes and pad bit masks, and a table of
 * selectable control and video options. It also has a predicate that reads CPU memory to decide
 * whether free gameplay input applies. The tables are static and built once, so every caller of
 * the shared Instance sees the same lists. IsGameplayContextActive keeps no state and only reads
 * memory through the supplied IReStationCpu.
 */
using HMBackToNatureRecomp.Module.Contracts;
using reStation.Contracts;
using System;
using System.Collections.Generic;

namespace HMBackToNatureRecomp.Module.Input;

public sealed class Slus01115InputProfile : IModuleInputProfileProvider
{
    /// <summary>
    /// Single shared instance; the class holds no per-instance state, so one object serves every
    /// caller.
    /// </summary>
    public static Slus01115InputProfile Instance { get; } = new();

    public string ProfileDisplayName => "Harvest Moon Modern PC";
    public IReadOnlyList<GameActionDescriptor> ModernActions => s_actions;
    public IReadOnlyList<GameControlOptionDescriptor> ControlOptions => s_controlOptions;

    /// <summary>
    /// Returns true only when three things hold: the active overlay id is one of six allowed
    /// gameplay values, the submode word is exactly 0, 0x2 or 0x4, and every UI or modal indicator
    /// read below is zero.
    /// </summary>
    public bool IsGameplayContextActive(IReStationCpu cpu)
    {
        ArgumentNullException.ThrowIfNull(cpu);

        uint overlayContext = cpu.Read32(Slus01115ModuleConstants.ActiveOverlayIdAddr);
        uint shellFlags = cpu.Read32(Slus01115ModuleConstants.SubmodeStateAddr);
        bool allowedOverlay = overlayContext
            is OverlayMainGameplay
            or OverlayAltGameplay
            or OverlayLoadContinueGameplay
            or OverlayMinigameReturnGameplay
            or OverlayMorningGameplay
            or OverlayPostIntroGameplay;
        // Equality test, not a bit test: a submode of 0x6 is rejected even though it is 0x2
        // combined with 0x4.
        bool allowedShellState = shellFlags is 0 or 0x2 or 0x4;
        // Checked first so the UI state reads below are skipped when the overlay or submode
        // already rules gameplay out.
        if (!allowedOverlay || !allowedShellState)
        {
            return false;
        }

        // Any single nonzero value blocks gameplay. The engine flags word is masked so only the
        // modal bits count, while the other reads compare whole values at their own 8-, 16- or
        // 32-bit width. Example: overlay 0x2, submode 0 and all of these zero gives true; a
        // dialogue byte of 1 gives false.
        if (cpu.Read8(Slus01115ModuleConstants.DialogueActiveAddr) != 0
            || (cpu.Read32(Slus01115ModuleConstants.CoreEngineFlags0Addr) & Slus01115ModuleConstants.CoreEngineUiModalMask) != 0
            || cpu.Read32(Slus01115ModuleConstants.HudInventoryStateAddr) != 0
            || cpu.Read32(Slus01115ModuleConstants.ShopMenuStateAddr) != 0
            || cpu.Read32(Slus01115ModuleConstants.Part11UiStateAddr) != 0
            || cpu.Read16(Slus01115ModuleConstants.Part11MapUiModalAddr) != 0
            || cpu.Read32(Slus01115ModuleConstants.Part11UiMenuModeAddr) != 0)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Pad button bits, one bit each, so they can be OR'ed into a 16-bit pad mask; a mask of 0 sets
    /// no button.
    /// </summary>
    private const ushort PadSelect = 0x0001;
    private const ushort PadStart = 0x0008;
    private const ushort PadUp = 0x0010;
    private const ushort PadRight = 0x0020;
    private const ushort PadDown = 0x0040;
    private const ushort PadLeft = 0x0080;
    private const ushort PadL1 = 0x0400;
    private const ushort PadR1 = 0x0800;
    private const ushort PadTriangle = 0x1000;
    private const ushort PadCircle = 0x2000;
    private const ushort PadCross = 0x4000;
    private const ushort PadSquare = 0x8000;
    /// <summary>
    /// Overlay ids accepted by IsGameplayContextActive; any other value read from
    /// ActiveOverlayIdAddr counts as not in gameplay.
    /// </summary>
    private const uint OverlayMainGameplay = 0x00000002u;
    private const uint OverlayAltGameplay = 0x00000006u;
    private const uint OverlayLoadContinueGameplay = 0x0000000Eu;
    private const uint OverlayMinigameReturnGameplay = 0x0000000Fu;
    private const uint OverlayMorningGameplay = 0x00000013u;
    private const uint OverlayPostIntroGameplay = 0x00000014u;

    /// <summary>
    /// Each action entry has an id, a display label, two lists of numeric binding codes and two pad
    /// masks built from the constants above, where 0 leaves that slot without a button. One pad bit
    /// can serve several actions, such as PadR1 on useItem and cycleNext, or PadCross on interact
    /// and menuConfirm in different mask slots. Only the quick save and quick load entries pass two
    /// extra boolean arguments, which the other entries leave at their defaults.
    /// </summary>
    private static readonly IReadOnlyList<GameActionDescriptor> s_actions =
    [
        new("moveUp", "Move Up", [26, 82], [2012], PadUp, PadUp),
        new("moveDown", "Move Down", [22, 81], [2013], PadDown, PadDown),
        new("moveLeft", "Move Left", [4, 80], [2014], PadLeft, PadLeft),
        new("moveRight", "Move Right", [7, 79], [2015], PadRight, PadRight),
        new("primaryAttack", "Use / Tool", [1001, 6], [2003, 2017], PadSquare, 0),
        new("interact", "Interact", [8, 44, 1002], [2001], PadCross, 0),
        new("useItem", "Pocket / Bag", [20, 9], [2002], PadR1, 0),
        new("secondaryAction", "Eat / Action", [21, 27, 1004], [2016], 0, 0),
        new("sprint", "Run / Sprint", [225, 226], [2008], PadCircle, 0),
        new("cyclePrev", "Prev Slot", [1006, 47, 30], [2010], 0, PadL1),
        new("cycleNext", "Next Slot", [1007, 48, 31], [2011], 0, PadR1),
        new("callMount", "Whistle Horse", [11], [], 0, 0),
        new("callCompanion", "Whistle Dog", [10], [], 0, 0),
        new("inventory", "Rucksack", [43, 12, 5], [2004], PadTriangle, PadTriangle),
        new("journal", "Farm Status", [13, 14], [2009], 0, 0),
        new("map", "Town Map", [16, 17], [2005, 2020], 0, 0),
        new("pause", "System Menu", [41, 19], [2007], PadStart, PadStart),
        new("menuConfirm", "Confirm", [8, 40, 44], [2001, 2007], 0, PadCross),
        new("menuCancel", "Cancel", [1002, 42], [2002], 0, PadCircle),
        new("quickSave", "Quick Save", [62], [], 0, 0, true, false),
        new("quickLoad", "Quick Load", [66], [], 0, 0, false, true),
    ];

    /// <summary>
    /// Each option entry gives a key, a label, a default value, its choices and a category of
    /// Controls or Video. All values are strings, including numbers and booleans, and each default
    /// equals one of its choice keys, for example 320 for indoorWidthClampPx.
    /// </summary>
    private static readonly IReadOnlyList<GameControlOptionDescriptor> s_controlOptions =
    [
        new(
            "controllerDpadMode",
            "Controller D-Pad Mode",
            "quickActions",
            [
                new("quickActions", "Quick Actions"),
                new("dpadWalkStickRun", "D-Pad Walk"),
                new("stickWalkDpadRun", "Stick Walk"),
            ],
            "Controls"),
        new(
            "isometricMoveMode",
            "Isometric Movement",
            "cropGrid",
            [
                new("cropGrid", "Crop Grid"),
                new("screenSpace", "Screen Space"),
            ],
            "Controls"),
        new(
            "indoorWidthClampPx",
            "Indoor Room Clamp",
            "320",
            [
                new("256", "256 px"),
                new("320", "320 px"),
                new("384", "384 px"),
                new("480", "480 px"),
                new("640", "640 px"),
            ],
            "Video"),
        new(
            "isHudPinned4By3",
            "Pin HUD to 4:3",
            "true",
            [
                new("true", "4:3 Safe"),
                new("false", "Full Width"),
            ],
            "Video"),
        new(
            "shouldSuppress480iSmoothing",
            "480i Smooth Guard",
            "true",
            [
                new("true", "Suppress 480i"),
                new("false", "Allow 480i"),
            ],
            "Video"),
        new(
            "stickDeadzoneInnerPercent",
            "Stick Deadzone",
            "15",
            [
                new("10", "10% Inner"),
                new("15", "15% Inner"),
                new("20", "20% Inner"),
                new("25", "25% Inner"),
            ],
            "Controls"),
        new(
            "stickDeadzoneOuterPercent",
            "Stick Outer Cap",
            "95",
            [
                new("85", "85% Outer"),
                new("90", "90% Outer"),
                new("95", "95% Outer"),
                new("100", "100% Outer"),
            ],
            "Controls"),
    ];
}
