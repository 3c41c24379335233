using System;
using System.Drawing;

namespace LanmeLio.Kit
{
    /// <summary>
    /// Sizes and fonts at the window's scale, DPI / 96: at 144 DPI, S(20) gives 30. Fonts are in
    /// pixels; the system replaces a family that is missing.
    /// </summary>
    internal sealed class Theme
    {
        public Theme(float dpi)
        {
            Scale = dpi > 0 ? dpi / 96f : 1f;
            AppTitle = Make("Segoe UI Semibold", 22, FontStyle.Regular);
            Body = Make("Segoe UI", 14, FontStyle.Regular);
            BodyBold = Make("Segoe UI", 14, FontStyle.Bold);
            Small = Make("Segoe UI", 12, FontStyle.Regular);
            SmallBold = Make("Segoe UI", 12, FontStyle.Bold);
            Label = Make("Segoe UI", 11, FontStyle.Bold);
            Mono = Make("Consolas", 13, FontStyle.Regular);
            Icons = IconFont(16);
        }

        public float Scale { get; private set; }

        public Font AppTitle { get; private set; }
        public Font Body { get; private set; }
        public Font BodyBold { get; private set; }
        public Font Small { get; private set; }
        public Font SmallBold { get; private set; }
        public Font Label { get; private set; }
        public Font Mono { get; private set; }
        /// <summary>Segoe MDL2 Assets, or null where it isn't installed.</summary>
        public Font Icons { get; private set; }

        /// <summary>Rounds halves up: at scale 1.25, S(10) gives 13.</summary>
        public int S(int px) { return (int)Math.Round(px * Scale, MidpointRounding.AwayFromZero); }
        public float F(double px) { return (float)(px * Scale); }

        private Font Make(string family, int px, FontStyle style)
        {
            return new Font(family, F(px), style, GraphicsUnit.Pixel);
        }

        /// <summary>The icon font at px pixels, or null where the system put another family in its place.</summary>
        public Font IconFont(int px)
        {
            var font = new Font("Segoe MDL2 Assets", F(px), FontStyle.Regular, GraphicsUnit.Pixel);
            if (string.Equals(font.Name, "Segoe MDL2 Assets", StringComparison.OrdinalIgnoreCase)) return font;
            font.Dispose();
            return null;
        }
    }
}
