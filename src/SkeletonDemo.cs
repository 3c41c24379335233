// SKELETON: compile-only placeholders, replaced by issues 2 and 6.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace LanmeLio.LabelScanner
{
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
