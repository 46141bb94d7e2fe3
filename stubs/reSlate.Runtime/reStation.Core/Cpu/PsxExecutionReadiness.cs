// Stand-in for the reSlate runtime's execution report: how the CPU's dispatches were served.
namespace reStation.Core.Cpu;

/// <param name="IsPureStaticReady">Compiled modules are registered and no dispatch fell outside them.</param>
/// <param name="ExecutionTierMode">"aot" with compiled modules registered, else "none".</param>
public sealed record PsxExecutionReadiness(
    bool IsPureStaticReady,
    string ExecutionTierMode,
    long CompiledDispatchCount,
    long JitDispatchCount,
    long ThreadedIrDispatchCount,
    long InterpreterFallbackCount);
