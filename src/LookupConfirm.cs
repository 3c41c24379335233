using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LanmeLio.Kit;

namespace LanmeLio.LabelScanner
{
    // One battery lanmelio.com matched to this part number: the official name
    // plus the stats the catalogue lists for it. Everything is optional.
    internal sealed class FoundBattery
    {
        /// <summary>
        /// Lists are created here so callers never see them null.
        /// </summary>
        public FoundBattery() { TopModels = new List<string>(); }
        public string Title { get; set; }
        public string PartNumber { get; set; }
        public string Brand { get; set; }
        public string Kind { get; set; }
        public double? VoltageV { get; set; }
        public double? CapacityWh { get; set; }
        public int? CapacityMah { get; set; }
        public int? Cells { get; set; }
        public string Technology { get; set; }
        public int? ModelCount { get; set; }
        public List<string> TopModels { get; private set; }
        public string Url { get; set; }
    }

    // A /api/v1/lookup response, already parsed off the wire.
    internal sealed class LookupResponse
    {
        public LookupResponse() { Batteries = new List<FoundBattery>(); }
        public string PartPn { get; set; }          // the catalogue's own spelling
        public string PartUrl { get; set; }
        public int? PartCount { get; set; }         // how many of our batteries fit it
        public string LaptopName { get; set; }
        public string LaptopUrl { get; set; }
        public List<FoundBattery> Batteries { get; private set; }
        public string SearchUrl { get; set; }       // one-click check of the whole listing
        public string GuideUrl { get; set; }        // the physical-fit guide
    }

    /// <summary>
    /// Result of one Find call: what was asked, how many requests it took, and what came back.
    /// </summary>
    internal sealed class LookupOutcome
    {
        public LookupOutcome() { Tried = new List<string>(); }
        public MatchKind Kind { get; set; }
        public string Query { get; set; }
        public string MatchedPn { get; set; }
        public LookupResponse Response { get; set; }
        public string Error { get; set; }
        public int Requests { get; set; }
        public bool FromSample { get; set; }     // answered from the offline sample data
        public double? Wh { get; set; }          // derived Wh, reused as wh= hint
        public List<string> Tried { get; private set; }
    }

    // Asks lanmelio.com's read-only API: "is this part number one you know, and
    // which battery / laptop is behind it?" It never writes anything - all this
    // does is GET a public endpoint. No login, no account.
    internal static class LabelLookup
    {
        // Enough for several guesses, few enough that one stray click can't
        // become a burst against the API.
        private const int NameLimit = 80;
        private const int TimeoutMs = 9000;

        // Part numbers shipped inside the app, keyed by normalized part number,
        // values are the same JSON /api/v1/lookup returns. When bundled answers
        // are preferred, a part in this dictionary is answered without any
        // network request at all.
        public static Dictionary<string, string> Bundled { get; set; }

