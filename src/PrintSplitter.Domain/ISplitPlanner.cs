/*
 * Contract that turns a split request into the child jobs to print.
 */
namespace PrintSplitter.Domain;

public interface ISplitPlanner
{
    IReadOnlyList<PrintChildJob> Plan(SplitPlanRequest request);
}
