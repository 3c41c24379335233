using System;

namespace LanmeLio.Kit
{
    /// <summary>
    /// Names the app and its site. Init runs first in Main; links are built from SiteBase, so
    /// "--site http://127.0.0.1:8765" moves every link and lookup to that server.
    /// </summary>
    internal static class AppInfo
    {
        private static string siteBase = "https://lanmelio.com";

        public static string ProductName { get; private set; }
        /// <summary>Short name used in utm tags and the log folder, e.g. "label".</summary>
        internal static string ShortName { get; private set; }
        internal static string Version { get; private set; }

        /// <summary>The site's root without a trailing slash, e.g. "https://lanmelio.com".</summary>
        public static string SiteBase
        {
            get { return siteBase; }
            set { siteBase = (value ?? "").TrimEnd('/'); }
        }

        public static void Init(string productName, string shortName, string version)
        {
            ProductName = productName;
            ShortName = shortName;
            Version = version;
        }

        /// <summary>
        /// The page at path with the app's tags, e.g. "/apps" gives
        /// "https://lanmelio.com/apps?utm_source=label&amp;utm_medium=app".
        /// </summary>
        public static string SiteUrl(string path)
        {
            return SiteBase + path + "?" + UtmTags;
        }

        internal static string UtmTags
        {
            get { return "utm_source=" + Uri.EscapeDataString(ShortName ?? "app") + "&utm_medium=app"; }
        }

        /// <summary>The Microsoft Store page of a product, e.g. "ms-windows-store://pdp/?productid=9N..."</summary>
        public static string StoreUrl(string productId)
        {
            return "ms-windows-store://pdp/?productid=" + Uri.EscapeDataString(productId ?? "");
        }
    }
}
