using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LanmeLio.LabelScanner
{
    /// <summary>
    /// Decides whether a piece of OCR text looks like a part number rather than
    /// cell specs / standards / stamps, and knows a small library of real OEM
    /// formats. Deliberately conservative: a false positive looks worse than no
    /// answer. Pure logic, no Windows APIs.
    /// </summary>
    internal static class PartNumbers
    {
        // Known OEM formats; these outrank guesses.
        private sealed class Format
        {
            /// <summary>
            /// Weight runs from 0.55 to 1.0, and broader shapes get less. AddReading multiplies it
            /// by 10, so a 1.0 match adds 10 to a reading's score and the five-character catch-all
            /// adds 5.5.
            /// </summary>
            public Format(string pattern, string maker, double weight)
            {
                // The non-capturing group makes both anchors cover the whole pattern even when it
                // has a top-level alternation, since "^a|b$" would anchor each side at one end
                // only. Matching is case-sensitive, so text must already be upper-case.
                Regex = new Regex("^(?:" + pattern + ")$", RegexOptions.CultureInvariant);
                Maker = maker;
                Weight = weight;
            }
            public Regex Regex { get; private set; }
            public string Maker { get; private set; }
            public double Weight { get; private set; }
        }

        // Pattern stored WITHOUT anchors; helper wraps it. Keep these honest:
        // each one starts from a real shop label family.
        private static readonly Format[] Formats = new Format[]
        {
            // Lenovo: L17M3PB1, L19C6PF1, SB10E70957, 5B10B35638
            new Format(@"L\d{2}[A-Z]\d[A-Z][A-Z0-9]{2}", "Lenovo", 1.0),
            new Format(@"(?:5B1[01]|SB1[01])[A-Z]\d{5}", "Lenovo", 1.0),
            // Lenovo older: 45N1125, 42T4514, 57Y6454
            new Format(@"\d{2}[A-Z]{1,2}\d{3,4}", "Lenovo", 0.9),
            // ASUS: A32N1405, B41N1513, C31N1339, 0B200-09180000
            new Format(@"[ABC]\d{2}N\d{4}(?:-\d)?", "ASUS", 1.0),
            new Format(@"A\d{2}-[A-Z0-9]{3,5}", "ASUS", 1.0),
            new Format(@"0B\d{3}-\d{8}", "ASUS", 1.0),
            // Acer: AL17B32, AS16B7F, AC14B8K, AP16L7J
            new Format(@"A[CLPS]\d{2}[A-Z]\d[A-Z0-9]{1,2}", "Acer", 0.9),
            // Dell: 451-BBLQ, 451-BCXG
            new Format(@"\d{3}-[A-Z0-9]{4}", "Dell", 0.8),
            // HP: HSTNN-LB8R
            new Format(@"HSTNN-[A-Z0-9]{4}", "HP", 1.0),
            new Format(@"[A-Z]{2}\d{2}(?:[A-Z]{2,3})?", "HP", 0.8),
            new Format(@"\d{6}-\d{3}", "HP", 0.7),
            // Samsung: AA-PBYN8AB
            new Format(@"AA-P[A-Z0-9]{4,8}", "Samsung", 1.0),
            // Apple: A1494
            new Format(@"A1\d{3}", "Apple", 0.8),
            // Toshiba: PA5025U-1BAS
            new Format(@"PA\d{4}U(?:-\d[A-Z]{3})?", "Toshiba", 1.0),
            // MSI: BTY-L75, BTY-S24, BTY-L77
            new Format(@"BTY-[A-Z0-9]{3,4}", "MSI", 1.0),
            // Huawei: HB4593T1ECW-43B — HB + 4 digits identifies the
            // manufacturer even when we can't decode the rest.
            new Format(@"HB\d{4}[A-Z0-9]{4,8}", "Huawei", 0.9),
            // Sony: VGP-BPS26, VGP-BPL31, VGP-BPSC33
            new Format(@"VGP-BPS\d{1,2}[A-Z]?", "Sony", 1.0),
            // Fujitsu: FPCBP219, FPCBP250
            new Format(@"FPCBP\d{3}[A-Z]?", "Fujitsu", 1.0),
            // Dell five-character codes. Letters and digits are both required,
            // which keeps plain words out.
            new Format(@"(?=[0-9A-Z]{5}$)(?=(?:.*[A-Z]){2})(?=.*\d)[0-9A-Z]{5}", "Dell", 0.55),
        };

        // Spec / standard / stamp / date patterns that must never be treated as
        // a part number even when they look alphanumeric.
        private static readonly Regex Spec = new Regex(
            @"^\d+(?:[.,]\d+)?(?:V|VDC|MAH|MAHR|WH|WHR|AH|W|HZ|A|MA|KG|G|MM|CM|C|F|%|S|H|MIN|PCS)$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// The second alternative is anchored only at the start, so any token beginning with one of
        /// those prefixes is rejected whatever follows.
        /// </summary>
        private static readonly Regex Standard = new Regex(
            @"^(?:UL|IEC|EN|GB|IEEE|CSA|UN|JIS|KC|CNS|BSMI|NOM|BIS|IS|AS|NZS|ISO|EAC|CQC|TUV|SGS|FCC|ICES|MSIP|KCC|RCM)-?\d+(?:[-.:/]\d+)*$|^(?:R-R|MSIP|KCC|R-REM|R-REI|CCAI)-",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Accepts forms such as "2019.05", "12/03/21" and "2020W14". Separators after a 20xx year
        /// are optional, so a digits-only token like "201905" also counts as a date.
        /// </summary>
        private static readonly Regex DateLike = new Regex(
            @"^(?:20\d{2}[./-]?\d{1,2}(?:[./-]?\d{1,2})?|\d{1,2}[./-]\d{1,2}[./-]\d{2,4}|20\d{2}W\d{1,2})$",
            RegexOptions.CultureInvariant);

        // Cell counts like 2P2S, 3S1P, 4C1P, 11IL14.4V: short and uninformative.
        private static readonly Regex CellCode = new Regex(
            @"^\d{1,2}[I1L][CNFLMR][PRC]|^\d[SPC]\d[SP]$|CELLS?$",
            RegexOptions.CultureInvariant);

        // Serial-number shapes that are a long run of hex. Real part numbers
        // have letters in the first run; serials normally don't.
        private static readonly Regex HexSerial = new Regex(
            @"^[0-9A-F]{14,}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Lookups use the upper-case output of Clean and match whole tokens only, so "LI-ION" is
        /// rejected but "LI-ION5" is not.
        /// </summary>
        private static readonly HashSet<string> NoiseWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "LI-ION", "LIION", "LI-POLYMER", "LI-PO", "LIPO", "ROHS", "WEEE", "CE", "UL",
            "TUV", "PSE", "CCC", "RCM", "FCC", "KC", "MADE", "CHINA", "TAIWAN", "KOREA",
            "JAPAN", "VIETNAM", "MALAYSIA", "THAILAND", "INDONESIA", "MEXICO", "BATTERY",
            "PACK", "RECHARGEABLE", "WARNING", "CAUTION", "MODEL", "TYPE", "P/N", "S/N",
            "FRU", "DATE", "CELL", "CELLS", "N10584", "E150695", "E258466", "E211104",
            "UN38.3", "38.3", "R-41176", "R41176", "IEC62133", "UL2054", "UL1642", "UL62133"
        };

        /// <summary>Folds case, drops the separators part numbers vary in.</summary>
        public static string Norm(string s)
        {
            // Null and empty both give "".
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var b = new StringBuilder(s.Length);
            foreach (char raw in s)
            {
                char c = char.ToLowerInvariant(raw);
                // Only ASCII letters and digits survive, so "451-BBLQ" and "451 bblq" both become
                // "451bblq".
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) b.Append(c);
            }
            return b.ToString();
        }

        /// <summary>The dash variants and the underscore, which Clean and Readings both turn into '-'.</summary>
        private static bool IsDash(char c)
        {
            return c == '\u2013' || c == '\u2014' || c == '\u2012' || c == '\u2010' || c == '\u2011' || c == '\u2212' || c == '_';
        }

        /// <summary>Returns a display-cleaned candidate or "" if it isn't one.</summary>
        public static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var b = new StringBuilder(s.Length);
            foreach (char raw in s.Trim())
            {
                char c = raw;
                // Dash variants and underscore all become '-', so the dash checks in Plausible
                // only have to look for one character.
                if (IsDash(c)) c = '-';
                // Whitespace is dropped anywhere, which joins split tokens: "A32N 1405" becomes
                // "A32N1405".
                if (char.IsWhiteSpace(c)) continue;
                b.Append(char.ToUpperInvariant(c));
            }
            // Trim trailing punctuation OCR drags in from surrounding text.
            return b.ToString().Trim('-', '.', ':', ';', ',', '#', '*', '(', ')', '[', ']', '\'', '"');
        }

        /// <summary>+ve if it matches a known OEM format; 0 otherwise.</summary>
        public static double FormatWeight(string upper, out string maker)
        {
            // Formats are tried in array order and the first match wins. When two patterns accept
            // the same text, the earlier one decides maker and weight. No match leaves maker null.
            maker = null;
            foreach (var f in Formats)
                if (f.Regex.IsMatch(upper)) { maker = f.Maker; return f.Weight; }
            return 0;
        }

        /// <summary>
        /// HasLetter counts ASCII letters only. HasDigit accepts any Unicode decimal digit.
        /// </summary>
        public static bool HasLetter(string s) => s.Any(c => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'));
        public static bool HasDigit(string s) => s.Any(char.IsDigit);

        /// <summary>Is this plausible as a part number at all (any strength)?</summary>
        public static bool Plausible(string raw, bool labelled)
        {
            // Every check below runs on the cleaned, upper-case text.
            string u = Clean(raw);
            if (u.Length == 0) return false;
            // Only A-Z, 0-9, '-' and '|' may appear. A '.' or '/' anywhere rejects the token,
            // which also removes decimals and fractions.
            foreach (var c in u)
                if (!((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '|'))
                    return false;
            // norm still holds any '|', which counts toward the length limits below.
            string norm = u.Replace("-", "");
            if (u.StartsWith("-", StringComparison.Ordinal) || u.EndsWith("-", StringComparison.Ordinal)
                || u.Contains("--")) return false;
            if (NoiseWords.Contains(u)) return false;
            if (Spec.IsMatch(u) || Standard.IsMatch(u) || DateLike.IsMatch(u) || CellCode.IsMatch(u)) return false;
            bool letter = HasLetter(norm), digit = HasDigit(norm);
            // Pure-digit runs are serial numbers far more often than part numbers.
            if (digit && !letter && norm.Length > 12) return false;
            // A short all-letter label next to cell specs is "PACK"/"CELL"/etc.
            if (labelled)
            {
                // Next to an explicit "Part" marker the bar is lower.
                if (norm.Length < 3 || u.Length > 20) return false;
                // Even next to a label, a token needs at least one digit.
                if (!digit) return false;
                // A digits-only labelled token needs five or more characters: "4512" is rejected
                // and "45123" is accepted.
                if (!letter && norm.Length < 5) return false;
                return true;
            }
            // Unlabelled: require the shape of a real part number.
            if (!letter || !digit) return false;
            // Four characters pass only as two letters followed by two digits, such as "AB12".
            if (norm.Length == 4) return Regex.IsMatch(norm, @"^[A-Z]{2}\d{2}$");
            if (norm.Length < 5 || norm.Length > 15) return false;
            // At 14 or 15 characters a dash is required. "HB4593T1ECW-43B" passes with 14
            // characters once the dash is removed, but the same text typed without its dash does
            // not.
            if (norm.Length >= 14 && u.IndexOf('-') < 0) return false;
            // Only dashed tokens get this far at 14 or more characters. For example,
            // "ABCDEF-12345678" normalises to 14 hex characters and is rejected.
            if (HexSerial.IsMatch(norm)) return false;
            return true;
        }

        /// <summary>
        /// OCR readings, best first. The engine never offers several spellings
        /// of the same characters (O/0, Q/0, D/0, B/8, Z/2, I/1, S/5), so every
        /// reading of the confusable characters is scored against the known
        /// formats; readings that don't look like part numbers are dropped.
        /// </summary>
        public static List<string> Readings(string raw, int max, out string maker, out bool known)
        {
            // Case is kept here because Options and Cost treat 'l', 'o', 'i', 's' and 'z'
            // differently from their capitals. Upper-casing happens per reading below.
            string t = (raw ?? "").Trim().Trim('-', '.', ':', ';', ',', '#', '*', '(', ')', '[', ']', '\'', '"');
            var chars = new List<char>();
            foreach (char r in t)
            {
                char c = IsDash(r) ? '-' : r;
                if (!char.IsWhiteSpace(c)) chars.Add(c);
            }

            // Which characters can be read two ways, and where.
            var choice = new List<int>();
            // At most 10 ambiguous positions are varied, which caps the loop at 1024 combinations,
            // or 2048 readings with the 'l' pass. Later ambiguous characters keep their scanned
            // form, upper-cased. "B41N1513" has five such positions and gives 32 combinations.
            for (int i = 0; i < chars.Count && choice.Count < 10; i++)
                if (Options(chars[i]) != null) choice.Add(i);

            var results = new List<Reading>();
            int combos = 1 << choice.Count;
            for (int mask = 0; mask < combos; mask++)
            {
                double cost = 0;
                var b = new StringBuilder(chars.Count);
                int k = 0;
                for (int i = 0; i < chars.Count; i++)
                {
                    // choice is in ascending order, so k advances in step with i.
                    if (k < choice.Count && choice[k] == i)
                    {
                        string[] o = Options(chars[i]);
                        // Bit k of mask picks entry 0 or entry 1 for the k-th ambiguous position.
                        string pick = o[(mask >> k) & 1];
                        cost += Cost(chars[i], pick);
                        b.Append(pick);
                        k++;
                    }
                    else b.Append(char.ToUpperInvariant(chars[i]));
                }
                string text = b.ToString();
                AddReading(results, text, cost);
                // A lower-case l may also be a capital L.
                if (chars.Contains('l'))
                {
                    // Every pick is one character, so text is as long as chars and index i lines
                    // up. Every 'l' position becomes 'L', whatever the mask picked there.
                    var v = new StringBuilder(text);
                    for (int i = 0; i < chars.Count; i++) if (chars[i] == 'l') v[i] = 'L';
                    AddReading(results, v.ToString(), cost + 0.6);
                }
            }
            // Highest score comes first. List.Sort is not stable, so readings with equal scores
            // may come out in any order.
            results.Sort((a, b) => b.Score.CompareTo(a.Score));
            // maker and known come from the top reading even when that reading fails Plausible
            // below.
            maker = results.Count > 0 ? results[0].Maker : null;
            known = results.Count > 0 && results[0].Known;

            var list = new List<string>();
            foreach (var r in results)
            {
                if (list.Count >= max) break;
                // Readings are checked with the lower, labelled bar.
                if (!list.Contains(r.Text) && Plausible(r.Text, true))
                    list.Add(r.Text);
            }
            // With no plausible reading, the top text is still returned. Mask 0 always runs, so
            // results is never empty, and null or blank input returns a list holding one empty
            // string.
            if (list.Count == 0 && results.Count > 0) list.Add(results[0].Text);
            return list;
        }

        private static void AddReading(List<Reading> results, string text, double cost)
        {
            // When the same text turns up again, the cost it was first added with is kept.
            if (results.Any(r => r.Text == text)) return;
            string m;
            double w = FormatWeight(text, out m);
            // A reading that matches a 1.0 format, with one 2.6 swap and consistency +2, scores 10
            // - 2.6 + 0.8 = 8.2. A reading that matches no format, with no swaps and consistency
            // +3, scores 1.2.
            double score = w * 10 - cost + Consistency(text) * 0.4;
            results.Add(new Reading { Text = text, Score = score, Maker = m, Known = w > 0 });
        }

        /// <summary>
        /// Prefers readings where each ambiguous character agrees with its
        /// neighbours the way labels print: a digit wants digit neighbours, a
        /// letter wants letter neighbours.
        /// </summary>
        private static double Consistency(string s)
        {
            double k = 0;
            // The first and last characters are skipped because each lacks a neighbour on one
            // side.
            for (int i = 1; i + 1 < s.Length; i++)
            {
                char c = s[i];
                // A listed character scores +1 when both neighbours are its own kind, -1 when both
                // are the other kind, and 0 when they are mixed. "A32N1405" scores +1, because
                // only the '0' between '4' and '5' qualifies.
                if ("O0I1S5B8Z2".IndexOf(c) < 0) continue;
                bool digit = char.IsDigit(c);
                bool pd = char.IsDigit(s[i - 1]), nd = char.IsDigit(s[i + 1]);
                bool pl = char.IsLetter(s[i - 1]), nl = char.IsLetter(s[i + 1]);
                if (digit && pd && nd) k += 1;
                else if (!digit && pl && nl) k += 1;
                else if (digit && pl && nl) k -= 1;
                else if (!digit && pd && nd) k -= 1;
            }
            return k;
        }

        private sealed class Reading
        {
            /// <summary>
            /// Known is true when Text matched a format. Maker is then that format's maker,
            /// otherwise null.
            /// </summary>
            public string Text;
            public double Score;
            public string Maker;
            public bool Known;
        }

        // ---- confusable-character alternatives (the engine never offers these)

        /// <summary>The other readings worth testing for a character that is both
        /// a mistake we know and a character labels print. null = leave it alone.</summary>
        private static string[] Options(char raw)
        {
            // Entry 0 is the first reading tried for the character and entry 1 is its alternative.
            switch (raw)
            {
                case 'O': case 'o': return new[] { "O", "0" };
                case '0': return new[] { "0", "O" };
                case 'Q': return new[] { "Q", "0" };
                case 'D': return new[] { "D", "0" };
                case 'I': case '!':
                case '|': case 'i': return new[] { "I", "1" };
                // 'l' lists three readings, but the mask in Readings reaches only the first two.
                // The 'L' reading comes from the separate pass there.
                case 'l': return new[] { "1", "I", "L" };
                case '1': return new[] { "1", "I" };
                case 'S': case 's': return new[] { "S", "5" };
                case '5': return new[] { "5", "S" };
                case 'B': return new[] { "B", "8" };
                case '8': return new[] { "8", "B" };
                case 'Z': case 'z': return new[] { "Z", "2" };
                case '2': return new[] { "2", "Z" };
            }
            return null;
        }

        /// <summary>Small cost for reading a character the way the scanner already
        /// printed it, larger for crossing the 0/Q/D and 1/l groups the OCR engine
        /// itself treats as different faces of one mark.</summary>
        private static double Cost(char raw, string option)
        {
            // Keeping the scanned character costs nothing, with '|' and '!' counted as I.
            string same = char.ToUpperInvariant(raw).ToString();
            if (raw == '|' || raw == '!') same = "I";
            if (option == same) return 0;
            if (raw == 'l') return option == "1" ? 0.2 : 0.8;
            if (raw == 'o' || raw == 'i' || raw == 's' || raw == 'z') return 0.6;
            if (raw == '|') return 0.3;
            if (raw == 'D' || raw == 'Q') return 3.5; // a letter who can be that face is rare
            // An upper-case letter/digit swap costs 2.6, or 3.5 for D and Q. At 0.4 per
            // Consistency point, a 2.6 swap needs 6.5 points of neighbour agreement to win when no
            // format matches.
            return 2.6;
        }
    }
}
