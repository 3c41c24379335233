/*
 * Tests lookups against local loopback servers. Find is run with typed text against canned answers
 * of each kind, Parse is checked for how it trims battery lists and links, and a main window's
 * running typed search is replaced by a phone photo. Each test points the static AppInfo.SiteBase
 * at a loopback port and restores the old value in finally, because other tests share it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LanmeLio.Kit;
using LanmeLio.LabelScanner;
using Xunit;

public class LookupTests
{
    /// <summary>
    /// Binding to port 0 lets the system pick an unused loopback port. The listener is then
    /// released so HttpListener can take that port.
    /// </summary>
    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    [Theory]
    [InlineData("l17m3-pb1", 200, "{\"part\":{\"pn\":\"L17M3PB1\"},\"batteries\":[{\"part_number\":\"L17C3PB0\"}]}", "Exact", "L17M3PB1")]
    [InlineData("012345", 200, "{\"batteries\":[{\"part_number\":\"12345\"}]}", "Exact", "12345")]
    [InlineData("L15M4PC1", 200, "{\"batteries\":[{\"part_number\":\"L15M4PC0\"},{\"part_number\":\"ZZ9999\"}]}", "Similar", "L15M4PC0")]
    [InlineData("QQQ777", 200, "{\"batteries\":[{\"part_number\":\"ZZ9999\"}]}", "None", null)]
    [InlineData("QQQ777", 429, "{}", "Error", "busy")]
    [InlineData("QQQ777", 200, "<html>", "Error", "couldn't read")]
    [InlineData("QQQ777", 0, null, "Error", "couldn't be reached")]
    public void FindAsksTheSiteAndSortsTheAnswer(string typed, int status, string body, string kind, string expect)
    {
        string old = AppInfo.SiteBase;
        int port = FreePort();
        AppInfo.SiteBase = "http://127.0.0.1:" + port;
        var listener = new HttpListener();
        // Status 0 leaves the port with no listener, so the request cannot connect; this is the
        // last case above.
        if (status != 0)
        {
            listener.Prefixes.Add(AppInfo.SiteBase + "/");
            listener.Start();
            new Thread(() =>
            {
                // Stopping the listener in finally makes the waiting GetContext throw. That
                // exception is caught below, so the thread ends.
                try
                {
                    for (;;)
                    {
                        var ctx = listener.GetContext();
                        // Without the Accept header the site's answer would be refused.
                        ctx.Response.StatusCode = ctx.Request.Headers["Accept"] == "application/json" ? status : 406;
                        var bytes = Encoding.UTF8.GetBytes(body);
                        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        ctx.Response.Close();
                    }
                }
                catch (HttpListenerException) { }
                catch (System.ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }
        try
        {
            // Only typed text is given, with no scanned label.
            LookupOutcome o = LabelLookup.Find(null, typed, false);
            Assert.Equal(kind, o.Kind.ToString());
            // In the Similar case, one battery must be left: of L15M4PC0 and ZZ9999, only the near
            // L15M4PC0 remains.
            if (kind == "Error") Assert.Contains(expect, o.Error);
            else if (kind == "Similar") Assert.Equal(expect, o.Response.Batteries.Single().PartNumber);
            else Assert.Equal(expect, o.MatchedPn);
        }
        finally
        {
            AppInfo.SiteBase = old;
            if (status != 0) listener.Stop();
        }
    }

    [Fact]
    public void ParseKeepsEightBatteriesAndOnlySafeLinks()
    {
        // Ten batteries cycle through these five links, so the first five batteries carry each
        // link once.
        string[] urls = { "https://lanmelio.com/b/1", "https://evil.example/b", "javascript:alert(1)", "https://notlanmelio.com/b", "https://shop.lanmelio.com/b?utm_medium=x" };
        var list = Enumerable.Range(0, 10).Select(i => "{\"part_number\":\"P" + i + "\",\"url\":\"" + urls[i % urls.Length] + "\"}");
        var r = LabelLookup.Parse(Json.Parse("{\"batteries\":[" + string.Join(",", list) + "]}"));
        Assert.Equal(8, r.Batteries.Count);
        // A lanmelio.com link gains utm_medium=app, and one that already has utm_medium keeps it.
        // Another host, a host that only ends in lanmelio.com, and a javascript: link all become
        // null.
        Assert.Equal(new[] { "https://lanmelio.com/b/1?utm_medium=app", null, null, null, "https://shop.lanmelio.com/b?utm_medium=x" },
            r.Batteries.Take(5).Select(b => b.Url));
    }

    [Fact]
    public void SearchComesBackWhenAPhonePhotoWithoutANumberReplacesARunningLookup()
    {
        string old = AppInfo.SiteBase;
        // A site that takes the request and never answers: the typed search's lookup keeps running.
        var site = new TcpListener(IPAddress.Loopback, 0);
        // The listener is started but never accepts, so the lookup's connection waits with no
        // answer.
        site.Start();
        AppInfo.SiteBase = "http://127.0.0.1:" + ((IPEndPoint)site.LocalEndpoint).Port;
        // The window logs to this file. Field 1 of each line is a word such as phone-url or scan,
        // and field 2 is its value.
        string log = Path.GetTempFileName();
        AppInfo.Init("LanmeLio Battery Label Scanner", "label", "1.0");
        try
        {
            using (var window = new MainWindow(new[] { "--phone", "--phone-bind", "127.0.0.1", "--search", "L17M3PB1", "--test-out", log }))
            {
                window.Show();
                Func<string, string> line = word => File.ReadAllLines(log).FirstOrDefault(l => l.Split(' ')[1] == word);
                WaitFor(() => line("phone-url") != null);
                using (var phone = new WebClient())
                {
                    phone.Headers[HttpRequestHeader.ContentType] = "image/jpeg";
                    // A blank photo, which holds no part number, is posted while the typed
                    // search's lookup is still waiting on the site.
                    phone.UploadData(line("phone-url").Split(' ')[2], PhoneTests.Jpeg());
                }
                WaitFor(() => line("scan") != null);
                Application.DoEvents();
                // pn=- marks a scan that found no part number.
                Assert.Contains("pn=-", line("scan"));
                // The label card's only button must be enabled again, so a search can run even
                // though the replaced lookup never finished.
                Assert.True(StartTests.All(window).OfType<LabelCard>().Single().Controls.OfType<FlatButton>().Single().Enabled);
                window.Close();
            }
        }
        finally
        {
            AppInfo.SiteBase = old;
            site.Stop();
            File.Delete(log);
        }
    }

    /// <summary>
    /// Polls every 20 ms for up to 30 seconds and pumps window messages meanwhile. On time-out it
    /// returns without failing, and the asserts after it fail instead.
    /// </summary>
    private static void WaitFor(Func<bool> done)
    {
        for (var until = DateTime.Now.AddSeconds(30); !done() && DateTime.Now < until; Thread.Sleep(20))
            Application.DoEvents();
    }
}
