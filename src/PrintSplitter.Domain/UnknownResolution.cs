/*
 * Choices for an unknown outcome: count as completed, reprint, or skip.
 */
namespace PrintSplitter.Domain;

public enum UnknownResolution
{
    MarkCompleted = 0,
    Reprint = 1,
    Skip = 2
}