        // Set by --offline: a request the bundled answers don't serve fails instead of reaching
        // the network.
        public static bool Offline { get; set; }

        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        // Combine the parts in this order, dropping repeats:
        //   1. part numbers the user typed
        //   2. the detected part number + its close variants
        // then try up to two queries so a long name can shed its least useful
        // pieces when the result is a near miss.
        public static LookupOutcome Find(LabelInfo label, string typed, bool preferBundled)
        {
            var outcome = new LookupOutcome { Wh = label == null ? null : label.Wh };

            var order = new List<string>();
            var hints = new List<string>();
            if (!string.IsNullOrWhiteSpace(typed))
            {
                string clean = PartNumbers.Clean(typed);
                order.Add(clean);
                // A typed six-character number starting with 0 is also tried without it, e.g.
                // "012345" also tries "12345".
                if (clean.Length == 6 && clean[0] == '0') hints.Add(clean.Substring(1));
            }
            else if (label != null && label.Best != null)
            {
                // Try the strongest candidates first; close runners-up are
                // added as hints.
                var candidates = label.Candidates.Take(4).ToList();
                order.Add(candidates[0].Text);
                foreach (PnCandidate c in candidates.Skip(1))
                    if (c.Score >= candidates[0].Score - 45) hints.Add(c.Text);

                // All of the best reading's variants are tried.
                hints.AddRange(candidates[0].Variants);
                // The other readings only get their first few variants tried.
                foreach (PnCandidate c in candidates.Skip(1))
                    hints.AddRange(c.Variants.Take(3));
            }
            // With nothing typed and no best reading, no request is made.
            if (order.Count == 0) { outcome.Kind = MatchKind.Skipped; return outcome; }

            string primary = order[0];
            outcome.Query = primary;

            // order goes first so the user's or best reading stays at the head and is sent as pn.
            // Dedupe drops repeats and short keys.
            var queries = Dedupe(order.Concat(hints)).ToList();
            var sent = new HashSet<string>(StringComparer.Ordinal);

            try
            {
                for (int attempt = 0; attempt < 2 && queries.Count > 0; attempt++)
                {
                    string pn = queries[0];
                    queries.RemoveAt(0);

                    var bits = new List<string>();
                    int length = 0;
                    while (queries.Count > 0)
                    {
                        string piece = queries[0];
                        // Pieces are packed in order until the next one would push the name past
                        // NameLimit. Ten-character pieces fit seven times (10 + 6 × 11 = 76). A
                        // piece that doesn't fit stays at the head of queries and becomes the pn
                        // of the next attempt.
                        int add = (bits.Count > 0 ? 1 : 0) + piece.Length; // +1 for the space between them
                        if (length + add > NameLimit) break;
                        bits.Add(piece);
                        length += add;
                        queries.RemoveAt(0);
                    }

                    // sent keeps normalized forms because ExactPn normalizes returned part numbers
                    // before comparing.
                    sent.Add(PartNumbers.Norm(pn));
                    foreach (string n in bits) sent.Add(PartNumbers.Norm(n));
                    outcome.Tried.Add(pn);
                    outcome.Tried.AddRange(bits);

                    // Extras travel in name; with none, name repeats pn.
                    LookupResponse r = Request(pn, bits.Count > 0 ? string.Join(" ", bits.ToArray()) : pn, outcome.Wh, preferBundled, outcome);
                    string hit = ExactPn(r, sent);
                    if (hit != null)
                    {
                        outcome.Kind = MatchKind.Exact;
                        outcome.MatchedPn = hit;
                        outcome.Response = r;
                        return outcome;
                    }
                    // Nothing else was sent alongside the part number, so this
                    // answer is final: show the best "did you mean" list.
                    if (bits.Count == 0) return Similar(outcome, r, primary);
                }

                // Fallback asks for the primary reading alone. sent still holds every number
                // tried, so a battery matching any of them still counts as exact. Find makes at
                // most three requests in all.
                LookupResponse fallback = Request(primary, primary, outcome.Wh, preferBundled, outcome);
                string fallbackHit = ExactPn(fallback, sent);
                if (fallbackHit != null)
                {
                    outcome.Kind = MatchKind.Exact;
                    outcome.MatchedPn = fallbackHit;
                    outcome.Response = fallback;
                    return outcome;
                }

                return Similar(outcome, fallback, primary);
            }
            catch (HttpFailure err)
            {
                outcome.Kind = MatchKind.Error;
                // Exhausted quota gets a plain reason instead of the raw error.
                outcome.Error = err.StatusCode == 429
                    ? "lanmelio.com is busy right now (too many lookups). Wait a minute and click Search again."
                    : err.Message;
                return outcome;
            }
            catch (FormatException)
            {
                outcome.Kind = MatchKind.Error;
                outcome.Error = "lanmelio.com sent an answer the app couldn't read.";
                return outcome;
            }
        }

        // A part the catalogue matched counts; otherwise a battery only counts
        // if its part number is one of the numbers we actually sent.
        private static string ExactPn(LookupResponse r, HashSet<string> sent)
        {
            if (r == null) return null;
            // A filled part block means the catalogue recognised the number, which counts as exact
            // even if it is spelled differently from anything sent.
            if (!string.IsNullOrEmpty(r.PartPn)) return r.PartPn;   // matched the one we asked for
            foreach (FoundBattery b in r.Batteries)
                if (b.PartNumber != null && sent.Contains(PartNumbers.Norm(b.PartNumber))) return b.PartNumber;
            return null;
        }

        private static LookupOutcome Similar(LookupOutcome outcome, LookupResponse r, string query)
        {
            outcome.Response = r;
            string q = PartNumbers.Norm(query);
            // Closeness is measured against the primary reading, not the pn each request carried.
            // The battery list is filtered in place, so outcome.Response sees the trimmed list.
            List<FoundBattery> close = r.Batteries.Where(b => Close(PartNumbers.Norm(b.PartNumber), q)).ToList();
            if (close.Count > 0)
            {
                outcome.Kind = MatchKind.Similar;
                r.Batteries.Clear();
                r.Batteries.AddRange(close);
            }
            else { outcome.Kind = MatchKind.None; r.Batteries.Clear(); }
            return outcome;
        }

