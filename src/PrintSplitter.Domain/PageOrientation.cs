/*
 * Page orientation option: portrait or landscape.
 */
namespace PrintSplitter.Domain;

public enum PageOrientation
{
    Portrait = 0,
    Landscape = 1
}
