using System.Globalization;

namespace LanmeLio.Kit
{
    internal static class Fmt
    {
        /// <summary>One takes the singular: 1 gives "1 word", 3 gives "3 words".</summary>
        public static string Plural(int n, string one, string many)
        {
            return n.ToString(CultureInfo.InvariantCulture) + " " + (n == 1 ? one : many);
        }
    }
}