        // Loose "did you mean" test: shares a long prefix, or is within one
        // edit on a similar length.
        private static bool Close(string a, string b)
        {
            // Missing or empty part numbers are never close.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            int run = 0;
            while (run < a.Length && run < b.Length && a[run] == b[run]) run++;
            // A shared prefix counts when it covers at least five characters and all but one
            // character of the shorter string. "L15M4PC0" against "L15M4PC1" shares 7 of the
            // shorter string's 8, so it is close; "AB123" against "AB124" shares only 4, so it
            // falls through to the one-edit test.
            if (run >= Math.Max(5, Math.Min(a.Length, b.Length) - 1)) return true;
            return Math.Abs(a.Length - b.Length) <= 1 && Edits(a, b) <= 1;
        }

        /// <summary>
        /// Levenshtein distance: the minimum number of single-character inserts, deletes and
        /// substitutions turning a into b.
        /// </summary>
        private static int Edits(string a, string b)
        {
            var d = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) d[0, j] = j;
            for (int i = 1; i <= a.Length; i++)
                for (int j = 1; j <= b.Length; j++)
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            return d[a.Length, b.Length];
        }

        public static string BuildUrl(string pn, string name, double? wh)
        {
            // Trimming the slash avoids a double slash before /api.
            var sb = new StringBuilder(AppInfo.SiteBase.TrimEnd('/'));
            sb.Append("/api/v1/lookup?pn=").Append(Uri.EscapeDataString(pn));
            if (!string.IsNullOrEmpty(name)) sb.Append("&name=").Append(Uri.EscapeDataString(name));
            // Invariant culture keeps '.' as the decimal separator on any locale. "0.##" turns
            // 56.789 into "56.79" and 50 into "50".
            if (wh.HasValue && wh.Value > 0) sb.Append("&wh=").Append(wh.Value.ToString("0.##", C));
            // Tagged as a label scan so the API knows what path this request
            // came from.
            sb.Append("&src=label");
            return sb.ToString();
        }

        private static LookupResponse Request(string pn, string name, double? wh, bool preferBundled, LookupOutcome outcome)
        {
            if (preferBundled && Bundled != null)
            {
                // pn is checked first, then each name piece. The first bundled hit answers the
                // request and no network request is counted.
                foreach (string n in new[] { pn }.Concat((name ?? "").Split(' ')))
                {
                    string raw;
                    if (Bundled.TryGetValue(PartNumbers.Norm(n), out raw))
                    {
                        outcome.FromSample = true;
                        return Parse(Json.Parse(raw));
                    }
                }
            }

            if (Offline) throw new HttpFailure("Offline test mode (--offline).", 0);
            // Only network calls are counted; bundled answers leave Requests unchanged.
            outcome.Requests++;
            return Parse(Http.GetJson(BuildUrl(pn, name, wh), TimeoutMs));
        }

        // ---------- Parsing ----------
        //
        // Every value off the wire is length-capped and control-character-free
        // before it can reach the screen.

