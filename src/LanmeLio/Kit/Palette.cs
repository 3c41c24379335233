using System.Drawing;

namespace LanmeLio.Kit
{
    /// <summary>
    /// The colours of the kit, the same as the phone page's CSS where it has one: Green is
    /// #10b26c there and here.
    /// </summary>
    internal static class Palette
    {
        public static readonly Color Text = Hex(0x0c1220);
        public static readonly Color Muted = Hex(0x5b6579);
        public static readonly Color Faint = Hex(0x8a93a6);
        public static readonly Color Border = Hex(0xe3e7ef);
        public static readonly Color Track = Hex(0xeef0f6);
        public static readonly Color Page = Hex(0xf6f7fb);
        public static readonly Color Green = Hex(0x10b26c);
        public static readonly Color GreenSoft = Hex(0xe9f8f1);
        public static readonly Color GreenDark = Hex(0x0c995c);
        public static readonly Color Indigo = Hex(0x4338ca);
        public static readonly Color Amber = Hex(0xd97706);
        public static readonly Color Red = Hex(0xc53030);
        public static readonly Color GreySoft = Hex(0xeef0f6);

        /// <summary>The tone's own colour, for dots and bars: Good is Green.</summary>
        public static Color Of(Tone tone)
        {
            switch (tone)
            {
                case Tone.Good: return Green;
                case Tone.Warn: return Amber;
                case Tone.Bad: return Red;
                case Tone.Info: return Indigo;
                default: return Faint;
            }
        }

        /// <summary>Text in the tone, dark enough to read on white: Good is GreenDark.</summary>
        public static Color Ink(Tone tone)
        {
            switch (tone)
            {
                case Tone.Good: return GreenDark;
                case Tone.Warn: return Hex(0xb45309);
                case Tone.Bad: return Red;
                case Tone.Info: return Indigo;
                default: return Text;
            }
        }

        /// <summary>A light border in the tone, as the phone page's .ok and .err cards have.</summary>
        public static Color Line(Tone tone)
        {
            switch (tone)
            {
                case Tone.Good: return Hex(0xbde9d4);
                case Tone.Warn: return Hex(0xf3d9a4);
                case Tone.Bad: return Hex(0xf5c4c6);
                case Tone.Info: return Hex(0xc7cdf5);
                default: return Border;
            }
        }

        /// <summary>A pale fill in the tone, as the phone page's .ok and .err cards have.</summary>
        public static Color Soft(Tone tone)
        {
            switch (tone)
            {
                case Tone.Good: return GreenSoft;
                case Tone.Warn: return Hex(0xfdf6e7);
                case Tone.Bad: return Hex(0xfdeced);
                case Tone.Info: return Hex(0xeef0fd);
                default: return Page;
            }
        }

        private static Color Hex(int rgb) { return Color.FromArgb(255, Color.FromArgb(rgb)); }
    }
}
