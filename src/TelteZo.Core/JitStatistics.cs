/*
 * Immutable counts of compiled functions and calls, plus preparation time.
 */
namespace TelteZo.Core;

public sealed record JitStatistics(int CompiledFunctions, int UnsupportedFunctions, long CompiledCalls,
    long InterpretedCalls)
{
    public TimeSpan PreparationTime { get; init; }
}
