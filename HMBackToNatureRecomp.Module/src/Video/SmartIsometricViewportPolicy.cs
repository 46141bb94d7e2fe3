using System;
using System.Collections.Generic;
using System.Globalization;
using HMBackToNatureRecomp.Module.Contracts;
using reStation.Contracts;

namespace HMBackToNatureRecomp.Module.Video;

public readonly record struct HudSafeRect(int X, int Y, int Width, int Height, bool IsPinned4By3);

public readonly record struct SmartIsometricFramingDecision(
    bool AllowWidescreen,
    string Reason,
    HudSafeRect HudSafeZone,
    bool IsCompactIndoorRoom);

public sealed class SmartIsometricViewportPolicy
{
    public const int DefaultIndoorWidthClampPx = 320;
    public const int MinIndoorWidthClampPx = 256;
    public const int MaxIndoorWidthClampPx = 640;
    public const uint FadeStateAddr = 0x8005_E3C4u;

    private int _indoorWidthClampPx = DefaultIndoorWidthClampPx;

    /// <remarks>
    /// Range-guarded to <see cref="MinIndoorWidthClampPx"/>..
    /// <see cref="MaxIndoorWidthClampPx"/>. The clamp guards against
    /// degenerate 0-pixel or full-VRAM widths so the room compactness
    /// detector stays sane even if the host writes a bad value.
    /// </remarks>
    public int IndoorWidthClampPx
    {
        get => _indoorWidthClampPx;
        // Every write, including values from options, is clamped into range.
        set => _indoorWidthClampPx = Math.Clamp(value, MinIndoorWidthClampPx, MaxIndoorWidthClampPx);
    }

    public bool IsHudPinned4By3 { get; set; } = true;

    public bool ShouldSuppress480iSmoothing { get; set; } = true;

    /// <summary>
    /// Most recent horizontal extent (in PS1 display pixels) of the scene
    /// being rendered, as set by the host. When non-null the policy uses
    /// this for the compact indoor-room check instead of
    /// <c>GpuInterlaceState.DisplayWidth</c>.
    /// </summary>
    /// <remarks>
    /// Null until the host explicitly sets it; the GPU-width check
    /// remains the fallback.
    /// </remarks>
    public int? ActiveSceneWidthPx { get; set; }

    public void ApplyControlOptions(IReadOnlyDictionary<string, string>? options)
    {
        // A null or empty map leaves every setting as it is. Each key is applied independently,
        // and a value that fails to parse is ignored.
        if (options is null || options.Count == 0)
        {
            return;
        }

        if (options.TryGetValue("indoorWidthClampPx", out var widthClampRaw) &&
            int.TryParse(widthClampRaw.AsSpan().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var widthClampValue))
        {
            IndoorWidthClampPx = widthClampValue;
        }

        if (options.TryGetValue("isHudPinned4By3", out var pinnedRaw) &&
            TryParseBool(pinnedRaw, out var pinnedValue))
        {
            IsHudPinned4By3 = pinnedValue;
        }

        if (options.TryGetValue("shouldSuppress480iSmoothing", out var suppressRaw) &&
            TryParseBool(suppressRaw, out var suppressValue))
        {
            ShouldSuppress480iSmoothing = suppressValue;
        }
    }

