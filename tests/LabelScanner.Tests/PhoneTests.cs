/*
 * Talks raw HTTP to PhoneServer over TCP. One posted JPEG must reach PhotoReceived with its bytes
 * unchanged. Requests with a wrong path or host, a body that isn't an image, or a missing,
 * oversized or malformed length must be refused with the matching status and raise no event. Jpeg
 * is also used by LookupTests.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LanmeLio.LabelScanner;
using Xunit;

public class PhoneTests
{
    // Sends one raw request (head lines, then body) and gives back the whole answer.
    private static string Send(PhoneServer s, string path, string host, string headers, byte[] body)
    {
        using (var c = new TcpClient("127.0.0.1", s.Port))
        {
            // Each header line ends in CRLF, and the final CRLF adds the empty line that closes
            // the head.
            var head = "POST " + path + " HTTP/1.1\r\nHost: " + host + "\r\n" + headers + "\r\n";
            var bytes = Encoding.ASCII.GetBytes(head).Concat(body ?? new byte[0]).ToArray();
            c.GetStream().Write(bytes, 0, bytes.Length);
            // ReadToEnd returns only when the server closes the connection after answering.
            return new StreamReader(c.GetStream(), Encoding.ASCII).ReadToEnd();
        }
    }

    // A blank 40 by 30 photo, as a phone would send it.
    internal static byte[] Jpeg()
    {
        using (var bmp = new Bitmap(40, 30))
        using (var ms = new MemoryStream())
        {
            bmp.Save(ms, ImageFormat.Jpeg);
            return ms.ToArray();
        }
    }

    [Fact]
    public void PhotoPostedToTheLinkArrives()
    {
        using (var s = PhoneServer.Start(IPAddress.Loopback, "https://lanmelio.com/apps"))
        {
            byte[] got = null;
            var arrived = new ManualResetEvent(false);
            s.PhotoReceived += b => { got = b; arrived.Set(); };
            var jpeg = Jpeg();
            // The server checks both the path and the host from its Url; the first two refused
            // cases change one of them.
            var uri = new Uri(s.Url);
            var answer = Send(s, uri.AbsolutePath, uri.Authority, "Content-Type: image/jpeg\r\nContent-Length: " + jpeg.Length + "\r\n", jpeg);
            Assert.StartsWith("HTTP/1.1 200", answer);
            Assert.EndsWith("{\"ok\":true}", answer);
            // Waits up to five seconds for the event instead of assuming it fired before the
            // answer came back.
            Assert.True(arrived.WaitOne(5000));
            Assert.Equal(jpeg, got);
        }
    }

    /// <summary>
    /// hello is five bytes but not an image, so 415. No Content-Length gives 411, and a length of
    /// 99999999 gives 413. A chunk size of FFFFFF0 hex, 268435440 bytes, gives 413, and the chunk
    /// size zz, which is not hex, gives 400.
    /// </summary>
    [Theory]
    [InlineData("/s/wrong", null, "Content-Type: image/jpeg\r\nContent-Length: 5\r\n", "hello", 404)]
    [InlineData(null, "evil.example", "Content-Type: image/jpeg\r\nContent-Length: 5\r\n", "hello", 400)]
    [InlineData(null, null, "Content-Type: image/jpeg\r\nContent-Length: 5\r\n", "hello", 415)]
    [InlineData(null, null, "Content-Type: image/jpeg\r\n", "", 411)]
    [InlineData(null, null, "Content-Type: image/jpeg\r\nContent-Length: 99999999\r\n", "", 413)]
    [InlineData(null, null, "Content-Type: image/jpeg\r\nTransfer-Encoding: chunked\r\n", "FFFFFF0\r\n", 413)]
    [InlineData(null, null, "Content-Type: image/jpeg\r\nTransfer-Encoding: chunked\r\n", "zz\r\nhello\r\n0\r\n\r\n", 400)]
    public void PhoneServerRefusesWhatIsNotOnePhoto(string path, string host, string headers, string body, int status)
    {
        using (var s = PhoneServer.Start(IPAddress.Loopback, "https://lanmelio.com/apps"))
        {
            bool raised = false;
            s.PhotoReceived += b => raised = true;
            var uri = new Uri(s.Url);
            var answer = Send(s, path ?? uri.AbsolutePath, host ?? uri.Authority, headers, Encoding.ASCII.GetBytes(body));
            Assert.StartsWith("HTTP/1.1 " + status, answer);
            Assert.False(raised);
        }
    }
}
