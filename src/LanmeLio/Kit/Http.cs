using System;
using System.IO;
using System.Net;
using System.Text;

namespace LanmeLio.Kit
{
    /// <summary>A request that got no usable answer: StatusCode 429 when the site is busy, 0 when it couldn't be reached.</summary>
    internal sealed class HttpFailure : Exception
    {
        public HttpFailure(string message, int statusCode) : base(message) { StatusCode = statusCode; }
        public int StatusCode { get; private set; }
    }

    internal static class Http
    {
        /// <summary>
        /// GETs url and parses the body as JSON. A status other than success throws HttpFailure
        /// with it (a 503 gives StatusCode 503); no connection or no answer within timeoutMs gives
        /// StatusCode 0. A body that isn't JSON throws FormatException.
        /// </summary>
        public static object GetJson(string url, int timeoutMs)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Accept = "application/json";
            request.UserAgent = (AppInfo.ProductName ?? "").Replace(' ', '-') + "/" + AppInfo.Version;
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            string host = request.RequestUri.Host;
            try
            {
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    return Json.Parse(reader.ReadToEnd());
            }
            catch (WebException ex)
            {
                var answer = ex.Response as HttpWebResponse;
                if (answer != null)
                    using (answer)
                        throw new HttpFailure(host + " answered with an error (HTTP " + (int)answer.StatusCode + ").", (int)answer.StatusCode);
                throw new HttpFailure(ex.Status == WebExceptionStatus.Timeout
                    ? host + " didn't answer in time." : host + " couldn't be reached.", 0);
            }
            catch (IOException)
            {
                throw new HttpFailure(host + " stopped answering.", 0);
            }
        }
    }
}
