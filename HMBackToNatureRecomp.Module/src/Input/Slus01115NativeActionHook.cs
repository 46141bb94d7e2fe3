using System.Globalization;
using System.Reflection;
using HMBackToNatureRecomp.Module.Contracts;
using reStation.Contracts;
using reStation.Core.Cpu;

namespace HMBackToNatureRecomp.Module.Input;

/// <summary>
/// Turns host action ids, stick axes and gamepad codes into OR/CLEAR masks for pad port 0. When the
/// CPU is a PsxCpu it also writes the resulting state straight to the pad.
/// </summary>
public sealed class Slus01115NativeActionHook : INativeGameActionHook
{
    // Pad button bits as used in the override masks.
    private const ushort PadSelect   = 0x0001;
    private const ushort PadStart    = 0x0008;
    private const ushort PadUp       = 0x0010;
    private const ushort PadRight    = 0x0020;
    private const ushort PadDown     = 0x0040;
    private const ushort PadLeft     = 0x0080;
    private const ushort PadDpadMask = PadUp | PadRight | PadDown | PadLeft;
    private const ushort PadL2       = 0x0100;
    private const ushort PadR2       = 0x0200;
    private const ushort PadL1       = 0x0400;
    private const ushort PadCircle   = 0x2000;
    private const ushort PadCross    = 0x4000;
    private const ushort PadSquare   = 0x8000;

    public const uint SplashOverlayId = 0x01;
    public const uint TitleOverlayId = 0x0D;
    private const uint TitlePhaseAddr = Slus01115ModuleConstants.TitlePhaseAddr;
    public const ushort TitlePhaseLogoIntro = 2;
    public const ushort TitlePhasePressStart = 6;
    public const ushort TitlePhaseMenuSelect = 7;
    public const ushort TitlePhasePressStartAlt = 29;
    private const uint HeldItemStateAddr = 0x80071A22;
    private const float QuickModeRunMagSq = 0.72f;
    private const float DpadWalkModeRunMagSq = 0.45f;

    private static readonly Func<PsxCpu, int, (byte LeftX, byte LeftY, byte RightX, byte RightY)>? s_getControllerAxes = CreateAxesAccessor();

    private ushort _pendingOrMask;
    private ushort _pendingClearMask;
    private bool _suppressMenuConfirmUntilRelease;
    private bool _confirmStartedOnMenuSelect;

    /// <summary>
    /// Returns the masks from the last ApplyNativeActions call and zeroes them, so a second call
    /// before the next apply returns (0, 0).
    /// </summary>
    public (ushort OrMask, ushort ClearMask) ConsumePendingPadOverride()
    {
        var orMask = _pendingOrMask;
        var clearMask = _pendingClearMask;
        _pendingOrMask = 0;
        _pendingClearMask = 0;
        return (orMask, clearMask);
    }

    public void Reset()
    {
        _pendingOrMask = 0;
        _pendingClearMask = 0;
        _suppressMenuConfirmUntilRelease = false;
        _confirmStartedOnMenuSelect = false;
    }

    public void ApplyNativeActions(
        IReStationCpuEx cpu,
        ReadOnlySpan<string> activeActions,
        ReadOnlySpan<string> pressedActions,
        (float LeftX, float LeftY, float RightX, float RightY) axes,
        bool gameplayActive,
        out bool releaseMouseCapture)
    {
        // Thin overload: no per-frame module options / raw stick available, so the local
        // scaled-radial deadzone scaling is skipped for backward-compatible callers.
        var context = new NativeGameActionContext(
            axes.LeftX,
            axes.LeftY,
            axes.RightX,
            axes.RightY,
            "quickActions",
            "cropGrid",
            0f,
            0f,
            false);
        ApplyNativeActions(cpu, activeActions, pressedActions, context, gameplayActive, out releaseMouseCapture);
    }

