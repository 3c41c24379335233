// Stands in for Windows: the Windows.Globalization part of the Windows Runtime, which only Windows has.
namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string languageTag) { LanguageTag = languageTag; }

        /// <summary>The BCP-47 tag, for example "en-US".</summary>
        public string LanguageTag { get; private set; }
    }
}
