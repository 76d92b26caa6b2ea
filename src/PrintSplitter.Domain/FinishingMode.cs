/*
 * Finishing options for printed output, such as stapling or booklets.
 */
namespace PrintSplitter.Domain;

public enum FinishingMode
{
    None = 0,
    Staple = 1,
    Booklet = 2,
    SaddleStitch = 3,
    Other = 4
}