    // In-game analog deadzone: the raw vector is rescaled radially between the inner/outer
    // deadzone fractions.
    internal static (float X, float Y) ComputeRescaledAnalogVector(
        float rawX,
        float rawY,
        float innerFraction = 0.15f,
        float outerFraction = 0.95f)
    {
        // Stick magnitudes up to 0.05, plus NaN or infinite input, give a centred stick before any
        // option is applied.
        var magSq = rawX * rawX + rawY * rawY;
        if (magSq <= 0.0025f || !float.IsFinite(magSq))
        {
            return (0f, 0f);
        }

        // Inner is clamped to 0.05..0.50. Because inner + 0.05 never exceeds 0.55, outer ends up
        // in 0.60..1.0, so outer - inner is at least 0.10 and never zero.
        var inner = Math.Clamp(innerFraction, 0.05f, 0.50f);
        if (magSq <= inner * inner)
        {
            return (0f, 0f);
        }

        var outer = Math.Clamp(outerFraction, Math.Max(0.60f, inner + 0.05f), 1.0f);
        var mag = MathF.Sqrt(magSq);
        // Dividing by mag keeps the direction. Example with the defaults and raw (0.5, 0): (0.5 -
        // 0.15) / 0.8 = 0.4375, so the result is (0.4375, 0). Past the outer fraction the length
        // is 1.
        var scale = Math.Clamp((mag - inner) / (outer - inner), 0f, 1f) / mag;
        return (Math.Clamp(rawX * scale, -1f, 1f), Math.Clamp(rawY * scale, -1f, 1f));
    }

    // 128-centred PSX analog form of a [-1, 1] axis.
    internal static byte ToPs1AnalogAxisByte(float unitAxis)
    {
        // Maps -1 to 1, 0 to 128 and 1 to 255, so a [-1, 1] input never produces 0.
        return (byte)Math.Clamp((int)Math.Round(128d + (Math.Clamp(unitAxis, -1f, 1f) * 127d)), 0, 255);
    }

