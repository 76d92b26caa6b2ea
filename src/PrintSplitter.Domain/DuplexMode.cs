/*
 * Sidedness options; the two-sided values differ by binding edge.
 */
namespace PrintSplitter.Domain;

public enum DuplexMode
{
    OneSided = 0,
    TwoSidedLongEdge = 1,
    TwoSidedShortEdge = 2
}
