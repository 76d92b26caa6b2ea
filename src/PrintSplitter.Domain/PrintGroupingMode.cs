/*
 * How pages are grouped: whole document, single pages, fixed or custom sets.
 */
namespace PrintSplitter.Domain;

public enum PrintGroupingMode
{
    WholeDocument = 0,
    IndependentPages = 1,
    FixedPageSets = 2,
    CustomPageSets = 3
}
