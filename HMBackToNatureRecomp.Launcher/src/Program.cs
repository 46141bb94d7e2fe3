/*
 * Starts the game launcher: it parses the command line, answers help and version requests, builds
 * the app environment with containment checks, opens a log, runs legacy migrations, then resolves
 * the module package, manifest, media and engine before starting the player. Run walks these steps
 * in a fixed order and maps each kind of failure to a distinct exit code. Main only attaches a
 * console and flushes output around Run. Dependent assemblies can come from embedded resources,
 * through a resolve handler hooked in the static constructor.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Foundation.Core;
using reStation.Core;
using System.Collections.Generic;
using HMBackToNatureRecomp.Launcher.Manifests;
using HMBackToNatureRecomp.Launcher.Saves;
using HMBackToNatureRecomp.Launcher.Settings;

namespace HMBackToNatureRecomp.Launcher
{
    /// <summary>
    /// Entry point. Run returns the exit codes listed in the help text.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// ResolveEmbeddedAssembly joins this prefix with the requested simple name and ".dll". For
        /// example, "Foundation.Core" becomes
        /// "HMBackToNatureRecomp.Launcher.Assemblies.Foundation.Core.dll".
        /// </summary>
        private const string EmbeddedPrefix = "HMBackToNatureRecomp.Launcher.Assemblies.";
        /// <summary>
        /// Passed to AttachConsole, -1 asks Windows to attach to the console of the parent process
        /// rather than to a specific process id.
        /// </summary>
        private const int AttachParentProcess = -1;

        /// <summary>
        /// Main does not check the bool result, so a failed attach only means no parent console
        /// receives output.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int dwProcessId);

        static Program()
        {
            // Registered in the static constructor, so assemblies shipped as embedded resources
            // can resolve from the first time Main uses them.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedAssembly;
        }

        [STAThread]
        private static int Main(string[] args)
        {
            // Attaches only on Windows, when arguments are given and neither stream is redirected.
            // A plain start with no arguments stays detached, and redirected output keeps its
            // target.
            if (args.Length > 0 &&
                !Console.IsOutputRedirected &&
                !Console.IsErrorRedirected &&
                OperatingSystem.IsWindows())
            {
                // A failed attach is ignored; output then goes wherever the process already
                // writes.
                try { AttachConsole(AttachParentProcess); }
                catch (EntryPointNotFoundException) { }
            }

            // The exit code is whatever Run returns. If Run throws, the finally block still
            // flushes and the exception then leaves Main.
            try { return Run(args); }
            finally
            {
                // Flushing here pushes any buffered output to the attached console before the
                // process exits.
                Console.Out.Flush();
                // Standard error is flushed as well, because the error paths in Run write their
                // messages there.
                Console.Error.Flush();
            }
        }

        /// <summary>
        /// Cancellation is checked only once, before parsing. A token cancelled later has no effect
        /// here.
        /// </summary>
        internal static int Run(string[] args, CancellationToken ct) =>
            ct.IsCancellationRequested ? 130 : Run(args);

        /// <summary>
        /// The checks run in a fixed order: argument parsing, help, version, the automation gate,
        /// environment setup, then the guarded launch. The first step that decides the outcome
        /// returns its exit code. A non-blank baseDirOverride replaces the application base
        /// directory for package, media and engine lookup.
        /// </summary>
        internal static int Run(string[] args, string? baseDirOverride = null)
        {
            // Null args are treated as an empty argument list.
            args ??= Array.Empty<string>();

            LauncherCliOptions cli;
            // Only ArgumentException maps to exit code 2 here. Any other exception from parsing
            // leaves Run uncaught.
            try { cli = LauncherCliAndContainment.ParseArgs(args); }
            catch (ArgumentException ex)
            {
                Console.Error.WriteLine("Launcher argument error: " + ex.Message);
                return 2;
            }

            // Help is checked before version, so passing both prints only the help text.
            if (cli.ShowHelp)
            {
                Console.WriteLine("MeadowValley BackToEarth (SlateOne) 04 Recomp v0.5.0 (SLUS-01115 clean-room launcher for reSlate 0.4.x)");
                Console.WriteLine("Usage: MeadowValley-BackToEarth-SlateOne-04.exe [options]");
                Console.WriteLine();
                Console.WriteLine("Suite & Engine Routing:");
                Console.WriteLine("  --engine-dir <dir>                 Explicit reSlate v0.4.x player directory");
                Console.WriteLine("  --engines-root <dir>               Explicit engines root directory");
                Console.WriteLine("  --reengine-dir <dir>               Explicit reEngine suite core directory");
                Console.WriteLine("  --suite-dir <dir>                  Explicit StreamItAll\\reEngine suite umbrella directory");
                Console.WriteLine("  --module <path>                    Explicit .recomp package or module.recomp.json override");
                Console.WriteLine("  --profile <lightweight|full|json>  Install profile or bringup profile JSON override");
                Console.WriteLine("  --migrate-legacy                   Copy ROMs, saves, memcards, and settings from legacy installs");
                Console.WriteLine("  --confirm-legacy-cleanup           Allow removing non-user files from migrated legacy folders");
                Console.WriteLine();
                Console.WriteLine("Execution & Media:");
                Console.WriteLine("  --disc <image> | --open <image>    Explicit PS1/SlateOne .m3u/.cue/.bin/.chd/.iso disc image");
                Console.WriteLine("  --preload-media <path>             Explicit preload media file fallback");
                Console.WriteLine("  --execution-tier <mode>            staticAotOnly | aotWithJitFallback | aotWithThreadedIr | jitBringup | interpreterOracle");
                Console.WriteLine("  --jit-bringup  --force-zero-rwx    Enable JIT fallback / strict zero-RWX execution");
                Console.WriteLine("  --promote-profile <json> --require-pure-static  Promote static overlays / fail if fallbacks occur");
                Console.WriteLine("  --backend opengl|vulkan|parallelCpu|software  --require-backend <id>  --audio-driver auto|sdl3|null");
                Console.WriteLine("  --aspect-mode <nativePar|fourByThree|squareInteger|nativeFit|horPlus16By9|horPlus21By9>  --overscan <l,t,r,b>");
                Console.WriteLine("  --scale 1|2|4|8  --fps-mode original|enhanced|lockedCap|unlocked  --target-fps <n|unlocked>");
                Console.WriteLine("  --vsync [on|off]  --no-vsync  --fullscreen  --window  --fast-forward [on|off]  --hd-packs [on|off]");
                Console.WriteLine("  --rumble [on|off]  --no-rumble  --cdda-volume <0..1>  --pad1-type <type>  --pad2-type <type>  --frames <n>");
                Console.WriteLine();
                Console.WriteLine("Testing, Isolation & Diagnostics (APP_ISOLATED_TEST=1 requires explicit --data-dir):");
                Console.WriteLine("  --data-dir <dir>  --config <path>  --log-dir <dir>  --save-dir <dir>  --fixture <path>");
                Console.WriteLine("  --port <n>  --dump-screenshot <png>  --dump-audio <wav>  --doctor");
                Console.WriteLine("  --tray-only  --dry-run  --verify  --open-settings  --enable-logs  --show-fps  --wait");
                Console.WriteLine("  --automation-port <n>  --automation-token <tok>  (Debug/Test builds only; Release returns ExitCode = 2)");
                Console.WriteLine("  --version  --help");
                Console.WriteLine("Exit codes: 0 ok, 1 error, 2 invalid CLI / Release automation gate, 3 containment, 4 missing engine/media, 5 bringup spin, 6 DeferredBackendExitCode (--require-backend unavailable), 130 canceled.");
                return 0;
            }

            // Version is reached only when help was not requested, and it also returns before any
            // environment or log is created.
            if (cli.ShowVersion)
            {
                Console.WriteLine("MeadowValley-BackToEarth-SlateOne-04 0.5.0");
                return 0;
            }

            // Automation options are always rejected with exit code 2. This check comes after help
            // and version, so those still work.
            if (cli.AutomationPort is not null || !string.IsNullOrWhiteSpace(cli.AutomationToken))
            {
                Console.Error.WriteLine("Automation loopback (--automation-port/--automation-token) is disabled in Release builds (ExitCode=2).");
                return 2;
            }

            // A relative override is resolved against the process's current directory. For
            // example, "sandbox" becomes "<current dir>/sandbox".
            var baseDir = string.IsNullOrWhiteSpace(baseDirOverride)
                ? AppContext.BaseDirectory
                : Path.GetFullPath(baseDirOverride);

            AppEnvironment env;
            try
            {
                // The config path is given relative to the environment's own roots. The
                // containment check needs both the parsed options and this environment, so it
                // follows construction.
                env = new AppEnvironment("meadowvalley-backtoearth-slateone-04", args, baseDir, "config/settings.json");
                LauncherCliAndContainment.EnforceIsolatedContainment(cli, env);
            }
            catch (Exception ex) when (ex is InvalidOperationException || SandboxEnvironmentSeam.IsContainmentViolation(ex))
            {
                // Exit code 3 covers both the constructor and the containment check. Exceptions
                // that match neither filter are not caught here and leave Run, because the outer
                // try begins later.
                Console.Error.WriteLine(ex.Message);
                return 3;
            }

            var isolated = LauncherCliAndContainment.IsIsolatedTestEnabled();
            // Either the environment's tray or background presentation mode or --tray-only hides
            // the player window. This flag is later passed to LaunchPlayer as
            // suppressWindowOverride.
            var hideWindow = env.PresentationMode == UiPresentationMode.TrayOrBackground || cli.TrayOnly;

            // The file log is opened when logs are requested, and for isolated tests, tray-only
            // runs and verify runs. Otherwise only the in-memory buffer is filled.
            using var log = new LauncherLogSession(env.LogDirectory, cli.EnableLogs || isolated || cli.TrayOnly || cli.VerifyOnly);
            // This is only a warning in the log; the run continues without auto-start.
            if (cli.AutoStartIgnored)
                log.Warn("CLI", "--autostart ignored because AllowAutoStart is false.");

            // Registered after the log exists, so crash bundles can include its recent lines.
            CrashBundleService.RegisterGlobalHandlers(
                env.LogDirectory,
                "meadowvalley-backtoearth-slateone-04",
                "0.5.0",
                recentLogs: () => log.RecentLines,
                runtimeState: null);

            // The boot line records isolation, presentation mode, dry-run and verify, the flags
            // that decide which of the steps below run.
            log.Info("BOOT", $"MeadowValley-BackToEarth-SlateOne-04 v0.5.0 isolated={isolated} mode={env.PresentationMode} dryRun={env.DryRun} verify={cli.VerifyOnly}");

            // The handlers below are tried in order: cancellation gives 130, a containment or
            // isolation violation gives 3, a missing file or directory or invalid data gives 4,
            // and anything else gives 1 with a crash bundle. An InvalidOperationException whose
            // message names no violation falls through to exit code 1.
            try
            {
                // Migrations write into the data directory, so verify and dry-run skip them.
                if (!cli.VerifyOnly && !env.DryRun)
                {
                    // The trailing separator stops a sibling such as "data2" from matching the
                    // prefix "data". Settings are migrated only when the config file lives under
                    // the data directory.
                    var fullData = Path.GetFullPath(env.DataDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    // For example, a data dir "C:\App\data" becomes "C:\App\data\", so
                    // "C:\App\data\config\settings.json" matches while
                    // "C:\App\data2\settings.json" does not. The comparison ignores case.
                    if (Path.GetFullPath(env.ConfigFilePath).StartsWith(fullData, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // If this first migration throws one of the caught types, the second
                            // migration below is skipped for this run because both share one try.
                            var migrationResult = SettingsMigrationHelper.MigrateForConfigPathIfNeeded(env.ConfigFilePath);
                            if (migrationResult.Migrated)
                                log.Info("MIGRATE", $"Migrated '{migrationResult.LegacyPath}' -> '{migrationResult.CanonicalPath}'.");
                            // The two callbacks route migration progress to the log at Info and
                            // Warn levels under the MIGRATE tag.
                            SettingsMigrator.MigrateAllIfNeeded(env.DataDirectory, env.ConfigFilePath, m => log.Info("MIGRATE", m), m => log.Warn("MIGRATE", m));
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
                        {
                            log.Warn("MIGRATE", ex.Message);
                        }
                    }

                    // Disc-manifest migration runs whether or not settings migration was
                    // attempted, and its caught failures only produce a warning.
                    try { DiscManifestMigrator.MigrateIfNeeded(env.DataDirectory, m => log.Info("MIGRATE", m), m => log.Warn("MIGRATE", m)); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
                    {
                        log.Warn("MIGRATE", ex.Message);
                    }

                    // Not wrapped, so its exceptions reach the outer handlers.
                    SaveMigrationHelper.MigrateLegacySavesAndMemcardsIfNeeded(
                        env.DataDirectory,
                        cli.SaveDir,
                        m => log.Info("MIGRATE", m),
                        m => log.Warn("MIGRATE", m));

                    // Any exception from this opt-in legacy step is not caught locally, so it
                    // reaches the outer handlers.
                    LauncherContainmentAndModule.RunOptInLegacyMigration(env.DataDirectory, cli, log);
                }

                // An explicit --module path is passed through for resolution. The resolved package
                // path feeds manifest validation, preload selection and the forwarded arguments.
                var packagePath = LauncherContainmentAndModule.ResolveModulePackagePath(baseDir, cli.ModulePath);
                // Missing or malformed package content surfaces as an exception, which the outer
                // handlers map to exit code 4 for file, directory or invalid-data errors.
                var manifest = LauncherContainmentAndModule.ValidateCleanRoomAndLoadManifest(packagePath, baseDir, env, cli, log);

                // No preload file is picked when a disc manifest exists (except in verify), or
                // when --disc or --preload-media is given.
                var preloadMedia = File.Exists(Path.Combine(env.DataDirectory, "gamedata", "disc_manifest.json")) && !cli.VerifyOnly
                    ? null
                    : (string.IsNullOrWhiteSpace(cli.DiscPath) && string.IsNullOrWhiteSpace(cli.PreloadMediaPath)
                        ? LauncherContainmentAndModule.SelectPrimaryPreloadMediaFile(env.DataDirectory, baseDir, packagePath)
                        : null);

                // The check receives the chosen preload file, which may be null when a disc
                // manifest or an explicit disc or preload option takes its place.
                LauncherContainmentAndModule.ValidateByoMediaAvailability(cli, env, preloadMedia);

                // The diagnostic text is logged on success or handed to ReportMissingEngine on
                // failure.
                var executable = LauncherLoggerAndRunner.ResolvePlayerExecutable(baseDir, cli, manifest, out var diagnostic, env.ConfigFilePath);
                if (executable is null)
                {
                    // The synthetic target is used only when the test launch seam is set and no
                    // engine location option was given. Otherwise a missing engine exits with 4.
                    if (LauncherLoggerAndRunner.LaunchSeamForTests is not null &&
                        string.IsNullOrWhiteSpace(cli.EngineDir) && string.IsNullOrWhiteSpace(cli.EnginesRootDir) &&
                        string.IsNullOrWhiteSpace(cli.ReEngineDir) && string.IsNullOrWhiteSpace(cli.SuiteDir))
                    {
                        // The synthetic path is not checked for existence, so this target relies
                        // on the test seam intercepting the launch.
                        executable = Path.Combine(baseDir, "reSlate.Player.exe");
                        log.Warn("ENGINE", $"LaunchSeamForTests active without on-disk engine; using synthetic target '{executable}'.");
                    }
                    else
                    {
                        // Exit code 4 is returned directly here, without throwing, so no crash
                        // bundle is written for a missing engine.
                        LauncherLoggerAndRunner.ReportMissingEngine(cli, diagnostic, log);
                        return 4;
                    }
                }
                else
                    log.Info("ENGINE", diagnostic);

                // The forwarded arguments are built only after an executable is known, so a
                // missing engine never reaches this step.
                var effectiveArgs = LauncherContainmentAndModule.BuildEffectiveForwardedArgs(cli, env, packagePath, preloadMedia);
                // Run returns the player's launch result unchanged as the launcher's exit code.
                return LauncherLoggerAndRunner.LaunchPlayer(executable, effectiveArgs, baseDir, cli, log, suppressWindowOverride: hideWindow);
            }
            catch (OperationCanceledException)
            {
                // Exit code 130 matches the code returned by the token-based Run overload when
                // cancellation is already requested.
                Console.Error.WriteLine("Launch canceled.");
                return 130;
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("Containment Violation", StringComparison.OrdinalIgnoreCase) ||
                                                      ex.Message.Contains("Isolation Violation", StringComparison.OrdinalIgnoreCase) ||
                                                      SandboxEnvironmentSeam.IsContainmentViolation(ex))
            {
                // The message match ignores case, and a violation recognised by the sandbox seam
                // is accepted even without either phrase.
                log.Error("CONTAINMENT", ex.Message);
                Console.Error.WriteLine(ex.Message);
                return 3;
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException or InvalidDataException)
            {
                // These three exception types share exit code 4 with the missing-engine path.
                log.Error("PACKAGE", ex.Message);
                Console.Error.WriteLine(ex.Message);
                return 4;
            }
            catch (Exception ex)
            {
                // The log session is still open here because its using scope encloses the whole
                // try statement.
                log.Error("FATAL", $"{ex.GetType().Name}: {ex.Message}");
                // The bundle gets the same name, version and recent log lines that the global
                // handlers registered earlier use.
                CrashBundleService.TryWriteCrashBundle(env.LogDirectory, "meadowvalley-backtoearth-slateone-04", "0.5.0", ex, log.RecentLines);
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Looks up "&lt;prefix&gt;&lt;simple name&gt;.dll" among the embedded resources. Version
        /// and culture are ignored. Returning null leaves resolution to other handlers or lets it
        /// fail.
        /// </summary>
        private static Assembly? ResolveEmbeddedAssembly(object? sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name).Name;
            if (string.IsNullOrWhiteSpace(name))
                return null;

            var resourceName = EmbeddedPrefix + name + ".dll";
            // The stream is looked up in the launcher's own assembly, whose resource names must
            // carry EmbeddedPrefix.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (stream is null)
                return null;

            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            // The resource is copied to a byte array first, because Assembly.Load is given raw
            // bytes rather than a stream.
            return Assembly.Load(buffer.ToArray());
        }
    }
}
