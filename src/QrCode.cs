using System.Drawing;
using Codecrete = Net.Codecrete.QrCodeGenerator;

namespace LanmeLio.LabelScanner
{
    /// <summary>A QR code of a text, e.g. the phone link, drawn as a bitmap.</summary>
    internal sealed class QrCode
    {
        private readonly Codecrete.QrCode code;

        private QrCode(Codecrete.QrCode code) { this.code = code; }

        /// <summary>Encodes with medium error correction, so about 15% of the code may be damaged.</summary>
        public static QrCode EncodeText(string text)
        {
            return new QrCode(Codecrete.QrCode.EncodeText(text, Codecrete.QrCode.Ecc.Medium));
        }

        /// <summary>
        /// One module is scale × scale pixels with border modules of quiet zone around: a 25-module
        /// code at scale 2 and border 4 gives a 66 × 66 bitmap.
        /// </summary>
        public Bitmap Render(int scale, int border, Color dark, Color light)
        {
            int side = (code.Size + 2 * border) * scale;
            var bmp = new Bitmap(side, side);
            using (var g = Graphics.FromImage(bmp))
            using (var brush = new SolidBrush(dark))
            {
                g.Clear(light);
                for (int y = 0; y < code.Size; y++)
                    for (int x = 0; x < code.Size; x++)
                        if (code.GetModule(x, y))
                            g.FillRectangle(brush, (x + border) * scale, (y + border) * scale, scale, scale);
            }
            return bmp;
        }
    }
}
