using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Foundation.Core;

namespace HMBackToNatureRecomp.Launcher;

/// <summary>
/// Command-line parsing and the isolated-test containment rules. Option names match exactly
/// (ordinal), and there are no positional arguments.
/// </summary>
internal static class LauncherCliAndContainment
{
    private const string IsolatedTestVariable = "APP_ISOLATED_TEST";

    /// <summary>
    /// Options that only the launcher acts on, or that it hands to the player in its own form
    /// (BuildEffectiveForwardedArgs adds --module, --data-dir, --config and --log-dir). Every other
    /// option is forwarded to the player as given, the media paths made full.
    /// </summary>
    private static readonly HashSet<string> LauncherOnlyOptions = new(StringComparer.Ordinal)
    {
        "--engine-dir", "--engines-root", "--reengine-dir", "--suite-dir",
        "--module", "--data-dir", "--config", "--log-dir",
        "--profile", "--migrate-legacy", "--confirm-legacy-cleanup",
        "--automation-port", "--automation-token",
        "--wait", "--version", "--help", "--autostart",
    };

    /// <summary>
    /// String options that are not given stay null, which is how the callers test for them. An
    /// unknown option, a missing value or a value the option can't take throws ArgumentException
    /// naming the option. A later repeat of an option overrides the earlier value.
    /// </summary>
    internal static LauncherCliOptions ParseArgs(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);

        var o = new LauncherCliOptions(
            RawArgs: (string[])args.Clone(), PlayerForwardedArgs: [],
            DataDir: null!, ConfigPath: null!, LogDir: null!, SaveDir: null!,
            ModulePath: null!, DiscPath: null!, PreloadMediaPath: null!,
            EngineDir: null!, EnginesRootDir: null!, ReEngineDir: null!, SuiteDir: null!,
            DumpScreenshotPath: null!, DumpAudioPath: null!, FixturePath: null!, RequireBackendId: null!,
            InstallProfile: null!, ProfileJsonPath: null!, ExecutionTierMode: null!,
            AutomationPort: null, AutomationToken: null!,
            TrayOnly: false, DryRun: false, VerifyOnly: false, OpenSettings: false, RunDoctor: false,
            MigrateLegacy: false, ConfirmLegacyCleanup: false, WaitForExit: false, EnableLogs: false,
            JitBringup: false, ForceZeroRwx: false, ShowHelp: false, ShowVersion: false, AutoStartIgnored: false);
        var forwarded = new List<string>();

