/*
 * Which page ends on top of the output stack, or unconfirmed.
 */
namespace PrintSplitter.Domain;

public enum OutputStackOrder
{
    Unconfirmed = 0,
    FirstPageOnTop = 1,
    LastPageOnTop = 2
}