    public void ApplyNativeActions(
        IReStationCpuEx cpu,
        ReadOnlySpan<string> activeActions,
        ReadOnlySpan<string> pressedActions,
        in NativeGameActionContext context,
        bool gameplayActive,
        out bool releaseMouseCapture)
    {
        ArgumentNullException.ThrowIfNull(cpu);

        ushort localOr = 0;
        ushort localClear = 0;
        // Nullable so an unresolved option value falls back to the default.
        float? localDeadzoneInner = null;
        float? localDeadzoneOuter = null;
        var stickX = 0f;
        var stickY = 0f;
        var stickRescaled = false;

        if (!gameplayActive)
        {
            // Menu/title: direction input drives the cursor, confirm presses go through the title bridge.
            releaseMouseCapture = true;
            ApplyMenuNavigation(in context, activeActions, ref localOr, ref localDeadzoneInner, ref localDeadzoneOuter, ref stickX, ref stickY, ref stickRescaled);
            ApplyTitleBridge(cpu, activeActions, pressedActions, ref localOr, ref localClear);
        }
        else
        {
            // Entering gameplay drops both title-confirm latches, so returning to the title later
            // starts unsuppressed.
            _suppressMenuConfirmUntilRelease = false;
            _confirmStartedOnMenuSelect = false;
            // In gameplay, capture is released only on a fresh press of one of these four actions,
            // not while one is held.
            releaseMouseCapture = pressedActions.Length > 0
                && ContainsAny(pressedActions, "inventory", "journal", "map", "pause");
            ApplyGameplayActions(cpu, activeActions, pressedActions, in context, ref localOr, ref localClear, ref localDeadzoneInner, ref localDeadzoneOuter, ref stickX, ref stickY, ref stickRescaled);
        }

        // The pending masks are replaced on every call, never accumulated.
        _pendingOrMask = localOr;
        _pendingClearMask = localClear;
        // With no override and no controller, the emulated pad is left as the core already has it.
        if (localOr != 0 || localClear != 0 || context.ControllerConnected)
        {
            if (cpu is PsxCpu psx)
            {
                // The clear is applied before the OR, so a bit present in both masks ends up set.
                // This is how gameplay clears the physical d-pad and then re-adds computed
                // movement.
                var forcedButtons = (ushort)((psx.GetControllerButtons(0) & ~localClear) | localOr);
                // Keep the current analog axes when the core exposes them; otherwise centre them.
                byte axisLeftX, axisLeftY, axisRightX, axisRightY;
                if (s_getControllerAxes is null)
                {
                    axisLeftX = 0x80;
                    axisLeftY = 0x80;
                    axisRightX = 0x80;
                    axisRightY = 0x80;
                }
                else
                {
                    (axisLeftX, axisLeftY, axisRightX, axisRightY) = s_getControllerAxes(psx, 0);
                }
                // A connected controller overwrites only the first two axis bytes, with left stick
                // X and Y. The last two keep the values read above.
                if (context.ControllerConnected)
                {
                    // Rescale here when the stick mapper did not resolve the deadzone options.
                    if (!stickRescaled || !localDeadzoneInner.HasValue)
                    {
                        var magSq = context.RawLeftStickX * context.RawLeftStickX
                                    + context.RawLeftStickY * context.RawLeftStickY;
                        if (magSq > 0.0025f && float.IsFinite(magSq))
                        {
                            var inner = (localDeadzoneInner
                                         ?? ReadPercentOption(in context, "stickDeadzoneInnerPercent"))
                                .GetValueOrDefault(15f);
                            var outer = (localDeadzoneOuter
                                         ?? ReadPercentOption(in context, "stickDeadzoneOuterPercent"))
                                .GetValueOrDefault(95f);
                            (stickX, stickY) = ComputeRescaledAnalogVector(
                                context.RawLeftStickX,
                                context.RawLeftStickY,
                                inner / 100f,
                                outer / 100f);
                        }
                        else
                        {
                            stickX = 0f;
                            stickY = 0f;
                        }
                    }

                    axisLeftX = ToPs1AnalogAxisByte(stickX);
                    axisLeftY = ToPs1AnalogAxisByte(stickY);
                }

                psx.SetControllerState(0, forcedButtons, axisLeftX, axisLeftY, axisRightX, axisRightY);
            }
        }
    }

    /// <summary>
    /// Menu directions come from the d-pad, the stick and the keyboard move actions, all ORed
    /// together. None of them clear anything.
    /// </summary>
    private static void ApplyMenuNavigation(
        in NativeGameActionContext context,
        ReadOnlySpan<string> activeActions,
        ref ushort orMask,
        ref float? innerOpt,
        ref float? outerOpt,
        ref float stickX,
        ref float stickY,
        ref bool stickRescaled)
    {
        // Controller d-pad (gamepad codes 2012..2015 = up/down/left/right) → cursor directions.
        var mask = context.GamepadButtonsMask;
        if (mask != 0)
        {
            // Codes 2012..2015 are bits 11..14 of the mask (see HasGamepadCode).
            if (HasGamepadCode(mask, 2012)) orMask |= PadUp;
            if (HasGamepadCode(mask, 2013)) orMask |= PadDown;
            if (HasGamepadCode(mask, 2014)) orMask |= PadLeft;
            if (HasGamepadCode(mask, 2015)) orMask |= PadRight;
        }

        // Analog stick → same cursor directions through the scaled-radial deadzone.
        orMask |= MapAnalogStick(
            in context,
            out _,
            ref innerOpt,
            ref outerOpt,
            out stickX,
            out stickY,
            out stickRescaled);

        for (var i = 0; i < activeActions.Length; i++)
        {
            orMask |= activeActions[i] switch
            {
                "moveUp" => PadUp,
                "moveDown" => PadDown,
                "moveLeft" => PadLeft,
                "moveRight" => PadRight,
                _ => (ushort)0,
            };
        }
    }

