/*
 * Input document formats: PDF and four raster image types.
 */
namespace PrintSplitter.Domain;

public enum DocumentFormat
{
    Pdf = 0,
    Png = 1,
    Jpeg = 2,
    Bmp = 3,
    Tiff = 4
}
