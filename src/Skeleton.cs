// SKELETON: compile-only placeholders, replaced by issues 4, 5 and 6.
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

namespace LanmeLio.Kit
{
    internal static class Json
    {
        public static object Parse(string json) { throw new NotImplementedException(); }
        public static IDictionary<string, object> Obj(object obj, string key) { throw new NotImplementedException(); }
        public static string Str(object obj, string key) { throw new NotImplementedException(); }
        public static double? Num(object obj, string key) { throw new NotImplementedException(); }
        public static IEnumerable<object> Arr(object obj, string key) { throw new NotImplementedException(); }
    }

    internal static class Http
    {
        public static object GetJson(string url, int timeoutMs) { throw new NotImplementedException(); }
    }

    internal sealed class HttpFailure : Exception
    {
        public HttpFailure(string message, int statusCode) : base(message) { StatusCode = statusCode; }
        public int StatusCode { get; private set; }
    }
}
