using System.Collections.Generic;
using System.Drawing;
using LanmeLio.Kit;

namespace LanmeLio.LabelScanner
{
    /// <summary>The icon font at other sizes than the theme's; null where it is not installed.</summary>
    internal static class IconFonts
    {
        private static readonly Dictionary<string, Font> Cache = new Dictionary<string, Font>();

        public static Font Get(Theme t, int size)
        {
            string key = t.Scale + "/" + size;
            Font font;
            if (!Cache.TryGetValue(key, out font))
            {
                font = t.IconFont(size);
                Cache[key] = font;
            }
            return font;
        }
    }
}
