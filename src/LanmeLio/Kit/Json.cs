using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace LanmeLio.Kit
{
    /// <summary>
    /// Reads JSON into plain objects: an object becomes an IDictionary&lt;string, object&gt;, an
    /// array an object[], a number an int, long, decimal or double.
    /// </summary>
    internal static class Json
    {
        /// <summary>Text that isn't JSON throws FormatException: "&lt;html&gt;" does.</summary>
        public static object Parse(string json)
        {
            try
            {
                return new JavaScriptSerializer().DeserializeObject(json);
            }
            catch (ArgumentException ex)
            {
                throw new FormatException(ex.Message, ex);
            }
        }

        private static object Get(object obj, string key)
        {
            var d = obj as IDictionary<string, object>;
            object value;
            return d != null && d.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>The object under key, or null when it is missing or not an object.</summary>
        public static IDictionary<string, object> Obj(object obj, string key)
        {
            return Get(obj, key) as IDictionary<string, object>;
        }

        /// <summary>The string under key, or null: {"pn": 5} gives null for "pn".</summary>
        public static string Str(object obj, string key)
        {
            return Get(obj, key) as string;
        }

        /// <summary>Any JSON number under key, or null: {"wh": 56.5} gives 56.5, {"wh": "56"} null.</summary>
        public static double? Num(object obj, string key)
        {
            object v = Get(obj, key);
            return v is int || v is long || v is decimal || v is double
                ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : (double?)null;
        }

        /// <summary>The items of the array under key, or none when it is missing or not an array.</summary>
        public static IEnumerable<object> Arr(object obj, string key)
        {
            return Get(obj, key) as object[] ?? Enumerable.Empty<object>();
        }
    }
}
