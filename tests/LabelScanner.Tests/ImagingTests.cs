using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using LanmeLio.LabelScanner;
using Xunit;

public class ImagingTests
{
    // A battery label photographed as a JPEG, its pixels turned by the given right angle.
    private static byte[] LabelPhoto(RotateFlipType turn)
    {
        using (var bmp = new Bitmap(1200, 800))
        using (var g = Graphics.FromImage(bmp))
        using (var font = new Font(FontFamily.GenericSansSerif, 24))
        {
            g.Clear(Color.FromArgb(235, 235, 228));
            var lines = new[] { "Lenovo", "P/N: L17M3PB1", "11.4V 4000mAh 45Wh", "Li-ion Battery Pack", "Date: 2019-05-14" };
            for (var i = 0; i < lines.Length; i++) g.DrawString(lines[i], font, Brushes.Black, 120, 80 + i * 60);
            bmp.RotateFlip(turn);
            return Jpeg(bmp);
        }
    }

    private static byte[] Jpeg(Bitmap bmp)
    {
        using (var stream = new MemoryStream())
        {
            bmp.Save(stream, ImageFormat.Jpeg);
            return stream.ToArray();
        }
    }

    [Theory]
    [InlineData(RotateFlipType.RotateNoneFlipNone, 0)]
    // Turned a quarter to the left, the label reads once turned 90° clockwise.
    [InlineData(RotateFlipType.Rotate270FlipNone, 90)]
    public void ReadsAPhotoOfALabel(RotateFlipType turn, int rotation)
    {
        using (var photo = Imaging.Load(LabelPhoto(turn)))
        {
            var o = OcrScanner.Scan(photo, null);
            Assert.Equal(rotation, o.Rotation);
            Assert.Equal("L17M3PB1", o.Label.Best.Text);
            Assert.Equal(11.4, o.Label.Volts);
            Assert.Equal(4000, o.Label.Mah);
            Assert.Equal(1200, o.Display.Width);
        }
    }

    [Fact]
    public void LoadTakesOnlyPhotosAndTurnsThemUpright()
    {
        var webp = Encoding.ASCII.GetBytes("RIFF\0\0\0\0WEBPVP8 ");
        Assert.True(Imaging.LooksLikeImage(webp));
        Assert.True(Imaging.LooksLikeImage(Encoding.ASCII.GetBytes("\0\0\0\u0018ftypheic")));
        Assert.False(Imaging.LooksLikeImage(Encoding.ASCII.GetBytes("RIFF\0\0\0\0WAVEfmt ")));
        Assert.False(Imaging.LooksLikeImage(new byte[0]));
        var text = Assert.Throws<ImageLoadException>(() => Imaging.Load(Encoding.UTF8.GetBytes("P/N: L17M3PB1\n")));
        Assert.Contains("isn't a photo", text.Message);
        // There is no WebP codec, as on a Windows without the WebP extension.
        Assert.Contains("couldn't be opened", Assert.Throws<ImageLoadException>(() => Imaging.Load(webp)).Message);

        // A 40 by 20 JPEG, its left half dark, with EXIF orientation 6 (big-endian): upright it is
        // 20 by 40 with the dark half on top.
        using (var bmp = new Bitmap(40, 20))
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            g.FillRectangle(Brushes.Black, 0, 0, 20, 20);
            var jpeg = Jpeg(bmp);
            var exif = new byte[] { 0xFF, 0xE1, 0, 34 }.Concat(Encoding.ASCII.GetBytes("Exif\0\0MM\0*"))
                .Concat(new byte[] { 0, 0, 0, 8, 0, 1, 0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, 6, 0, 0, 0, 0, 0, 0 });
            using (var upright = Imaging.Load(jpeg.Take(2).Concat(exif).Concat(jpeg.Skip(2)).ToArray()))
            {
                Assert.Equal(new Size(20, 40), upright.Size);
                Assert.True(upright.GetPixel(10, 5).R < 60 && upright.GetPixel(10, 35).R > 200);
            }
        }
    }

    [Fact]
    public void ReadingsOfAnAmbiguousNumberKeepToTheLimitAsked()
    {
        string maker;
        bool known;
        // B41N1513 has five characters that read two ways, so it has 32 readings.
        var reads = PartNumbers.Readings("B41N1513", 2, out maker, out known);
        Assert.Equal(2, reads.Count);
        Assert.Equal(reads.Distinct(), reads);
    }
}