        for (var i = 0; i < args.Length; i++)
        {
            var start = i;
            var arg = args[i];
            switch (arg)
            {
                // Engine and package location, profile and migration: launcher only.
                case "--engine-dir": o = o with { EngineDir = TakeValue(args, ref i) }; break;
                case "--engines-root": o = o with { EnginesRootDir = TakeValue(args, ref i) }; break;
                case "--reengine-dir": o = o with { ReEngineDir = TakeValue(args, ref i) }; break;
                case "--suite-dir": o = o with { SuiteDir = TakeValue(args, ref i) }; break;
                case "--module": o = o with { ModulePath = TakeValue(args, ref i) }; break;
                case "--profile":
                    // A .json path is a bringup profile; anything else names an install profile.
                    var profile = TakeValue(args, ref i);
                    o = profile.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                        ? o with { ProfileJsonPath = profile }
                        : o with { InstallProfile = profile };
                    break;
                case "--migrate-legacy": o = o with { MigrateLegacy = true }; break;
                case "--confirm-legacy-cleanup": o = o with { ConfirmLegacyCleanup = true }; break;

                // Media and execution.
                case "--disc":
                case "--open": o = o with { DiscPath = TakeValue(args, ref i) }; break;
                case "--preload-media": o = o with { PreloadMediaPath = TakeValue(args, ref i) }; break;
                case "--execution-tier": o = o with { ExecutionTierMode = TakeValue(args, ref i) }; break;
                case "--jit-bringup": o = o with { JitBringup = true }; break;
                case "--force-zero-rwx": o = o with { ForceZeroRwx = true }; break;
                case "--promote-profile": o = o with { PromoteProfilePath = TakeValue(args, ref i) }; break;
                case "--require-pure-static": o = o with { RequirePureStatic = true }; break;
                case "--require-backend": o = o with { RequireBackendId = TakeValue(args, ref i) }; break;
                case "--audio-driver": o = o with { AudioDriver = TakeValue(args, ref i) }; break;
                case "--aspect-mode": o = o with { AspectMode = TakeValue(args, ref i) }; break;
                case "--overscan": o = o with { Overscan = TakeValue(args, ref i) }; break;
                case "--pad1-type": o = o with { Pad1Type = TakeValue(args, ref i) }; break;
                case "--pad2-type": o = o with { Pad2Type = TakeValue(args, ref i) }; break;
                case "--cdda-volume": o = o with { CddaVolume = TakeVolume(args, ref i) }; break;
                case "--fast-forward": o = o with { FastForward = TakeOptionalOnOff(args, ref i) }; break;
                case "--hd-packs": o = o with { HdPacks = TakeOptionalOnOff(args, ref i) }; break;
                case "--rumble": o = o with { RumbleEnabled = TakeOptionalOnOff(args, ref i) }; break;
                case "--no-rumble": o = o with { RumbleEnabled = false }; break;
                case "--fullscreen": o = o with { Fullscreen = true }; break;
                case "--window": o = o with { Fullscreen = false }; break;
                // These have no field: they are checked and reach the player only as forwarded args.
                case "--vsync": TakeOptionalOnOff(args, ref i); break;
                case "--backend":
                case "--scale":
                case "--fps-mode":
                case "--target-fps": TakeValue(args, ref i); break;
                case "--frames": TakeInt(args, ref i, 0, int.MaxValue); break;
                case "--port": TakeInt(args, ref i, 1, 65535); break;
                case "--no-vsync":
                case "--show-fps": break;

                // Testing, isolation and diagnostics.
                case "--data-dir": o = o with { DataDir = TakeValue(args, ref i) }; break;
                case "--config": o = o with { ConfigPath = TakeValue(args, ref i) }; break;
                case "--log-dir": o = o with { LogDir = TakeValue(args, ref i) }; break;
                case "--save-dir": o = o with { SaveDir = TakeValue(args, ref i) }; break;
                case "--fixture": o = o with { FixturePath = TakeValue(args, ref i) }; break;
                case "--dump-screenshot": o = o with { DumpScreenshotPath = TakeValue(args, ref i) }; break;
                case "--dump-audio": o = o with { DumpAudioPath = TakeValue(args, ref i) }; break;
                case "--automation-port": o = o with { AutomationPort = TakeInt(args, ref i, 1, 65535) }; break;
                case "--automation-token": o = o with { AutomationToken = TakeValue(args, ref i) }; break;
                case "--doctor": o = o with { RunDoctor = true }; break;
                case "--tray-only": o = o with { TrayOnly = true }; break;
                case "--dry-run": o = o with { DryRun = true }; break;
                case "--verify": o = o with { VerifyOnly = true }; break;
                case "--open-settings": o = o with { OpenSettings = true }; break;
                case "--enable-logs": o = o with { EnableLogs = true }; break;
                case "--wait": o = o with { WaitForExit = true }; break;
                case "--autostart": o = o with { AutoStartIgnored = true }; break;
                case "--version": o = o with { ShowVersion = true }; break;
                case "--help": o = o with { ShowHelp = true }; break;

                default:
                    throw new ArgumentException(arg is not null && arg.StartsWith("--", StringComparison.Ordinal)
                        ? $"Unknown option '{arg}'."
                        : $"Unexpected argument '{arg}'; options start with '--'.");
            }

            // The option and any value it took, in their given order and form; a media path is
            // made full, as the launcher checks it, since the player starts in another folder.
            if (!LauncherOnlyOptions.Contains(arg))
            {
                forwarded.AddRange(arg is "--disc" or "--open" or "--preload-media" ? [arg, Path.GetFullPath(args[i])] : args[start..(i + 1)]);
            }
        }