        // Parses a /api/v1/lookup response (a bundled sample and a live GET are
        // the same shape) into the shared model. Throws FormatException when the
        // response isn't an object the app recognises.
        public static LookupResponse Parse(object root)
        {
            IDictionary<string, object> top = root as IDictionary<string, object>;
            // Caught in Find, which turns it into a readable error outcome.
            if (top == null) throw new FormatException("Unexpected JSON.");

            var response = new LookupResponse();

            IDictionary<string, object> part = Json.Obj(top, "part");
            if (part != null)
            {
                response.PartPn = Text(Json.Str(part, "pn"), 60);
                response.PartUrl = SafeUrl(Json.Str(part, "url"));
                response.PartCount = Int(Json.Num(part, "battery_count"));
            }

            IDictionary<string, object> laptop = Json.Obj(top, "laptop");
            if (laptop != null)
            {
                response.LaptopName = Text(Json.Str(laptop, "name"), 120);
                response.LaptopUrl = SafeUrl(Json.Str(laptop, "url"));
            }

            foreach (object o in Json.Arr(top, "batteries"))
            {
                // Keeps at most 8 batteries. Entries dropped for lacking both title and part
                // number don't use up a slot.
                if (response.Batteries.Count >= 8) break;
                var b = new FoundBattery
                {
                    Title = Text(Json.Str(o, "title"), 160),
                    PartNumber = Text(Json.Str(o, "part_number"), 60),
                    Brand = Text(Json.Str(o, "brand"), 40),
                    Kind = Text(Json.Str(o, "kind"), 30),
                    VoltageV = Positive(Json.Num(o, "voltage_v")),
                    CapacityWh = Positive(Json.Num(o, "capacity_wh")),
                    CapacityMah = Int(Positive(Json.Num(o, "capacity_mah"))),
                    Cells = Int(Positive(Json.Num(o, "cells"))),
                    Technology = Text(Json.Str(o, "technology"), 30),
                    ModelCount = Int(Json.Num(o, "model_count")),
                    Url = SafeUrl(Json.Str(o, "url"))
                };
                foreach (object model in Json.Arr(o, "top_models"))
                {
                    string cleaned = Text(model as string, 100);
                    if (cleaned != null && b.TopModels.Count < 6) b.TopModels.Add(cleaned);
                }
                // An entry needs a title or a part number to be shown at all.
                if (b.Title != null || b.PartNumber != null) response.Batteries.Add(b);
            }

            response.SearchUrl = SafeUrl(Json.Str(top, "search_url"));
            response.GuideUrl = SafeUrl(Json.Str(top, "guide_url"));
            return response;
        }

        /// <summary>
        /// Zero, negative and infinite values become null, so a missing stat and a bogus stat look
        /// the same.
        /// </summary>
        private static double? Positive(double? v) { return v.HasValue && v.Value > 0 && !double.IsNaN(v.Value) && !double.IsInfinity(v.Value) ? v : null; }
        /// <summary>
        /// Out-of-range values become null instead of being cast, so the value can't come out
        /// wrapped. In-range values are rounded, not truncated: 2.6 gives 3.
        /// </summary>
        private static int? Int(double? v) { return !v.HasValue || v.Value < int.MinValue || v.Value > int.MaxValue ? (int?)null : (int)Math.Round(v.Value); }

        // Strips control characters and caps the length. Returns null for anything
        // that ends up empty, so callers can treat missing and blank the same way.
        private static string Text(string s, int max)
        {
            if (s == null) return null;
            var clean = new StringBuilder();
            // char.IsControl also removes tabs and newlines, so a value always stays on one line.
            foreach (char c in s) if (!char.IsControl(c)) clean.Append(c);
            string t = clean.ToString().Trim();
            if (t.Length == 0) return null;
            // Cuts to max − 1 characters plus an ellipsis, so the result is never longer than max.
            // With max 60, a 70-character title becomes 59 characters and "…".
            return t.Length > max ? t.Substring(0, max - 1) + "…" : t;
        }

        // Only ever an absolute https/http link, and only ever to lanmelio.com
        // (or the site the app is pointed at). Anything else is dropped rather
        // than displayed.
        private static string SafeUrl(string value)
        {
            Uri u;
            if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out u)) return null;
            if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp) return null;

            string host = u.Host.ToLowerInvariant();
            Uri site;
            // The leading dot lets subdomains through while a host like "notlanmelio.com" still
            // fails.
            bool ours = host == "lanmelio.com" || host.EndsWith(".lanmelio.com", StringComparison.Ordinal)
                     || (Uri.TryCreate(AppInfo.SiteBase, UriKind.Absolute, out site) && string.Equals(site.Host, host, StringComparison.OrdinalIgnoreCase));
            if (!ours) return null;

            // Add a medium tag, unless one is there.
            string tagged = u.AbsoluteUri;
            // An existing utm_medium is kept as it was.
            if (tagged.IndexOf("utm_medium=", StringComparison.Ordinal) < 0)
                tagged += (tagged.IndexOf('?') >= 0 ? "&" : "?") + "utm_medium=app";
            return tagged;
        }

        /// <summary>
        /// Yields the cleaned spelling, first occurrence wins, and compares by normalized key.
        /// </summary>
        private static IEnumerable<string> Dedupe(IEnumerable<string> list)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string raw in list)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                string pn = PartNumbers.Clean(raw);
                string key = PartNumbers.Norm(pn);
                // Keys under three characters are too short to look up.
                if (key.Length < 3 || !seen.Add(key)) continue;
                yield return pn;
            }
        }
    }
}
