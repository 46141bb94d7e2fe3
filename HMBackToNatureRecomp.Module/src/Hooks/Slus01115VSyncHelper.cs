/*
 * Emulates a guest VSync wait without running its busy loop. It advances emulated time one vblank
 * at a time until the guest counter reaches the target passed in a0, then returns to the caller
 * through ra.
 */
using System;
using reStation.Contracts;
using reStation.Core.Cpu;

namespace HMBackToNatureRecomp.Module.Hooks;

internal static class Slus01115VSyncHelper
{
    internal const uint VSyncWaitPc = 0x80032CFC;
    internal const uint VSyncCounterAddr = 0x800575D4;
    internal const int MaxVBlanksPerWait = 16;

    internal static bool TryInterceptVSyncWait(IReStationCpuEx cpuEx)
    {
        // With Pc parked at the wait routine, an early return leaves the CPU there; only reaching
        // the target, with no unwind or exit pending, moves Pc to ra.
        cpuEx.Pc = VSyncWaitPc;
        var target = (int)cpuEx.R[4];
        var counter = (int)cpuEx.Read32(VSyncCounterAddr);
        if (counter >= target)
        {
            if (!cpuEx.ShouldUnwind && !cpuEx.ExitRequested)
                cpuEx.Pc = cpuEx.R[31];
            return true;
        }

        // At most 16 vblanks per call; if the target is still ahead after that, this method
        // returns true and leaves Pc at the wait.
        for (var wait = 0; wait < MaxVBlanksPerWait && counter < target; wait++)
        {
            // When the next vblank is under 64 cycles away, time jumps straight to it (at least
            // one cycle forward) and events are polled. An ArgumentException from the normal
            // advance is handled the same way.
            if (cpuEx is PsxCpu psx && psx.Gpu.NextVBlankCycle - psx.TotalCycles < 64)
            {
                psx.TotalCycles = Math.Max(psx.TotalCycles + 1, psx.Gpu.NextVBlankCycle);
                psx.PollEvents();
            }
            else
            {
                try
                {
                    if (!cpuEx.TryAdvanceToNextVBlank())
                        return cpuEx.ShouldUnwind || cpuEx.ExitRequested;
                }
                catch (ArgumentException) when (cpuEx is PsxCpu retryPsx)
                {
                    retryPsx.TotalCycles = Math.Max(retryPsx.TotalCycles + 1, retryPsx.Gpu.NextVBlankCycle);
                    retryPsx.PollEvents();
                }
            }

            var nextCounter = (int)cpuEx.Read32(VSyncCounterAddr);
            // If the counter did not change, the wait stops and reports whether the CPU is
            // unwinding or exiting.
            if (nextCounter == counter)
                return cpuEx.ShouldUnwind || cpuEx.ExitRequested;

            counter = nextCounter;
        }

        if (counter >= target && !cpuEx.ShouldUnwind && !cpuEx.ExitRequested)
            cpuEx.Pc = cpuEx.R[31];
        return true;
    }
}
