/*
 * Renders four calibration pages on a dedicated STA thread, because WPF drawing objects need one,
 * and returns the result through a TaskCompletionSource. Each page is drawn into a DrawingVisual
 * and rasterized. CalibrationRasterGuard then checks it against a set of page hashes shared by all
 * pages. Only then is it appended as a TIFF frame. The file is written under a pending name, moved
 * into place, then read back for its SHA-256.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows; using System.Windows.Media; using System.Windows.Media.Imaging;
using PrintSplitter.Application; using PrintSplitter.Domain.Localization; using PrintSplitter.Domain;
namespace PrintSplitter.Rendering;
public sealed class CalibrationDocumentGenerator : ICalibrationDocumentGenerator
{
    public Task<CalibrationDocument> CreateAsync(string workDirectory, PrintSettings settings, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var root = Path.GetFullPath(workDirectory);
        // The path is checked before and after creation, so a reparse point stops the run whether
        // it already existed or appeared while the folders were created.
        CheckLinks(root);
        Directory.CreateDirectory(root);
        CheckLinks(root);
        // RunContinuationsAsynchronously keeps awaiting code from running on the rendering thread.
        var tcs=new TaskCompletionSource<CalibrationDocument>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread=new Thread(()=>{try{
        var pageSize=XpsDocumentRenderer.GetPageSize(settings);
        var encoder=new TiffBitmapEncoder{Compression=TiffCompressOption.Zip};
        // The set lives across the loop, so each page is compared with every earlier page.
        var id=Guid.NewGuid(); var seen=new HashSet<string>();
        for(int p=1;p<=4;p++){
            cancellationToken.ThrowIfCancellationRequested(); var drawingVisual=new DrawingVisual();
            using(var dc=drawingVisual.RenderOpen())
            {
                dc.DrawRectangle(Brushes.White,null,new Rect(0,0,pageSize.Width,pageSize.Height));
                // Positions below use a 560 by 640 layout scaled to fit. For an 816 by 1056 page,
                // 816/560 is about 1.457 and 1056/640 is 1.65, so 1.457 is used.
                double scale=Math.Min(pageSize.Width/560,pageSize.Height/640); dc.PushTransform(new ScaleTransform(scale,scale));
                DrawLine(SR.Get("Render.Calibration.TopEdge"),30,28);DrawLine(SR.Get("Render.Calibration.Header"),95,28);DrawLine(SR.Format("Render.Calibration.PageCounter",p),160,64);
                DrawLine(SR.Format("Render.Calibration.SampleId",id.ToString("N")[..8]),260,22); DrawLine(settings.Duplex==DuplexMode.OneSided?SR.Get("Render.Calibration.OneSidedNote"):SR.Get("Render.Calibration.TwoSidedNote"),315,19);DrawLine(SR.Get("Render.Calibration.Instruction1"),365,19);DrawLine(SR.Get("Render.Calibration.Instruction2"),405,19);DrawLine(SR.Get("Render.Calibration.Instruction3"),445,19);DrawLine(SR.Get("Render.Calibration.Instruction4"),485,19);
                DrawLine(SR.Get("Render.Calibration.Footer"),550,18);
                dc.Pop();
                // Draws one line at x 35 and the given y, in layout units, with a default size of
                // 22.
                void DrawLine(string text,double y,double font=22)=>dc.DrawText(new FormattedText(text,System.Globalization.CultureInfo.GetCultureInfo("zh-CN"),FlowDirection.LeftToRight,new Typeface("Microsoft YaHei"),font,Brushes.Black,1),new Point(35,y));
            }
            // At 96 DPI one pixel equals one device-independent unit, and Ceiling keeps a
            // fractional edge from being cut off.
            var rtb = new RenderTargetBitmap((int)Math.Ceiling(pageSize.Width),(int)Math.Ceiling(pageSize.Height),96,96,System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(drawingVisual);
            // Pbgra32 uses four bytes per pixel, and checked makes an oversized buffer throw
            // instead of wrapping.
            var stride = checked(rtb.PixelWidth * 4); var pixels = new byte[checked(stride * rtb.PixelHeight)];
            rtb.CopyPixels(pixels, stride, 0);
            // A blank or repeated page throws here and aborts the whole document.
            CalibrationRasterGuard.Validate(pixels, seen);
            var metadata=new BitmapMetadata("tiff") { Title=$"PrintSplitter calibration v1 page {p}/4" };
            encoder.Frames.Add(BitmapFrame.Create(rtb,null,metadata,null));
        }
        cancellationToken.ThrowIfCancellationRequested(); var path=Path.Combine(root,$"calibration-{id:N}.tiff");
        // CreateNew fails if a pending file is left over, and Flush(true) pushes the data to disk
        // before the rename.
        var pending=path+".pending"; using(var stream=new FileStream(pending,FileMode.CreateNew,FileAccess.Write,FileShare.None)){encoder.Save(stream); stream.Flush(true);} cancellationToken.ThrowIfCancellationRequested();
        // The move refuses to overwrite an existing file, and the hash is taken from the file as
        // stored.
        File.Move(pending,path,false); using var output=File.OpenRead(path);
        tcs.SetResult(new CalibrationDocument(path,Convert.ToHexString(SHA256.HashData(output))));
        }catch(OperationCanceledException){tcs.TrySetCanceled(cancellationToken);}catch(Exception ex){tcs.SetException(ex);}});
        thread.SetApartmentState(ApartmentState.STA);thread.IsBackground=true;thread.Start();return tcs.Task;
    }
    /// <summary>
    /// Walks from the full path up to its root and rejects any existing component that is a reparse
    /// point.
    /// </summary>
    private static void CheckLinks(string path){for(var current=path;current is not null;current=Path.GetDirectoryName(current)){if((Directory.Exists(current)||File.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint) != 0) throw new IOException(SR.Get("Render.Calibration.SymlinkBlocked"));}}
}
internal static class CalibrationRasterGuard
{
    internal static void Validate(ReadOnlySpan<byte> pixels, ISet<string> previousFrames)
    {
        // BGRA byte array is the rendered calibration page. This check
        // fails closed when every drawn element is invisible,
        // when no solid background exists, or when repeated pages are byte-identical.
        if (pixels.Length==0 || pixels.Length%4!=0) throw new InvalidDataException(SR.Get("Render.Calibration.InvalidPixels"));
        bool background=false; bool glyphInk=false;
        for(int i=0;i<pixels.Length;i+=4){
            // For example, an opaque pixel of 255,255,255 counts as background and 0,0,0 counts as
            // ink, while 245,245,245 counts as neither.
            if(pixels[i+3]<250)continue; // transparent/AA pixels may be ignored; opaque pixels must reveal white and dark ink
            if(pixels[i]>=250&&pixels[i+1]>=250&&pixels[i+2]>=250)background=true;
            if(pixels[i]<240&&pixels[i+1]<240&&pixels[i+2]<240)glyphInk=true;
            if(background&&glyphInk)break;
        }
        if(!background||!glyphInk) throw new InvalidDataException(SR.Get("Render.Calibration.InvisibleContent"));
        var hash=Convert.ToHexString(SHA256.HashData(pixels));
        // Add returns false when an identical page was already seen.
        if(!previousFrames.Add(hash)) throw new InvalidDataException(SR.Get("Render.Calibration.DuplicatePages"));
    }
}