    /// <summary>
    /// Two latches stop a confirm held across a title-phase change from reaching the title menu.
    /// _suppressMenuConfirmUntilRelease lasts until every confirm input is released.
    /// _confirmStartedOnMenuSelect marks a press that began in phase 7.
    /// </summary>
    private void ApplyTitleBridge(IReStationCpuEx cpu, ReadOnlySpan<string> activeActions, ReadOnlySpan<string> pressedActions, ref ushort orMask, ref ushort clearMask)
    {
        var overlayId = cpu.Read32(Slus01115ModuleConstants.ActiveOverlayIdAddr);
        var titlePhase = cpu.Read16(TitlePhaseAddr);
        // Pause counts as a confirm for the latches only. It never injects START or CROSS here.
        var confirm = ContainsAny(activeActions, "menuConfirm", "primaryAttack")
                      || ContainsAny(pressedActions, "menuConfirm", "primaryAttack")
                      || Contains(activeActions, "pause")
                      || Contains(pressedActions, "pause");
        if (!confirm)
        {
            _suppressMenuConfirmUntilRelease = false;
            _confirmStartedOnMenuSelect = false;
        }

        // Splash overlays and the title's logo-intro (2) and Press-Start (6/29) phases
        // turn a confirm into a START pulse. Phase 7 is handled separately below.
        var continuePhysicalStartPhase = overlayId == TitleOverlayId
            && (titlePhase == TitlePhaseLogoIntro
                || titlePhase == TitlePhasePressStart
                || titlePhase == TitlePhasePressStartAlt);
        // Overlay ids 0 and 1 both take this branch.
        if (overlayId <= SplashOverlayId || continuePhysicalStartPhase)
        {
            _confirmStartedOnMenuSelect = false;
            if (ContainsAny(activeActions, "menuConfirm", "primaryAttack")
                || ContainsAny(pressedActions, "menuConfirm", "primaryAttack"))
            {
                // Send a START pulse, mask CROSS, then hold the suppress until the confirm is released.
                orMask |= PadStart;
                // CROSS is masked while START is sent, so the same press does not also act as
                // CROSS.
                clearMask |= PadCross;
                // The latch outlives this phase. If phase 7 arrives while the button is still
                // held, the held confirm is swallowed there.
                _suppressMenuConfirmUntilRelease = true;
            }
        }
        else if (overlayId == TitleOverlayId && titlePhase == TitlePhaseMenuSelect)
        {
            // Phase 7 is the main title menu, not a splash to bypass.
            // Send only fresh confirm presses here.
            if (pressedActions.Length > 0
                && ContainsAny(pressedActions, "primaryAttack", "menuConfirm")
                && !_suppressMenuConfirmUntilRelease)
            {
                // A fresh press counts as started in the menu only when no suppression from an
                // earlier phase is active.
                _confirmStartedOnMenuSelect = true;
            }

            // A confirm held since before phase 7, or any confirm while suppressed, blocks both
            // CROSS and START. The latch then follows the confirm state and clears on release.
            if (_suppressMenuConfirmUntilRelease || (confirm && !_confirmStartedOnMenuSelect))
            {
                _suppressMenuConfirmUntilRelease = confirm;
                clearMask |= PadCross | PadStart;
            }
            else if (Contains(pressedActions, "primaryAttack"))
            {
                // Only a fresh primaryAttack press injects CROSS, for this call only. A
                // menuConfirm press sets the start latch but injects nothing.
                orMask |= PadCross;
            }
        }
        else
        {
            // Other overlays and phases keep the suppress latch until the confirm is released.
            _confirmStartedOnMenuSelect = false;
        }
    }

