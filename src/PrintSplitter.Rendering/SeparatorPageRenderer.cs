/*
 * Renders a separator sheet for a child print job into a PNG raster on a dedicated STA thread,
 * which the WPF drawing and imaging objects require, and exposes the result as a task. Text is
 * laid out in a 560×640 design space scaled to fit the page. The QR code is drawn outside that
 * scale, aligned to whole device pixels so its modules stay sharp at the chosen DPI.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PrintSplitter.Domain;
using QRCoder;

namespace PrintSplitter.Rendering;

/// <summary>
/// Encoded PNG bytes together with the pixel size of the rendered bitmap.
/// </summary>
public sealed record RasterPage(byte[] Png, int PixelWidth, int PixelHeight);

public static class SeparatorPageRenderer
{
    public static Task<RasterPage> RenderAsync(PrintChildJob job, double width, double height, int dpi = 150, CancellationToken ct = default)
    {
        // Width and height are in device-independent units. Invalid arguments throw here,
        // synchronously, before any thread starts, rather than as a faulted task.
        if (!double.IsFinite(width) || !double.IsFinite(height) || width is <= 0 or > 2000 || height is <= 0 or > 2000 || dpi is < 96 or > 600)
            throw new ArgumentOutOfRangeException(nameof(dpi));
        // Continuations run asynchronously, so awaiting code never continues on the render thread.
        var completion = new TaskCompletionSource<RasterPage>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                var content = SeparatorContent.FromJob(job);
                // DPI is render density, not sizing: physical page size stays width×height.
                var drawing = new DrawingVisual();
                RenderOptions.SetEdgeMode(drawing, EdgeMode.Aliased);
                RenderOptions.SetBitmapScalingMode(drawing, BitmapScalingMode.NearestNeighbor);
                using (var dc = drawing.RenderOpen())
                {
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
                // The smaller ratio keeps the whole design inside the page: 595×842 gives
                // min(1.0625, 1.316) = 1.0625.
                var contentScale = Math.Min(width / 560, height / 640);
                dc.PushTransform(new ScaleTransform(contentScale, contentScale));
                void text(string value, double y, double size = 22) => dc.DrawText(new FormattedText(value,
                    System.Globalization.CultureInfo.GetCultureInfo("zh-CN"), FlowDirection.LeftToRight,
                    new Typeface("Microsoft YaHei"), size, Brushes.Black, 1), new Point(35, y));
                text(Domain.Localization.SR.Get("Render.Separator.Title"), 40, 30);
                text(Domain.Localization.SR.Format("Render.Separator.Batch", content.BatchCode), 100);
                text(Domain.Localization.SR.Format("Render.Separator.Segment", content.SegmentCode), 140);
                text(Domain.Localization.SR.Format("Render.Separator.Pages", content.Pages), 180);
                text(Domain.Localization.SR.Format("Render.Separator.Copies", content.Copies), 220);
                text(Domain.Localization.SR.Get("Render.Separator.RepeatNotice"), 270, 18);
                using var generator = new QRCodeGenerator();
                using var data = generator.CreateQrCode(content.OfflinePayload, QRCodeGenerator.ECCLevel.M);
                // Sizes each QR module in device pixels so the code spans about 210 design units.
                // At scale 1.0625 and 150 DPI that is 348.6 pixels, so a 41-module matrix gets 8
                // pixels per module, and never fewer than 3.
                var qrModule = Math.Max(3, (int)Math.Floor(210 * contentScale * dpi / 96 / data.ModuleMatrix.Count));
                using var qr = new PngByteQRCode(data);
                using var qrStream = new MemoryStream(qr.GetGraphic(qrModule, true));
                var qrFrame = BitmapDecoder.Create(qrStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
                qrFrame.Freeze();
                // Removing the content scale lets the bitmap draw at one image pixel per device
                // pixel. Its origin is rounded onto the device grid: 35×1.0625 = 37.19 units
                // becomes 58 pixels of 0.64 units, which is 37.12.
                dc.Pop();
                var deviceScale = 96.0 / dpi;
                dc.DrawImage(qrFrame, new Rect(Math.Round(35 * contentScale / deviceScale) * deviceScale,
                    Math.Round(320 * contentScale / deviceScale) * deviceScale,
                    qrFrame.PixelWidth * deviceScale, qrFrame.PixelHeight * deviceScale));
                dc.PushTransform(new ScaleTransform(contentScale, contentScale));
                text(Domain.Localization.SR.Get("Render.Separator.OfflineBadge"), 550, 17);
                text(Domain.Localization.SR.Get("Render.Separator.Footer"), 585, 17);
                dc.Pop();
                }
                // Cancellation is observed only before layout and here. Once encoding starts, the
                // task completes normally.
                ct.ThrowIfCancellationRequested();
                // The raster is the page size scaled by DPI and rounded up; for example, 595 at
                // 150 DPI gives 930 pixels. Checked arithmetic throws on overflow.
                var pixelWidth = checked((int)Math.Ceiling(width * dpi / 96));
                var pixelHeight = checked((int)Math.Ceiling(height * dpi / 96));
                var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, dpi, dpi, PixelFormats.Pbgra32);
                bitmap.Render(drawing);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using var memory = new MemoryStream();
                encoder.Save(memory);
                completion.SetResult(new RasterPage(memory.ToArray(), bitmap.PixelWidth, bitmap.PixelHeight));
            }
            catch (OperationCanceledException) { completion.TrySetCanceled(ct); }
            catch (Exception exception) { completion.SetException(exception); }
        });
        // STA is required by the WPF objects used above, and as a background thread it won't keep
        // the process alive.
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        return completion.Task;
    }
}
