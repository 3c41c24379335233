// SKELETON: compile-only placeholders, replaced by issue 4.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace LanmeLio.LabelScanner
{
    internal static class Imaging
    {
        public static string[] Extensions { get { return new string[0]; } }
        public static Bitmap Load(byte[] data) { throw new NotImplementedException(); }
        public static Bitmap Normalize(Image image) { throw new NotImplementedException(); }
        public static bool LooksLikeImage(byte[] data) { throw new NotImplementedException(); }
        public static Bitmap Resize(Bitmap bmp, double scale) { throw new NotImplementedException(); }
        public static Bitmap Rotated(Bitmap bmp, int degrees) { throw new NotImplementedException(); }
        public static Bitmap Enhance(Bitmap bmp, out bool inverted) { throw new NotImplementedException(); }
    }

    internal sealed class ImageLoadException : Exception
    {
        public ImageLoadException(string message) : base(message) { }
    }
}