    /// <remarks>
    /// Returns <see langword="true"/> only when ALL of the following
    /// hold:
    /// <list type="bullet">
    /// <item>The host's vram guard does not flag a 480i / high-res
    /// scanout.</item>
    /// <item>The active engine mode (<c>0x8005E39C</c>) is one of
    /// the allowed mode ids.</item>
    /// <item>The load flag (<c>0x80070CC0</c>) is not 1.</item>
    /// <item>The screen-fade state (<c>0x8005E3C4</c>) is 0
    /// (no active fade transition).</item>
    /// <item>No modal UI is active (modal mode, dialogue mode,
    /// inventory mode).</item>
    /// <item>The room is not compact (width clamp checks).</item>
    /// </list>
    /// Any failure produces a <see langword="false"/> return with
    /// <paramref name="reason"/> set to a stable diagnostic token.
    /// </remarks>
    public bool IsWidescreenAllowed(
        IReStationCpu cpu,
        IsometricVramGuard vramGuard,
        out string reason,
        int? sceneWidthPx = null)
    {
        ArgumentNullException.ThrowIfNull(cpu);
        ArgumentNullException.ThrowIfNull(vramGuard);

        var state = vramGuard.UpdateFromCpu(cpu);
        // Checked first. This call also refreshes the guard's CurrentDisplayState.
        if (state.Is480i || state.DisplayHeight >= 480)
        {
            reason = "480i-or-highres";
            return false;
        }

        var activeEngineMode = cpu.Read32(Slus01115ModuleConstants.ActiveOverlayIdAddr);
        var allowedMode = activeEngineMode
            is 2u
                or 6u
                or 14u
                or 15u
                or 19u
                or 20u;
        if (!allowedMode)
        {
            // The mode is written into the reason as hex, so every mode outside the allowed set
            // gets its own token.
            reason = $"non-gameplay-overlay-0x{activeEngineMode:X2}";
            return false;
        }

        // The load flag is read once and used twice: 1 refuses widescreen, and 2 enables the
        // GPU-width fallback below.
        var loadFlag = cpu.Read32(Slus01115ModuleConstants.SubmodeStateAddr);
        if (loadFlag == 1u)
        {
            reason = "area-loading";
            return false;
        }

        // Screen-fade transition state; 0 = no active fade.
        var fadeState = cpu.Read32(FadeStateAddr);
        if (fadeState != 0)
        {
            reason = "fade-transition";
            return false;
        }

        if (HasActiveModalOrDialogue(cpu))
        {
            reason = "modal-or-dialogue";
            return false;
        }

        // A scene width supplied by the caller or the host takes precedence
        // over the GPU display width.
        var effectiveSceneWidthPx = sceneWidthPx ?? ActiveSceneWidthPx;
        // With a scene width from the caller or the host, the compact check applies whatever the
        // load flag is. A width equal to the clamp counts as compact: with a clamp of 320, a width
        // of 320 is refused and 321 is allowed.
        if (effectiveSceneWidthPx.HasValue)
        {
            if (effectiveSceneWidthPx.Value <= IndoorWidthClampPx)
            {
                reason = "compact-indoor-room";
                return false;
            }
        }
        else if (loadFlag == 2u &&
                 state.DisplayWidth <= IndoorWidthClampPx)
        {
            reason = "compact-indoor-room";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    public SmartIsometricFramingDecision EvaluateFraming(
        IReStationCpu cpu,
        IsometricVramGuard vramGuard,
        int viewportWidth,
        int viewportHeight,
        int? sceneWidthPx = null)
    {
        var widescreenAllowed = IsWidescreenAllowed(cpu, vramGuard, out var reason, sceneWidthPx);
        // Compactness is taken from the reason token, so renaming "compact-indoor-room" silently
        // turns this off. The reason is empty when widescreen is allowed.
        var compactIndoor = string.Equals(reason, "compact-indoor-room", StringComparison.Ordinal);
        // The HUD rect is computed even when widescreen is refused.
        var hudSafeZone = ComputeHudSafeRect4By3(viewportWidth, viewportHeight);
        return new SmartIsometricFramingDecision(widescreenAllowed, reason, hudSafeZone, compactIndoor);
    }

    public HudSafeRect ComputeHudSafeRect4By3(int viewportWidth, int viewportHeight)
        => ComputeHudSafeRect4By3(viewportWidth, viewportHeight, IsHudPinned4By3);

    public static HudSafeRect ComputeHudSafeRect4By3(int viewportWidth, int viewportHeight, bool pinTo4By3 = true)
    {
        // Zero or negative sizes become 1, so the result is always at least 1x1.
        var safeWidth = Math.Max(1, viewportWidth);
        var safeHeight = Math.Max(1, viewportHeight);
        if (!pinTo4By3)
        {
            return new HudSafeRect(0, 0, safeWidth, safeHeight, false);
        }

        // For 1920x1080 this gives 1440x1080 at x 240, y 0. For a narrower 1000x1000, 1333 clamps
        // to 1000, the height becomes 750 and y becomes 125.
        var candidateWidth = (int)Math.Round(safeHeight * 4.0 / 3.0, MidpointRounding.AwayFromZero);
        var hudWidth = Math.Clamp(candidateWidth, 1, safeWidth);
        var candidateHeight = (int)Math.Round(hudWidth * 3.0 / 4.0, MidpointRounding.AwayFromZero);
        var hudHeight = Math.Clamp(candidateHeight, 1, safeHeight);
        // Integer halving leaves any odd spare pixel on the right or bottom.
        var x = (safeWidth - hudWidth) / 2;
        var y = (safeHeight - hudHeight) / 2;
        return new HudSafeRect(x, y, hudWidth, hudHeight, true);
    }

    private static bool HasActiveModalOrDialogue(IReStationCpu cpu)
    {
        var modalActive = cpu.Read8(Slus01115ModuleConstants.DialogueActiveAddr) != 0;
        var gameState = cpu.Read32(Slus01115ModuleConstants.CoreEngineFlags0Addr);
        var dialogueOrInventoryFlags = gameState & Slus01115ModuleConstants.CoreEngineUiModalMask;
        var uiState = cpu.Read32(Slus01115ModuleConstants.Part11UiStateAddr);
        var mapUiModal = cpu.Read16(Slus01115ModuleConstants.Part11MapUiModalAddr);
        var uiMenuMode = cpu.Read32(Slus01115ModuleConstants.Part11UiMenuModeAddr);
        var hudInventoryState = cpu.Read32(Slus01115ModuleConstants.HudInventoryStateAddr);
        var shopMenuState = cpu.Read32(Slus01115ModuleConstants.ShopMenuStateAddr);

        // Any one nonzero value refuses widescreen.
        return modalActive ||
               dialogueOrInventoryFlags != 0 ||
               uiState != 0 ||
               mapUiModal != 0 ||
               uiMenuMode != 0 ||
               hudInventoryState != 0 ||
               shopMenuState != 0;
    }

    /// <summary>
    /// Accepts true/on/yes/1 and false/off/no/0, trimmed, with the words case-insensitive. Anything
    /// else returns false so the caller leaves its setting unchanged.
    /// </summary>
    private static bool TryParseBool(string raw, out bool value)
    {
        if (raw is null)
        {
            value = false;
            return false;
        }

        var text = raw.AsSpan().Trim();
        if (text.Equals("true".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
            text.Equals("on".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
            text.Equals("yes".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
            text.Equals("1".AsSpan(), StringComparison.Ordinal))
        {
            value = true;
            return true;
        }

        if (text.Equals("false".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
            text.Equals("off".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
            text.Equals("no".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
            text.Equals("0".AsSpan(), StringComparison.Ordinal))
        {
            value = false;
            return true;
        }

        value = false;
        return false;
    }
}
