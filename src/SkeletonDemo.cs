// SKELETON: compile-only placeholders, replaced by issue 6 and 7.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace LanmeLio.LabelScanner
{
    internal sealed class QrCode
    {
        public static QrCode EncodeText(string text) { throw new NotImplementedException(); }
        public Bitmap Render(int scale, int border, Color dark, Color light) { throw new NotImplementedException(); }
    }

    internal static class DemoLabels
    {
        public static Dictionary<string, string> LoadBundled() { return new Dictionary<string, string>(); }
        public static DemoSample Create(int index) { throw new NotImplementedException(); }
        public static List<OcrLineBox> KnownLines(DemoSample sample) { throw new NotImplementedException(); }
    }

    internal static class SelfTest
    {
        public static bool Handles(string[] args) { return false; }
        public static int Run(string[] args) { throw new NotImplementedException(); }
    }
}
