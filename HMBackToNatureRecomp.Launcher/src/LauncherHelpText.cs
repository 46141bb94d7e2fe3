/*
 * Holds the launcher's command-line help as one constant string. The options are grouped into
 * suite and engine routing, execution and media, and testing and diagnostics sections, and the
 * text ends with the exit-code table. Being a compile-time constant, it has no state and no call
 * order to respect.
 */
using System.Linq;

namespace HMBackToNatureRecomp.Launcher
{
    /// <summary>
    /// Static, so it cannot be instantiated, and internal, so it is visible only inside this
    /// assembly.
    /// </summary>
    internal static class LauncherHelpText
    {
        /// <summary>
        /// The joined literals form a single constant string. Each line ends in \n and each section
        /// ends in \n\n, so a new line needs its own trailing \n and a + to join it. The doubled
        /// backslash prints as a single backslash. The text is plain literal content, so option
        /// names and exit codes here must be edited by hand to match whatever code handles them.
        /// </summary>
        internal const string Usage =
"MeadowValley BackToEarth (SlateOne) 04 Recomp v0.5.0 (SLUS-01115 clean-room launcher for reSlate 0.4.x)\n" +
"Usage: MeadowValley-BackToEarth-SlateOne-04.exe [options]\n\n" +
"Suite & Engine Routing:\n" +
"  --engine-dir <dir>                 Explicit reSlate v0.4.x player directory\n" +
"  --engines-root <dir>               Explicit engines root directory\n" +
"  --reengine-dir <dir>               Explicit reEngine suite core directory\n" +
"  --suite-dir <dir>                  Explicit IxriDor\\reEngine suite umbrella directory\n" +
"  --module <path>                    Explicit .recomp package or module.recomp.json override\n" +
"  --profile <lightweight|full|json>  Install profile or bringup profile JSON override\n" +
"  --migrate-legacy                   Copy ROMs, saves, memcards, and settings from legacy installs\n" +
"  --confirm-legacy-cleanup           Allow removing non-user files from migrated legacy folders\n\n" +
"Execution & Media:\n" +
"  --disc <image> | --open <image>    Explicit PS1/SlateOne .m3u/.cue/.bin/.chd/.iso disc image\n" +
"  --preload-media <path>             Explicit preload media file fallback\n" +
"  --execution-tier <mode>            staticAotOnly | aotWithJitFallback | aotWithThreadedIr | jitBringup | interpreterOracle\n" +
"  --jit-bringup  --force-zero-rwx    Enable JIT fallback / strict zero-RWX execution\n" +
"  --promote-profile <json> --require-pure-static  Promote static overlays / fail if fallbacks occur\n" +
"  --backend opengl|vulkan|parallelCpu|software  --require-backend <id>  --audio-driver auto|sdl3|null\n" +
"  --aspect-mode <nativePar|fourByThree|squareInteger|nativeFit|horPlus16By9|horPlus21By9>  --overscan <l,t,r,b>\n" +
"  --scale 1|2|4|8  --fps-mode original|enhanced|lockedCap|unlocked  --target-fps <n|unlocked>\n" +
"  --vsync [on|off]  --no-vsync  --fullscreen  --window  --fast-forward [on|off]  --hd-packs [on|off]\n" +
"  --rumble [on|off]  --no-rumble  --cdda-volume <0..1>  --pad1-type <type>  --pad2-type <type>  --frames <n>\n\n" +
"Testing, Isolation & Diagnostics (APP_ISOLATED_TEST=1 requires explicit --data-dir):\n" +
"  --data-dir <dir>  --config <path>  --log-dir <dir>  --save-dir <dir>  --fixture <path>\n" +
"  --port <n>  --dump-screenshot <png>  --dump-audio <wav>  --doctor\n" +
"  --tray-only  --dry-run  --verify  --open-settings  --enable-logs  --show-fps  --wait\n" +
"  --automation-port <n>  --automation-token <tok>  (Debug/Test builds only; Release returns ExitCode = 2)\n" +
"  --version  --help\n" +
"Exit codes: 0 ok, 1 error, 2 invalid CLI / Release automation gate, 3 containment, 4 missing engine/media, 5 bringup spin, 6 DeferredBackendExitCode (--require-backend unavailable), 130 canceled.";
    }
}
