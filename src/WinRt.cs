using System;
using System.Drawing;
using System.Threading;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace LanmeLio.LabelScanner
{
    /// <summary>
    /// Every Wait here blocks the calling thread until Windows finishes or the deadline passes. The
    /// pixel helpers always work in 32-bit BGRA, four bytes per pixel.
    /// </summary>
    internal static class WinRt
    {
        #region Waiting for Windows async work

        //   WinRT is asynchronous everywhere: opening a file, reading it, running the OCR.
        // These helpers wait on the operation's own Completed callback and give up at a
        // deadline, cancelling the operation that is still running at that point.

        public static T Wait<T>(Windows.Foundation.IAsyncOperation<T> op, int timeoutMs)
        {
            // The completed handler can fire after the deadline has already passed and
            // this method has returned, while the operation keeps running in the
            // background. Setting the flag then touches a handle `using` has disposed,
            // which is ignored: a finishing operation has nothing left to say anyway.
            using (var done = new ManualResetEvent(false))
            {
                // The handler is attached after the operation has started. An operation that has
                // already finished calls it as soon as it is assigned, so no completion is missed.
                op.Completed = (info, status) =>
                {
                    try { done.Set(); }
                    catch (ObjectDisposedException) { }
                };
                // A timeoutMs of -1 waits without limit.
                if (!done.WaitOne(timeoutMs))
                {
                    // Cancel can itself throw on an operation that has just finished. That is
                    // swallowed so the caller always sees the TimeoutException.
                    try { op.Cancel(); } catch (Exception) { }
                    throw new TimeoutException("Windows did not finish in time.");
                }
                switch (op.Status)
                {
                    case Windows.Foundation.AsyncStatus.Error:
                        // ErrorCode carries the Windows failure as an exception. The fallback
                        // covers an error reported without one.
                        throw op.ErrorCode ?? new InvalidOperationException("Windows reported an error.");
                    case Windows.Foundation.AsyncStatus.Canceled:
                        throw new OperationCanceledException();
                    default:
                        return op.GetResults();
                }
            }
        }

        /// <summary>
        /// This follows the same protocol as the overload above, for operations that also report
        /// progress. Progress is not observed.
        /// </summary>
        public static T Wait<T, TProgress>(Windows.Foundation.IAsyncOperationWithProgress<T, TProgress> op, int timeoutMs)
        {
            using (var done = new ManualResetEvent(false))
            {
                op.Completed = (info, status) =>
                {
                    try { done.Set(); }
                    catch (ObjectDisposedException) { }
                };
                if (!done.WaitOne(timeoutMs))
                {
                    try { op.Cancel(); } catch (Exception) { }
                    throw new TimeoutException("Windows did not finish in time.");
                }
                if (op.Status == Windows.Foundation.AsyncStatus.Error) throw op.ErrorCode ?? new InvalidOperationException("Windows reported an error.");
                if (op.Status == Windows.Foundation.AsyncStatus.Canceled) throw new OperationCanceledException();
                return op.GetResults();
            }
        }
        #endregion
        #region Pixels

        //   Conversions between GDI+ bitmaps, raw 32-bit pixel bytes and SoftwareBitmap.

        // LockBits gives the image's real byte stride, which is honoured row by row.
        public static byte[] Pixels(Bitmap bmp)
        {
            var r = new Rectangle(0, 0, bmp.Width, bmp.Height);
            var data = bmp.LockBits(r, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                // Rows are copied packed, without the stride's padding: a 100 by 50 image gives
                // 400 bytes per row and 20000 bytes in all.
                var rowBytes = bmp.Width * 4;
                var pixels = new byte[rowBytes * bmp.Height];
                for (var y = 0; y < bmp.Height; y++)
                    System.Runtime.InteropServices.Marshal.Copy(new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride), pixels, y * rowBytes, rowBytes);
                return pixels;
            }
            finally { bmp.UnlockBits(data); }
        }

        /// <summary>
        /// px must hold width * height * 4 bytes, rows packed top to bottom, as Pixels() returns
        /// them.
        /// </summary>
        public static Bitmap FromPixels(byte[] px, int width, int height)
        {
            var bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var data = bmp.LockBits(new Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                var rowBytes = width * 4;
                for (var y = 0; y < height; y++)
                    System.Runtime.InteropServices.Marshal.Copy(px, y * rowBytes, new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride), rowBytes);
            }
            finally { bmp.UnlockBits(data); }
            return bmp;
        }

        public static SoftwareBitmap ToSoftwareBitmap(Bitmap bmp)
        {
            // A GDI+ Format32bppArgb buffer is byte order B G R A in memory, which is
            // exactly Bgra8, so it is handed across unchanged.
            var px = Pixels(bmp);
            // Every pixel is made fully opaque.
            for (var i = 3; i < px.Length; i += 4) px[i] = 255;
            var w = new DataWriter();
            w.WriteBytes(px);
            var buf = w.DetachBuffer();
            // With every alpha at 255, premultiplied and straight colour values are the same, so
            // Premultiplied changes no pixel. CreateCopyFromBuffer copies, so buf is not held
            // afterwards.
            return SoftwareBitmap.CreateCopyFromBuffer(buf, BitmapPixelFormat.Bgra8, bmp.Width, bmp.Height, BitmapAlphaMode.Premultiplied);
        }

        /// <summary>
        /// Decodes an encoded image, scaled down so that its longer side is at most
        /// maxSide, into an opaque GDI+ bitmap.
        /// </summary>
        public static Bitmap Decode(byte[] encoded, int maxSide)
        {
            using (var stream = new InMemoryRandomAccessStream())
            {
                using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
                {
                    writer.WriteBytes(encoded);
                    Wait(writer.StoreAsync(), 15000);
                    Wait(writer.FlushAsync(), 15000);
                    // Must happen before disposal: disposing the writer would otherwise
                    // close the stream as well.
                    writer.DetachStream();
                }
                // The decoder reads from the stream's current position, so it is rewound to the
                // first byte.
                stream.Seek(0);
                var decoder = Wait(BitmapDecoder.CreateAsync(stream), 15000);
                var nw = decoder.PixelWidth; var nh = decoder.PixelHeight;
                if (nw == 0 || nh == 0) throw new FormatException("The image is empty.");
                // The scale is capped at 1 so small images are never enlarged: 4000 by 3000 with
                // maxSide 2000 gives 0.5, so 2000 by 1500.
                var scale = Math.Min(1.0, (double)maxSide / Math.Max(nw, nh));
                var transform = new BitmapTransform();
                // Math.Round rounds halves to even. The floor of 1 keeps a very thin image at
                // least one pixel across: 10000 by 1 at maxSide 1000 gives 1000 by 1.
                var sw = (uint)Math.Max(1, Math.Round(nw * scale)); var sh = (uint)Math.Max(1, Math.Round(nh * scale));
                // Left at its defaults, the transform decodes at native size.
                if (scale < 1.0) { transform.ScaledWidth = sw; transform.ScaledHeight = sh; transform.InterpolationMode = BitmapInterpolationMode.Fant; }
                var data = Wait(decoder.GetPixelDataAsync(
                    BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
                    transform, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage), 30000);
                var px = data.DetachPixelData();
                // An EXIF orientation that turns the image a quarter swaps the width and
                // height of the pixels handed back.
                var rotated = decoder.OrientedPixelWidth != decoder.PixelWidth;
                // sw and sh follow the stored, unrotated size. A stored 4000 by 3000 photo turned
                // upright at maxSide 2000 comes back 1500 wide and 2000 high. For a square image
                // the flag stays false, which gives the same size.
                var w = (int)(rotated ? sh : sw); var h = (int)(rotated ? sw : sh);
                if (px.Length != w * h * 4)
                {
                    // Fall back to the other orientation.
                    var rw = (int)(rotated ? sw : sh); var rh = (int)(rotated ? sh : sw);
                    // A byte count matching neither layout would misplace every row, so it is
                    // rejected.
                    if (px.Length != rw * rh * 4) throw new FormatException("Unexpected pixel data from the image decoder.");
                    w = rw; h = rh;
                }
                // Bgra8 is the byte order of the GDI+ Format32bppArgb buffer FromPixels()
                // fills, so the bytes go across unchanged; alpha is made fully opaque.
                for (var i = 3; i < px.Length; i += 4) px[i] = 255;
                return FromPixels(px, w, h);
            }
        }
        #endregion
    }
}
