// SKELETON: compile-only placeholders, replaced by issue 5.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace LanmeLio.Kit
{
    internal static class Json
    {
        public static object Parse(string json) { throw new NotImplementedException(); }
        public static IDictionary<string, object> Obj(object obj, string key) { throw new NotImplementedException(); }
        public static string Str(object obj, string key) { throw new NotImplementedException(); }
        public static double? Num(object obj, string key) { throw new NotImplementedException(); }
        public static IEnumerable<object> Arr(object obj, string key) { throw new NotImplementedException(); }
    }

    internal static class Http
    {
        public static object GetJson(string url, int timeoutMs) { throw new NotImplementedException(); }
    }

    internal sealed class HttpFailure : Exception
    {
        public HttpFailure(string message, int statusCode) : base(message) { StatusCode = statusCode; }
        public int StatusCode { get; private set; }
    }
}
