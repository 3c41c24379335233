// SKELETON: compile-only placeholders, replaced by issue 7.
using System;
using System.Drawing;

namespace LanmeLio.LabelScanner
{
    internal sealed class QrCode
    {
        public static QrCode EncodeText(string text) { throw new NotImplementedException(); }
        public Bitmap Render(int scale, int border, Color dark, Color light) { throw new NotImplementedException(); }
    }
}