    private static void ApplyGameplayActions(
        IReStationCpuEx cpu,
        ReadOnlySpan<string> activeActions,
        ReadOnlySpan<string> pressedActions,
        in NativeGameActionContext context,
        ref ushort orMask,
        ref ushort clearMask,
        ref float? innerOpt,
        ref float? outerOpt,
        ref float stickX,
        ref float stickY,
        ref bool stickRescaled)
    {
        // The physical d-pad bits are always cleared; movement is rebuilt below
        // from keyboard, stick and (depending on the d-pad mode) the controller d-pad.
        clearMask |= PadDpadMask;

        var dpadMode = ResolveDpadMode(in context);
        var isoMode = ResolveIsoMode(in context);

        var sprintHeld = false;
        var secondaryActive = false;
        // Keyboard move nibble: bit0 up, bit1 down, bit2 left, bit3 right.
        byte actionKbmMove = 0;
        ushort actionButtons = 0;
        for (var i = 0; i < activeActions.Length; i++)
        {
            switch (activeActions[i])
            {
                case "sprint": sprintHeld = true; break;
                case "secondaryAction": secondaryActive = true; break;
                case "moveUp": actionKbmMove |= 0x01; break;
                case "moveDown": actionKbmMove |= 0x02; break;
                case "moveLeft": actionKbmMove |= 0x04; break;
                case "moveRight": actionKbmMove |= 0x08; break;
                // These four actions map to the same buttons as the d-pad quick actions (up L2,
                // down L1, left SELECT, right START).
                case "callMount": actionButtons |= PadL2; break;
                case "callCompanion": actionButtons |= PadL1; break;
                case "journal": actionButtons |= PadStart; break;
                case "map": actionButtons |= PadSelect; break;
            }
        }

        // Secondary action: Square while an item is held, Circle otherwise.
        if (secondaryActive)
        {
            // A non-zero held-item byte selects Square. Zero selects Circle.
            var heldItemState = cpu.Read8(HeldItemStateAddr);
            var useItem = heldItemState != 0;
            orMask |= useItem ? PadSquare : PadCircle;
        }

        // A cycle press sends R2 plus one d-pad direction and returns early. Keyboard, stick and
        // run handling are skipped for that frame, while the d-pad clear still stands.
        if (pressedActions.Length > 0)
        {
            if (Contains(pressedActions, "cyclePrev"))
            {
                orMask |= (ushort)(PadR2 | PadLeft | actionButtons);
                ApplyControllerQuickActions(dpadMode, in context, ref orMask);
                return;
            }

            if (Contains(pressedActions, "cycleNext"))
            {
                orMask |= (ushort)(PadR2 | PadRight | actionButtons);
                ApplyControllerQuickActions(dpadMode, in context, ref orMask);
                return;
            }
        }

        // KBM is authority while its movement mask is non-zero.
        var kbmIsAuthority = context.KbmMoveMask != 0;
        // The context KBM mask always wins. The nibble built from action ids is used only when no
        // gamepad button is down.
        var kbmMask = kbmIsAuthority
            ? MapKbmMaskDirection(context.KbmMoveMask, isoMode)
            : context.GamepadButtonsMask == 0 && actionKbmMove != 0
                ? MapKbmMaskDirection(actionKbmMove, isoMode)
                : (ushort)0;

        // Analog stick path
        var analogMask = MapAnalogStick(in context, out var stickMagSq, ref innerOpt, ref outerOpt, out stickX, out stickY, out stickRescaled);

        // Controller d-pad path: outside quickActions mode the unclaimed d-pad moves;
        // otherwise the d-pad becomes quick actions.
        var dpadMovementMask = (ushort)0;
        // Without a controller this reaches ApplyControllerQuickActions, which then returns
        // without change because the buttons mask is zero.
        if (context.ControllerConnected && dpadMode != "quickActions")
        {
            dpadMovementMask = ReadUnclaimedControllerDpadMove(in context);
        }
        else
        {
            ApplyControllerQuickActions(dpadMode, in context, ref orMask);
        }

        orMask |= (ushort)(kbmMask | analogMask | dpadMovementMask | actionButtons);

        // Run speed is decided last, once it is known which movement sources produced bits.
        ApplyMovementSpeed(dpadMode, dpadMovementMask != 0, analogMask != 0, stickMagSq, sprintHeld, secondaryActive, ref orMask, ref clearMask);
    }

