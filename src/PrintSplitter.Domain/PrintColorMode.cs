/*
 * Color option: monochrome or full color.
 */
namespace PrintSplitter.Domain;

public enum PrintColorMode
{
    Monochrome = 0,
    Color = 1
}
