/*
 * Checks whether the game can run entirely on compiled code. It compares the executable IDs the
 * caller has registered against the module's list of expected binaries, then combines that result
 * with the CPU's own readiness report. Evaluate builds a report with the readiness flag, execution
 * mode, dispatch counts, the missing IDs and a one-line summary. When the CPU is not a PsxCpu,
 * only the binary counts carry real values.
 */
using System;
using System.Collections.Generic;
using HMBackToNatureRecomp.Module.Contracts;
using reStation.Contracts;
using reStation.Core.Cpu;

namespace HMBackToNatureRecomp.Module.Hooks;

/// <summary>
/// Holds the outcome of one Evaluate call. The dispatch counts are copied from the CPU's readiness
/// result and are all zero when no PsxCpu is available.
/// </summary>
public sealed record Slus01115PureStaticReport(
    bool IsPureStaticReady,
    string ExecutionTierMode,
    int RegisteredBinaryCount,
    int ExpectedBinaryCount,
    long CompiledDispatchCount,
    long JitDispatchCount,
    long ThreadedIrDispatchCount,
    long InterpreterFallbackCount,
    IReadOnlyList<int> MissingBinaryExeIds,
    string Summary);

public static class Slus01115PureStaticReadiness
{
    /// <summary>
    /// Built once, when the type is initialized, from the module's binary table and in that table's
    /// order. Missing IDs are therefore reported in this order.
    /// </summary>
    private static readonly int[] s_expectedExeIds = BuildExpectedExeIds();

    private static int[] BuildExpectedExeIds()
    {
        var binaries = Slus01115ModuleConstants.Binaries;
        var exeIds = new int[binaries.Count];
        for (var i = 0; i < exeIds.Length; i++)
        {
            exeIds[i] = binaries[i].ExeId;
        }

        return exeIds;
    }

    public static Slus01115PureStaticReport Evaluate(
        IReStationCpu cpu,
        IReadOnlySet<int> registeredExeIds,
        bool requireAllBinaries = true)
    {
        ArgumentNullException.ThrowIfNull(registeredExeIds);

        var expected = s_expectedExeIds;
        var expectedCount = expected.Length;
        // The list is allocated only when the first absent ID is found. A fully registered set
        // allocates nothing and reports an empty array.
        List<int>? missing = null;
        for (var i = 0; i < expectedCount; i++)
        {
            var exeId = expected[i];
            if (!registeredExeIds.Contains(exeId))
            {
                (missing ??= []).Add(exeId);
            }
        }

        var missingCount = missing?.Count ?? 0;
        IReadOnlyList<int> missingView = missing ?? (IReadOnlyList<int>)Array.Empty<int>();
        // Only expected IDs are counted, so extra IDs in the registered set are ignored. Example:
        // with 5 expected and 2 missing, the count is 3/5.
        var registeredCount = expectedCount - missingCount;

        // Any CPU other than a PsxCpu yields a not-ready report with mode "unavailable", whatever
        // requireAllBinaries is set to.
        if (cpu is not PsxCpu psx)
        {
            return new Slus01115PureStaticReport(
                IsPureStaticReady: false,
                ExecutionTierMode: "unavailable",
                RegisteredBinaryCount: registeredCount,
                ExpectedBinaryCount: expectedCount,
                CompiledDispatchCount: 0,
                JitDispatchCount: 0,
                ThreadedIrDispatchCount: 0,
                InterpreterFallbackCount: 0,
                MissingBinaryExeIds: missingView,
                Summary: $"notPureStatic (cpu=unavailable, bins={registeredCount}/{expectedCount})");
        }

        var execution = psx.EvaluatePureStaticReadiness();
        // With requireAllBinaries false, missing binaries no longer block readiness, but they
        // still appear in the counts and the missing list.
        var allBinariesRegistered = !requireAllBinaries || missingCount == 0;
        var isReady = execution.IsPureStaticReady && allBinariesRegistered;
        // The ready summary prints jit, ir and interp as fixed zeros. The not-ready summary prints
        // the reported counts and the missing total.
        var summary = isReady
            ? $"pureStaticReady (tier={execution.ExecutionTierMode}, bins={registeredCount}/{expectedCount}, " +
              $"compiled={execution.CompiledDispatchCount}, jit=0, ir=0, interp=0)"
            : $"notPureStatic (tier={execution.ExecutionTierMode}, bins={registeredCount}/{expectedCount}, " +
              $"jit={execution.JitDispatchCount}, ir={execution.ThreadedIrDispatchCount}, " +
              $"interp={execution.InterpreterFallbackCount}, missing={missingCount})";

        return new Slus01115PureStaticReport(
            IsPureStaticReady: isReady,
            ExecutionTierMode: execution.ExecutionTierMode,
            RegisteredBinaryCount: registeredCount,
            ExpectedBinaryCount: expectedCount,
            CompiledDispatchCount: execution.CompiledDispatchCount,
            JitDispatchCount: execution.JitDispatchCount,
            ThreadedIrDispatchCount: execution.ThreadedIrDispatchCount,
            InterpreterFallbackCount: execution.InterpreterFallbackCount,
            MissingBinaryExeIds: missingView,
            Summary: summary);
    }
}