    /// <summary>
    /// The option wins only when it is present and not blank. ReferenceEquals matches only the
    /// interned literals, so equal strings from elsewhere still go through normalization. The
    /// result is later compared ordinally.
    /// </summary>
    private static string ResolveDpadMode(in NativeGameActionContext context)
    {
        // Per-module option wins over the per-frame context value.
        var modeRaw = context.ModuleOptions is { Count: > 0 }
                      && context.ModuleOptions.TryGetValue("controllerDpadMode", out var optMode)
                      && !string.IsNullOrWhiteSpace(optMode)
            ? optMode
            : context.ControllerDpadMode;

        // The canonical literal instances pass through; anything else is normalized.
        return ReferenceEquals(modeRaw, "quickActions")
               || ReferenceEquals(modeRaw, "dpadWalkStickRun")
               || ReferenceEquals(modeRaw, "stickWalkDpadRun")
            ? modeRaw!
            : NativeInputModeIds.NormalizeControllerDpadMode(modeRaw);
    }

    private static string ResolveIsoMode(in NativeGameActionContext context)
    {
        var modeRaw = context.ModuleOptions is { Count: > 0 }
                      && context.ModuleOptions.TryGetValue("isometricMoveMode", out var optMode)
                      && !string.IsNullOrWhiteSpace(optMode)
            ? optMode
            : context.IsometricMoveMode;

        return ReferenceEquals(modeRaw, "cropGrid")
               || ReferenceEquals(modeRaw, "screenSpace")
            ? modeRaw!
            : NativeInputModeIds.NormalizeIsometricMoveMode(modeRaw);
    }

    /// <summary>
    /// Claimed bits use the nibble order up, down, left, right. A claimed direction is dropped from
    /// movement. D-pad movement is never rotated.
    /// </summary>
    private static ushort ReadUnclaimedControllerDpadMove(in NativeGameActionContext context)
    {
        var mask = context.GamepadButtonsMask;
        if (mask == 0)
        {
            return 0;
        }

        var claimed = context.ControllerDpadClaimedByNonMoveMask;
        var up = (claimed & 0x01) == 0 && HasGamepadCode(mask, 2012);
        var down = (claimed & 0x02) == 0 && HasGamepadCode(mask, 2013);
        var left = (claimed & 0x04) == 0 && HasGamepadCode(mask, 2014);
        var right = (claimed & 0x08) == 0 && HasGamepadCode(mask, 2015);
        return MapScreenAxes(up, down, left, right, rotate45: false);
    }

    /// <summary>
    /// Acts only in quickActions mode. Unclaimed directions become up L2, down L1, left SELECT,
    /// right START.
    /// </summary>
    private static void ApplyControllerQuickActions(string dpadMode, in NativeGameActionContext context, ref ushort orMask)
    {
        if (!string.Equals(dpadMode, "quickActions", StringComparison.Ordinal)
            || context.GamepadButtonsMask == 0)
        {
            return;
        }

        var mask = context.GamepadButtonsMask;
        var claimed = context.ControllerDpadClaimedByNonMoveMask;
        if ((claimed & 0x01) == 0 && HasGamepadCode(mask, 2012)) orMask |= PadL2;
        if ((claimed & 0x02) == 0 && HasGamepadCode(mask, 2013)) orMask |= PadL1;
        if ((claimed & 0x04) == 0 && HasGamepadCode(mask, 2014)) orMask |= PadSelect;
        if ((claimed & 0x08) == 0 && HasGamepadCode(mask, 2015)) orMask |= PadStart;
    }

