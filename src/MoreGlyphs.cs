/*
 * Holds more glyph code points as compile-time string constants, kept apart from the Kit's Glyphs
 * class, which sits in another namespace.
 */
namespace LanmeLio.LabelScanner
{
    /// <summary>Further Segoe MDL2 Assets glyphs used by the label scanner.</summary>
    internal static class MoreGlyphs
    {
        public const string Phone = "\uE8EA";
        public const string Paste = "\uE77F";
        public const string Lock = "\uE72E";
        public const string Search = "\uE721";
        public const string ChevronDown = "\uE70D";
        public const string ChevronUp = "\uE70E";
        public const string Photo = "\uE91B";
        public const string QrCode = "\uED14";
        public const string Lightbulb = "\uEA80";
        public const string Health = "\uE95E";
        public const string Document = "\uE8A5";
        /// <summary>
        /// Same code point as Glyphs.Open in the Kit, so both draw the same icon.
        /// </summary>
        public const string OpenFile = "\uE8E5";
        public const string Recycle = "\uE895";
    }
}
