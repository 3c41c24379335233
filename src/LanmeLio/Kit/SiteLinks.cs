using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LanmeLio.Kit
{
    /// <summary>Links into the site's /go/ pages, which send each one on to the right page.</summary>
    internal static class SiteLinks
    {
        public static Dictionary<string, string> P(string key, string value)
        {
            return new Dictionary<string, string> { { key, value } };
        }

        /// <summary>Invariant, up to two decimals: 56.789 gives "56.79", 50 gives "50".</summary>
        public static string Num(double value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Go("battery", P("pn", "L17M3PB1")) gives
        /// "https://lanmelio.com/go/battery?pn=L17M3PB1&amp;utm_source=label&amp;utm_medium=app".
        /// </summary>
        public static string Go(string page, Dictionary<string, string> args)
        {
            var pairs = (args ?? new Dictionary<string, string>())
                .Select(a => Uri.EscapeDataString(a.Key) + "=" + Uri.EscapeDataString(a.Value ?? ""));
            return AppInfo.SiteBase + "/go/" + page + "?" +
                string.Join("&", pairs.Concat(new[] { AppInfo.UtmTags }).ToArray());
        }
    }
}