    private static ushort MapKbmMaskDirection(byte kbmMask, string isoMode)
    {
        // Low nibble: bit0 up, bit1 down, bit2 left, bit3 right.
        var up = (kbmMask & 0x01) != 0;
        var down = (kbmMask & 0x02) != 0;
        var left = (kbmMask & 0x04) != 0;
        var right = (kbmMask & 0x08) != 0;
        // Every mode other than screenSpace (including cropGrid) rotates onto the grid.
        var rotate45 = !string.Equals(isoMode, "screenSpace", StringComparison.Ordinal);
        return MapScreenAxes(up, down, left, right, rotate45);
    }

    /// <summary>
    /// Code 2001 is bit 0 and 2032 is bit 31. Codes outside that range are never set.
    /// </summary>
    private static bool HasGamepadCode(uint mask, int gamepadCode)
    {
        return gamepadCode is >= 2001 and <= 2032
               && ((mask >> (gamepadCode - 2001)) & 1U) != 0;
    }

    /// <summary>
    /// Pressing CIRCLE runs and clearing it walks. Sprint always wins. In dpadWalkStickRun the
    /// stick runs past magSq 0.45 (length about 0.67). In stickWalkDpadRun any d-pad movement runs.
    /// Otherwise the stick runs past magSq 0.72 (about 0.85).
    /// </summary>
    private static void ApplyMovementSpeed(
        string dpadMode,
        bool controllerDpadMoving,
        bool stickMoving,
        float stickMagSq,
        bool sprintHeld,
        bool secondaryActive,
        ref ushort orMask,
        ref ushort clearMask)
    {
        if (sprintHeld)
        {
            orMask |= PadCircle;
            return;
        }

        if (string.Equals(dpadMode, "dpadWalkStickRun", StringComparison.Ordinal))
        {
            if (stickMoving && stickMagSq > DpadWalkModeRunMagSq)
            {
                orMask |= PadCircle;
            }
            else if ((controllerDpadMoving || stickMoving) && !secondaryActive)
            {
                // Clearing CIRCLE also overrides a physically held CIRCLE. It is skipped while
                // secondaryAction is active.
                clearMask |= PadCircle;
            }
        }
        else if (string.Equals(dpadMode, "stickWalkDpadRun", StringComparison.Ordinal))
        {
            if (controllerDpadMoving)
            {
                orMask |= PadCircle;
            }
            else if (stickMoving && !secondaryActive)
            {
                clearMask |= PadCircle;
            }
        }
        else if (stickMoving && stickMagSq > QuickModeRunMagSq)
        {
            orMask |= PadCircle;
        }
        else if (stickMoving && !secondaryActive)
        {
            clearMask |= PadCircle;
        }
    }

    /// <summary>
    /// Opposite keys cancel. With rotate45, up gives UP+RIGHT, right gives RIGHT+DOWN, and up+right
    /// gives RIGHT only (forward 2, lateral 0).
    /// </summary>
    private static ushort MapScreenAxes(bool up, bool down, bool left, bool right, bool rotate45)
    {
        var horizontal = (right ? 1 : 0) - (left ? 1 : 0);
        var vertical = (up ? 1 : 0) - (down ? 1 : 0);

        // With rotate45 the screen axes are turned 45 degrees onto the isometric grid.
        var nativeForward = rotate45 ? vertical + horizontal : horizontal;
        var nativeLateral = rotate45 ? vertical - horizontal : vertical;
        ushort mask = 0;
        if (nativeLateral > 0) mask |= PadUp;
        else if (nativeLateral < 0) mask |= PadDown;
        if (nativeForward < 0) mask |= PadLeft;
        else if (nativeForward > 0) mask |= PadRight;
        return mask;
    }

