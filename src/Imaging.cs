using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;

namespace LanmeLio.LabelScanner
{
    /// <summary>Thrown when a file can't be made into a photo; the message is shown as it is.</summary>
    internal sealed class ImageLoadException : Exception
    {
        public ImageLoadException(string message) : base(message) { }
    }

    /// <summary>
    /// Turns files, pasted and dropped pictures into opaque 32-bit bitmaps, and prepares them for
    /// OCR. Every method hands back a new bitmap that the caller disposes.
    /// </summary>
    internal static class Imaging
    {
        // A photo is decoded at most this long on its longer side, which is all OcrScanner reads
        // (it brings larger photos down to 3000 px): a 4000 by 3000 photo takes 36 MB, not 48 MB.
        private const int MaxSide = 3000;

        // HEIF files are ISO boxes whose "ftyp" brand names the kind.
        private static readonly string[] HeifBrands = { "heic", "heix", "hevc", "hevx", "heim", "heis", "hevm", "hevs", "mif1", "msf1" };

        /// <summary>The Open dialog's photo types, lower case with the dot, for example ".jpg".</summary>
        public static string[] Extensions { get; } =
            { ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".heic", ".heif" };

        /// <summary>
        /// True when the bytes start like a JPEG, PNG, GIF, BMP, TIFF, WebP or HEIC/HEIF file,
        /// whatever the file's name says.
        /// </summary>
        public static bool LooksLikeImage(byte[] data)
        {
            return Has(data, 0, "\u00FF\u00D8\u00FF") || Has(data, 0, "\u0089PNG\r\n\u001A\n") || Has(data, 0, "GIF8")
                || Has(data, 0, "BM") || Has(data, 0, "II*\0") || Has(data, 0, "MM\0*")
                || Has(data, 0, "RIFF") && Has(data, 8, "WEBP")
                || Has(data, 4, "ftyp") && HeifBrands.Any(b => Has(data, 8, b));
        }

        private static bool Has(byte[] data, int at, string signature)
        {
            if (data.Length < at + signature.Length) return false;
            for (var i = 0; i < signature.Length; i++)
                if (data[at + i] != signature[i]) return false;
            return true;
        }

        /// <summary>
        /// Decodes a photo file upright (EXIF orientation applied) and at most 3000 px long.
        /// </summary>
        public static Bitmap Load(byte[] data)
        {
            if (!LooksLikeImage(data))
                throw new ImageLoadException("That file isn't a photo. Open a picture of the label (JPEG, PNG, HEIC and the like).");
            try
            {
                return WinRt.Decode(data, MaxSide);
            }
            catch (Exception)
            {
                throw new ImageLoadException("The photo couldn't be opened. It may be damaged, or saved in a format this PC can't decode. Try a JPEG or PNG copy.");
            }
        }

        /// <summary>An opaque 32-bit copy; transparent parts come out white.</summary>
        public static Bitmap Normalize(Image image)
        {
            return Draw(image, image.Width, image.Height);
        }

        /// <summary>Scale 0.5 makes a 4000 by 3000 bitmap 2000 by 1500; each side keeps at least 1 px.</summary>
        public static Bitmap Resize(Bitmap bmp, double scale)
        {
            return Draw(bmp, Math.Max(1, (int)Math.Round(bmp.Width * scale)), Math.Max(1, (int)Math.Round(bmp.Height * scale)));
        }

        private static Bitmap Draw(Image image, int width, int height)
        {
            var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            using (var edges = new ImageAttributes())
            {
                g.Clear(Color.White);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // Mirrored edges keep the border from fading when scaling.
                edges.SetWrapMode(WrapMode.TileFlipXY);
                g.DrawImage(image, new Rectangle(0, 0, width, height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, edges);
            }
            return bmp;
        }

        /// <summary>
        /// Turned clockwise by a right angle: 90 makes a 400 by 300 bitmap 300 by 400, its left
        /// edge on top. 0 gives a copy.
        /// </summary>
        public static Bitmap Rotated(Bitmap bmp, int degrees)
        {
            var turned = new Bitmap(bmp);
            switch (((degrees % 360) + 360) % 360)
            {
                case 90: turned.RotateFlip(RotateFlipType.Rotate90FlipNone); break;
                case 180: turned.RotateFlip(RotateFlipType.Rotate180FlipNone); break;
                case 270: turned.RotateFlip(RotateFlipType.Rotate270FlipNone); break;
            }
            return turned;
        }

        /// <summary>
        /// A grey copy whose levels are stretched over the full range, the darkest and lightest
        /// 1% clipped. When most of it is darker than the middle of that range (a dark label with
        /// light print) it is inverted, so the print comes out dark on light.
        /// </summary>
        public static Bitmap Enhance(Bitmap bmp, out bool inverted)
        {
            var px = WinRt.Pixels(bmp);
            var count = px.Length / 4;
            var histogram = new int[256];
            for (var i = 0; i < px.Length; i += 4)
            {
                // Luma from B, G and R, weighted as the eye sees them.
                px[i] = (byte)((px[i] * 114 + px[i + 1] * 587 + px[i + 2] * 299) / 1000);
                histogram[px[i]]++;
            }
            int low = Level(histogram, count / 100), high = Level(histogram, count - 1 - count / 100);
            inverted = Level(histogram, count / 2) < (low + high) / 2;
            var range = Math.Max(1, high - low);
            for (var i = 0; i < px.Length; i += 4)
            {
                var v = Math.Min(255, Math.Max(0, (px[i] - low) * 255 / range));
                px[i] = px[i + 1] = px[i + 2] = (byte)(inverted ? 255 - v : v);
                px[i + 3] = 255;
            }
            return WinRt.FromPixels(px, bmp.Width, bmp.Height);
        }

        // The lowest grey level that more than rank pixels are at or below: with rank 0, the
        // darkest level in the picture.
        private static int Level(int[] histogram, int rank)
        {
            var seen = 0;
            for (var level = 0; level < 256; level++)
                if ((seen += histogram[level]) > rank) return level;
            return 255;
        }
    }
}
