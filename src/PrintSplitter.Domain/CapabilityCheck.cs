/*
 * The pass or fail result of a capability check, with the reasons for failure.
 */
namespace PrintSplitter.Domain;

public sealed record CapabilityCheck(bool IsCompatible, IReadOnlyList<string> Failures);