    // Scaled-radial analog mapping: the raw stick vector is rescaled between the inner/outer
    // deadzone fractions and turned into a direction mask past a 0.1 per-axis threshold.
    // magSq reports the rescaled vector so the caller's run-threshold check can use it.
    private static ushort MapAnalogStick(in NativeGameActionContext context, out float magSq, ref float? optInner, ref float? optOuter, out float outX, out float outY, out bool rescaled)
    {
        if (!context.ControllerConnected)
        {
            magSq = 0f;
            outX = 0f;
            outY = 0f;
            rescaled = false;
            return 0;
        }
        // Read the raw stick vector once (unfiltered LeftX/LeftY).
        var rawX = context.RawLeftStickX;
        var rawY = context.RawLeftStickY;
        var rawMagSq = rawX * rawX + rawY * rawY;
        // Returns with rescaled set but the options unread. The caller's fallback then sees the
        // same small stick and centres it.
        if (rawMagSq <= 0.0025f || !float.IsFinite(rawMagSq))
        {
            magSq = 0f;
            outX = 0f;
            outY = 0f;
            rescaled = true;
            return 0;
        }
        // Per-module inner/outer deadzone overrides in percent.
        optInner = ReadPercentOption(in context, "stickDeadzoneInnerPercent");
        optOuter = ReadPercentOption(in context, "stickDeadzoneOuterPercent");
        // Options are percentages: "20" becomes 0.20. Out-of-range values are clamped inside
        // ComputeRescaledAnalogVector.
        var inner = optInner.GetValueOrDefault(15f) / 100f;
        var outer = optOuter.GetValueOrDefault(95f) / 100f;
        var (sx, sy) = ComputeRescaledAnalogVector(rawX, rawY, inner, outer);
        outX = sx;
        outY = sy;
        rescaled = true;
        magSq = sx * sx + sy * sy;
        if (magSq <= 0.0f) return 0;

        ushort mask = 0;
        // Stick Y < 0 is up.
        if (sy < -0.1f) mask |= PadUp;
        else if (sy > 0.1f) mask |= PadDown;
        if (sx < -0.1f) mask |= PadLeft;
        else if (sx > 0.1f) mask |= PadRight;
        return mask;
    }

    /// <summary>
    /// Null when options are absent, the key is missing or blank, or the text fails invariant
    /// parsing. "12.5" parses. "12,5" does not, because NumberStyles.Float allows no thousands
    /// separator.
    /// </summary>
    private static float? ReadPercentOption(in NativeGameActionContext context, string key)
    {
        if (context.ModuleOptions is not { Count: > 0 })
        {
            return null;
        }
        if (!context.ModuleOptions.TryGetValue(key, out var raw)
            || string.IsNullOrWhiteSpace(raw)
            || !float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var pct)
            || !float.IsFinite(pct))
        {
            return null;
        }
        return pct;
    }

    private static bool Contains(ReadOnlySpan<string> span, string actionId)
    {
        for (var i = 0; i < span.Length; i++)
        {
            if (string.Equals(span[i], actionId, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static bool ContainsAny(ReadOnlySpan<string> span, string a, string b)
    {
        return Contains(span, a) || Contains(span, b);
    }

    private static bool ContainsAny(ReadOnlySpan<string> span, string a, string b, string c, string d)
    {
        return Contains(span, a) || Contains(span, b) || Contains(span, c) || Contains(span, d);
    }

    // Resolve PsxCpu.GetControllerAxes once at static-init; null when the core does not expose it,
    // in which case the axes are centred.
    private static Func<PsxCpu, int, (byte LeftX, byte LeftY, byte RightX, byte RightY)>? CreateAxesAccessor()
    {
        // Non-public members are included in the lookup. The search matches a single int
        // parameter.
        var method = typeof(PsxCpu).GetMethod(
            "GetControllerAxes",
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic,
            binder: null,
            types: new[] { typeof(int) },
            modifiers: null);
        return method?.CreateDelegate<Func<PsxCpu, int, (byte, byte, byte, byte)>>();
    }
}
