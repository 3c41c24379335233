// Stands in for Windows: the Windows.Graphics.Imaging part of the Windows Runtime, which only Windows
// has. Decoding is done by System.Drawing, for the formats Windows always has a codec for.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Bgra8 }

    public enum BitmapAlphaMode { Premultiplied, Ignore }

    public enum BitmapInterpolationMode { Fant }

    public enum ExifOrientationMode { RespectExifOrientation }

    public enum ColorManagementMode { DoNotColorManage }

    /// <summary>Bgra8 pixels, four bytes each, rows packed top to bottom.</summary>
    public sealed class SoftwareBitmap : IDisposable
    {
        private SoftwareBitmap(byte[] pixels, int width, int height)
        {
            Pixels = pixels; Width = width; Height = height;
        }

        internal int Width { get; private set; }
        internal int Height { get; private set; }
        internal byte[] Pixels { get; private set; }

        /// <summary>Only Bgra8 is stored; the alpha mode is taken as given.</summary>
        public static SoftwareBitmap CreateCopyFromBuffer(IBuffer source, BitmapPixelFormat format, int width, int height, BitmapAlphaMode alpha)
        {
            var bytes = ((Storage.Streams.Buffer)source).Bytes;
            if (bytes.Length != width * height * 4) throw new ArgumentException("The buffer doesn't hold " + width + " by " + height + " Bgra8 pixels.");
            return new SoftwareBitmap((byte[])bytes.Clone(), width, height);
        }

        public void Dispose() { Pixels = null; }
    }

    /// <summary>Left at 0, the scaled size is the image's own.</summary>
    public sealed class BitmapTransform
    {
        public uint ScaledWidth { get; set; }
        public uint ScaledHeight { get; set; }
        public BitmapInterpolationMode InterpolationMode { get; set; }
    }

    public sealed class PixelDataProvider
    {
        private byte[] pixels;

        internal PixelDataProvider(byte[] pixels) { this.pixels = pixels; }

        public byte[] DetachPixelData()
        {
            var p = this.pixels;
            this.pixels = null;
            return p;
        }
    }

    public sealed class BitmapDecoder
    {
        // For each EXIF orientation 1 to 8 (0 is unused), the turn that makes the stored picture
        // upright: 6 is turned 90° clockwise, 8 turned 90° anticlockwise, 2 mirrored.
        private static readonly RotateFlipType[] Upright =
        {
            RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipX,
            RotateFlipType.Rotate180FlipNone, RotateFlipType.RotateNoneFlipY, RotateFlipType.Rotate90FlipX,
            RotateFlipType.Rotate90FlipNone, RotateFlipType.Rotate270FlipX, RotateFlipType.Rotate270FlipNone
        };

        private static readonly ImageFormat[] Codecs = { ImageFormat.Jpeg, ImageFormat.Png, ImageFormat.Bmp, ImageFormat.Gif, ImageFormat.Tiff };

        private readonly Image image;
        private readonly int orientation;

        private BitmapDecoder(Image image, int orientation)
        {
            this.image = image;
            this.orientation = orientation >= 1 && orientation <= 8 ? orientation : 1;
        }

        /// <summary>
        /// The EXIF orientation, tag 0x0112 of the first directory of a TIFF file or of a JPEG's
        /// "Exif" segment; 1 when there is none. It is read from the bytes because Mono's
        /// System.Drawing drops the EXIF of a JPEG read from a stream under 64 KB.
        /// </summary>
        private static int Orientation(byte[] d)
        {
            try
            {
                var tiff = 0;
                if (d[0] == 0xFF && d[1] == 0xD8)
                {
                    // JPEG segments are FF, a marker and a big-endian length that counts itself,
                    // up to the pixels at marker DA.
                    tiff = -1;
                    for (var at = 2; d[at] == 0xFF && d[at + 1] != 0xDA; at += 2 + (d[at + 2] << 8 | d[at + 3]))
                        if (d[at + 1] == 0xE1 && Encoding.ASCII.GetString(d, at + 4, 6) == "Exif\0\0") { tiff = at + 10; break; }
                    if (tiff < 0) return 1;
                }
                // TIFF starts "II" (numbers little-endian) or "MM" (big-endian).
                if (d[tiff] != d[tiff + 1] || d[tiff] != 'I' && d[tiff] != 'M') return 1;
                var little = d[tiff] == 'I';
                Func<int, int, int> read = (at, size) =>
                {
                    var v = 0;
                    for (var i = 0; i < size; i++) v |= d[at + i] << 8 * (little ? i : size - 1 - i);
                    return v;
                };
                // A directory is a 2-byte count and 12-byte entries: tag, type, count, value.
                var entry = tiff + read(tiff + 4, 4) + 2;
                for (var n = read(entry - 2, 2); n > 0; n--, entry += 12)
                    if (read(entry, 2) == 0x0112) return read(entry + 8, 2);
            }
            catch (IndexOutOfRangeException) { }
            return 1;
        }

        /// <summary>
        /// Reads the stream from its current position. A format outside JPEG, PNG, BMP, GIF and
        /// TIFF fails, as on a Windows without that codec.
        /// </summary>
        public static IAsyncOperation<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
        {
            var bytes = ((InMemoryRandomAccessStream)stream).ReadToEnd();
            return AsyncOperation<BitmapDecoder>.Run(() =>
            {
                var img = Image.FromStream(new MemoryStream(bytes));
                if (!Codecs.Contains(img.RawFormat))
                {
                    img.Dispose();
                    throw new NotSupportedException("No imaging component is installed for this format.");
                }
                return new BitmapDecoder(img, Orientation(bytes));
            });
        }

        /// <summary>The size as stored, before the EXIF orientation turns it.</summary>
        public uint PixelWidth { get { return (uint)this.image.Width; } }
        public uint PixelHeight { get { return (uint)this.image.Height; } }

        /// <summary>The width once turned upright: the stored height for orientations 5 to 8.</summary>
        public uint OrientedPixelWidth { get { return this.orientation >= 5 ? this.PixelHeight : this.PixelWidth; } }

        /// <summary>
        /// Scales first, in the stored frame, then turns upright: a stored 400 by 300 photo with
        /// orientation 6 and a transform of 200 by 150 gives 150 by 200 pixels.
        /// </summary>
        public IAsyncOperation<PixelDataProvider> GetPixelDataAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode, BitmapTransform transform, ExifOrientationMode exifOrientationMode, ColorManagementMode colorManagementMode)
        {
            var w = transform.ScaledWidth > 0 ? (int)transform.ScaledWidth : this.image.Width;
            var h = transform.ScaledHeight > 0 ? (int)transform.ScaledHeight : this.image.Height;
            return AsyncOperation<PixelDataProvider>.Run(() =>
            {
                using (var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
                {
                    lock (this.image)
                        using (var g = System.Drawing.Graphics.FromImage(bmp))
                        using (var edges = new ImageAttributes())
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                            // Mirrored edges keep the border from fading into the transparent outside.
                            edges.SetWrapMode(WrapMode.TileFlipXY);
                            g.DrawImage(this.image, new Rectangle(0, 0, w, h), 0, 0, this.image.Width, this.image.Height, GraphicsUnit.Pixel, edges);
                        }
                    if (exifOrientationMode == ExifOrientationMode.RespectExifOrientation) bmp.RotateFlip(Upright[this.orientation]);
                    var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        var px = new byte[bmp.Width * bmp.Height * 4];
                        for (var y = 0; y < bmp.Height; y++)
                            System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, px, y * bmp.Width * 4, bmp.Width * 4);
                        return new PixelDataProvider(px);
                    }
                    finally { bmp.UnlockBits(data); }
                }
            });
        }
    }
}