        return o with { PlayerForwardedArgs = forwarded.ToArray() };
    }

    /// <summary>
    /// The next argument, which must exist, be non-blank and not be another option.
    /// </summary>
    private static string TakeValue(string[] args, ref int i)
    {
        var option = args[i];
        var next = i + 1 < args.Length ? args[i + 1] : null;
        if (string.IsNullOrWhiteSpace(next) || next.StartsWith("--", StringComparison.Ordinal))
        {
            throw new ArgumentException($"Option '{option}' requires a value.");
        }

        i++;
        return next;
    }

    private static int TakeInt(string[] args, ref int i, int min, int max)
    {
        var option = args[i];
        var raw = TakeValue(args, ref i);
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) || value < min || value > max)
        {
            throw new ArgumentException($"Option '{option}' expects a whole number from {min} to {max}, not '{raw}'.");
        }

        return value;
    }

    private static double TakeVolume(string[] args, ref int i)
    {
        var option = args[i];
        var raw = TakeValue(args, ref i);
        // The negated range test also rejects NaN.
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !(value >= 0.0 && value <= 1.0))
        {
            throw new ArgumentException($"Option '{option}' expects a number from 0 to 1, not '{raw}'.");
        }

        return value;
    }

    /// <summary>
    /// A switch alone means on. An "on" or "off" (any casing) right after it is taken as its
    /// value; any other word there is an error, since no option takes a bare word.
    /// </summary>
    private static bool TakeOptionalOnOff(string[] args, ref int i)
    {
        var option = args[i];
        var next = i + 1 < args.Length ? args[i + 1] : null;
        if (next is null || next.StartsWith("--", StringComparison.Ordinal))
        {
            return true;
        }

        i++;
        if (next.Equals("on", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (next.Equals("off", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        throw new ArgumentException($"Option '{option}' takes 'on' or 'off', not '{next}'.");
    }

    /// <summary>
    /// On only when the variable is exactly 1 (surrounding blanks ignored).
    /// </summary>
    internal static bool IsIsolatedTestEnabled() =>
        string.Equals(Environment.GetEnvironmentVariable(IsolatedTestVariable)?.Trim(), "1", StringComparison.Ordinal);

    /// <summary>
    /// The folder that holds the data folder: an isolated run keeps its data, config, logs and
    /// saves there, and finds legacy installs and engines there too. A data folder at a drive root
    /// is its own boundary.
    /// </summary>
    internal static string ResolveIsolatedBoundary(string dataDir)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDir);
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataDir));
        return Path.GetDirectoryName(full) ?? full;
    }

    /// <summary>
    /// Nothing is enforced outside isolated-test mode. In it, --data-dir is required and every
    /// folder the run writes must lie inside the boundary; both failures throw
    /// InvalidOperationException, which Run turns into exit code 3.
    /// </summary>
    internal static void EnforceIsolatedContainment(LauncherCliOptions cli, AppEnvironment env)
    {
        ArgumentNullException.ThrowIfNull(cli);
        ArgumentNullException.ThrowIfNull(env);
        if (!IsIsolatedTestEnabled())
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(cli.DataDir))
        {
            throw new InvalidOperationException($"Isolation Violation: {IsolatedTestVariable}=1 requires an explicit --data-dir.");
        }

        var boundary = ResolveIsolatedBoundary(cli.DataDir);
        var paths = new (string Label, string? Path)[]
        {
            ("data folder", env.DataDirectory),
            ("config file", env.ConfigFilePath),
            ("log folder", env.LogDirectory),
            // A relative save folder lies under the data folder, as the save migration puts it.
            ("save folder", string.IsNullOrWhiteSpace(cli.SaveDir) ? null : Path.GetFullPath(cli.SaveDir.Trim(), env.DataDirectory)),
        };
        foreach (var (label, path) in paths)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            var full = Path.GetFullPath(path);
            try
            {
                AppEnvironment.AssertPathContained(full, boundary);
            }
            catch (InvalidOperationException ex)
            {
                throw new InvalidOperationException(
                    $"Containment Violation: the {label} '{full}' lies outside the isolated test boundary '{boundary}'.", ex);
            }
        }
    }
}
