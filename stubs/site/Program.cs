// Stand-in for lanmelio.com's read-only lookup API (GET /api/v1/lookup), which the app asks
// after every scan and typed search. It answers from catalogue.json beside it, on 127.0.0.1 only:
//   dotnet run --project stubs/site -- 8765
// and the app is pointed at it with --site http://127.0.0.1:8765. Each request is printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;

internal sealed class Battery
{
    public string id { get; set; }
    public string title { get; set; }
    public string pn { get; set; }
    public string[] replaces { get; set; }
    public string brand { get; set; }
    public string kind { get; set; }
    public double v { get; set; }
    public double wh { get; set; }
    public int mah { get; set; }
    public int cells { get; set; }
    public string tech { get; set; }
    public string[] fits { get; set; }

    public IEnumerable<string> Parts { get { return new[] { pn }.Concat(replaces); } }
}

internal static class Program
{
    private static string Norm(string s)
    {
        return new string((s ?? "").ToLowerInvariant().Where(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')).ToArray());
    }

    private static string Slug(string s)
    {
        return string.Join("-", s.ToLowerInvariant().Split(' ', '/'));
    }

    private static int Main(string[] args)
    {
        int port;
        if (args.Length != 1 || !int.TryParse(args[0], out port))
        {
            Console.Error.WriteLine("usage: dotnet run --project stubs/site -- PORT");
            return 2;
        }
        var catalogue = JsonSerializer.Deserialize<List<Battery>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalogue.json")));
        // Every part number a battery has or replaces, by its normalized form, in the catalogue's spelling.
        var parts = new Dictionary<string, string>();
        foreach (var b in catalogue)
            foreach (var p in b.Parts)
                parts[Norm(p)] = p;

        string site = "http://127.0.0.1:" + port;
        var listener = new HttpListener();
        listener.Prefixes.Add(site + "/");
        listener.Start();
        Console.WriteLine("lookup stand-in on " + site + " with " + catalogue.Count + " batteries");
        while (true)
        {
            var ctx = listener.GetContext();
            var q = ctx.Request.QueryString;
            int status = 200;
            object answer;
            if (ctx.Request.HttpMethod != "GET" || ctx.Request.Url.AbsolutePath != "/api/v1/lookup" || string.IsNullOrEmpty(q["pn"]))
            {
                status = 404;
                answer = new { error = "not found" };
            }
            else
                answer = Lookup(catalogue, parts, site, q["pn"], q["name"], q["wh"]);
            var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer));
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery +
                " -> " + status + " " + body.Length + " bytes (" + ctx.Request.UserAgent + ")");
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
    }

    private static Dictionary<string, object> Lookup(List<Battery> catalogue, Dictionary<string, string> parts, string site, string pn, string name, string whText)
    {
        double wh;
        bool hasWh = double.TryParse(whText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out wh);
        var result = new Dictionary<string, object>();
        // pn first, then each piece of name: the first that names a part of the catalogue wins.
        string part = new[] { pn }.Concat((name ?? "").Split(' ')).Select(n => parts.GetValueOrDefault(Norm(n))).FirstOrDefault(p => p != null);
        IEnumerable<Battery> found;
        if (part != null)
        {
            var fit = catalogue.Where(b => b.Parts.Any(p => Norm(p) == Norm(part))).ToList();
            result["part"] = new { pn = part, url = site + "/part/" + Slug(part), battery_count = fit.Count };
            var firsts = fit.Select(b => b.fits[0]).Distinct().ToList();
            if (firsts.Count == 1)
                result["laptop"] = new { name = firsts[0], url = site + "/laptop/" + Slug(firsts[0]) };
            found = fit;
        }
        else
        {
            // What the site search finds: part numbers sharing at least five leading characters with pn.
            string key = Norm(pn);
            found = catalogue.Where(b =>
            {
                string other = Norm(b.pn);
                int run = 0;
                while (run < other.Length && run < key.Length && other[run] == key[run]) run++;
                return run >= 5;
            });
        }
        if (hasWh)
            found = found.OrderBy(b => Math.Abs(b.wh - wh));
        result["batteries"] = found.Select(b => new Dictionary<string, object>
        {
            ["title"] = b.title, ["part_number"] = b.pn, ["brand"] = b.brand, ["kind"] = b.kind,
            ["voltage_v"] = b.v, ["capacity_wh"] = b.wh, ["capacity_mah"] = b.mah, ["cells"] = b.cells,
            ["technology"] = b.tech, ["model_count"] = b.fits.Length, ["top_models"] = b.fits,
            ["url"] = site + "/battery/" + b.id
        }).ToList();
        result["search_url"] = site + "/search?q=" + Uri.EscapeDataString(pn);
        result["guide_url"] = site + "/guide/battery-label";
        return result;
    }
}
