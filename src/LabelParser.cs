/*
 * Turns OCR lines from a battery label into a LabelInfo holding ranked part-number candidates,
 * voltage, capacity, energy, cell layout, chemistry, maker names, a date and an overall confidence
 * score. Parse first builds one token list per line, keeping each word's trimmed text and a
 * cleaned upper form. FindLabelled then reads values that follow keywords and marks the tokens it
 * consumes as Used or Serial, so that FindByShape, which runs next, only tries the leftover tokens
 * as free-form part numbers. Both feed Add, which merges readings that share a normalized key in
 * one shared dictionary. ParseSpecs, ParseWords and ParseDate then fill the spec fields, and
 * Derive runs last because it reads and completes those fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LanmeLio.LabelScanner
{
    static class LabelParser
    {
        /// <summary>
        /// Number parsing uses the invariant culture, so a '.' decimal reads the same whatever the
        /// machine's locale is; each pattern converts ',' decimals to '.' before parsing.
        /// </summary>
        static readonly CultureInfo C = CultureInfo.InvariantCulture;
        /// <summary>
        /// Matches one or two digits, or two digits split by one space, then an optional decimal
        /// part after '.' or ',', then a volt unit. For example, "14.8V" gives group 1 "14" and
        /// group 2 "8", and "1 4,8 V" gives "1 4" and "8". The lookbehind stops a match inside a
        /// longer number or after '/' or '-', and the lookahead rejects a unit followed by more
        /// letters.
        /// </summary>
        static readonly Regex VoltRx = new Regex(@"(?<![\d.,\-/])(\d \d|\d{1,2})(?:\s?[.,]\s?(\d{1,3}))?\s?(?:[Vv]olts?|VDC|Vdc|V(?:=|⎓)?|v)(?![A-Za-z])", RegexOptions.CultureInvariant);
        /// <summary>
        /// Group 1 is either a thousands-separated value such as "4,400" or a plain run of 3 to 5
        /// digits. The unit list includes the "rn" in place of "m" spellings.
        /// </summary>
        static readonly Regex MahRx = new Regex(@"(?<![\d.,])(\d{1,2}[.,]\d{3}|\d{3,5})\s?(?:mAh|mAH|mah|MAH|MAh|rnAh|rnAH|rnah|mA\s?h|mAhr|mAHr)(?![A-Za-z])", RegexOptions.CultureInvariant);
        /// <summary>
        /// Only decimal amp-hours such as "4.4Ah" match. An integer value like "4Ah" is not read
        /// here.
        /// </summary>
        static readonly Regex AhRx = new Regex(@"(?<![\d.,])(\d{1,2}[.,]\d{1,2})\s?Ah(?![A-Za-z])", RegexOptions.CultureInvariant);
        /// <summary>
        /// Watt-hours take up to three digits with an optional one- or two-digit decimal, and
        /// spaces are allowed around the separator, as in "56 . 2 Wh".
        /// </summary>
        static readonly Regex WhRx = new Regex(@"(?<![\d.,])(\d{1,3}(?:\s?[.,]\s?\d{1,2})?)\s?(?:Wh|WH|wh|Whr|WHr|WHR|W\s?h)(?![A-Za-z])", RegexOptions.CultureInvariant);
        /// <summary>
        /// Accepts "4 cells", "4-cell" and "4 - Cells", plus the spellings that use 'I' or "11" in
        /// place of "ll".
        /// </summary>
        static readonly Regex CellsRx = new Regex(@"(?<![\d.])(\d{1,2})\s?-?\s?(?:cells?|Cells?|CELLS?|ceIls?|ce11s?)(?![A-Za-z])", RegexOptions.CultureInvariant);
        /// <summary>
        /// Reads a series-parallel code such as "3S2P". The parallel digit may appear as 'I', 'l'
        /// or '|', and ParseSpecs then counts it as 1.
        /// </summary>
        static readonly Regex SpRx = new Regex(@"(?<![A-Za-z0-9])([1-8])\s?S\s?([1-4Il|])\s?P(?![A-Za-z0-9])", RegexOptions.CultureInvariant);
        /// <summary>
        /// Reads a cell designation made of a count, an I-like glyph, two type letters, dimensions
        /// split by '/', and an optional "-n" suffix. For example, "3ICP6/59/80-2" gives group 1
        /// "3", group 4 "6/59/80" and group 5 "2".
        /// </summary>
        static readonly Regex IecRx = new Regex(@"(?<![A-Za-z0-9])([1-9])\s?[Il1|]\s?([CNFLM])\s?([PRC])\s?(\d{1,2}(?:\s?/\s?\d{2,3}){1,2})(?:\s?-\s?([1-9]))?", RegexOptions.CultureInvariant);
        /// <summary>
        /// Tried before IonRx in ParseWords. A phrase like "lithium ion polymer" also contains a
        /// match for IonRx.
        /// </summary>
        static readonly Regex PolymerRx = new Regex(@"li(?:thium)?\W{0,2}(?:[il1|]on\W{0,2})?pol(?:y(?:mer)?)?|\bli\W?po\b|\blipo\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex IonRx = new Regex(@"li(?:thium)?\W{0,2}[il1|]on(?![a-z])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex DateKeyRx = new Regex(@"\b(?:mfg|mfd|manufactur\w*|production|prod\.?|date(?:\s?code)?|made\s?on)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex DateYmRx = new Regex(@"(?<!\d)(20[0-3]\d)\s?[./\-]\s?(0?[1-9]|1[0-2])(?:\s?[./\-]\s?(0?[1-9]|[12]\d|3[01]))?(?!\d)", RegexOptions.CultureInvariant);
        static readonly Regex DateMyRx = new Regex(@"(?<![\d./\-])(?:(0?[1-9]|[12]\d|3[01])\s?[./\-]\s?)?(0?[1-9]|1[0-2])\s?[./\-]\s?(20[0-3]\d)(?!\d)", RegexOptions.CultureInvariant);
        static readonly Regex DateWeekRx = new Regex(@"(?<!\d)(20[0-3]\d)\s?(?:W|WK|Week)\s?([0-5]\d)(?!\d)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Runs on a token's Up form. "CN-0" must be followed by exactly five letters or digits and
        /// a hyphen, and group 1 captures those five characters.
        /// </summary>
        static readonly Regex DellPpid = new Regex(@"^CN-?0([0-9A-Z]{5})-", RegexOptions.CultureInvariant);

        /// <summary>
        /// Maps single-token maker words to display names. Keys are compared ordinally against each
        /// token's Up form, so they must be spelled as that form is. ParseWords uses only the first
        /// hit.
        /// </summary>
        static readonly Dictionary<string, string> Makers = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "LENOVO", "Lenovo" },
            { "THINKPAD", "Lenovo" },
            { "IDEAPAD", "Lenovo" },
            { "DELL", "Dell" },
            { "ALIENWARE", "Dell" },
            { "HEWLETT", "HP" },
            { "HEWLETT-PACKARD", "HP" },
            { "COMPAQ", "HP" },
            { "ASUS", "ASUS" },
            { "ASUSTEK", "ASUS" },
            { "ACER", "Acer" },
            { "APPLE", "Apple" },
            { "MACBOOK", "Apple" },
            { "SAMSUNG", "Samsung" },
            { "TOSHIBA", "Toshiba" },
            { "DYNABOOK", "Dynabook" },
            { "SONY", "Sony" },
            { "VAIO", "VAIO" },
            { "MSI", "MSI" },
            { "MICROSOFT", "Microsoft" },
            { "SURFACE", "Microsoft" },
            { "HUAWEI", "Huawei" },
            { "XIAOMI", "Xiaomi" },
            { "FUJITSU", "Fujitsu" },
            { "PANASONIC", "Panasonic" },
            { "GIGABYTE", "Gigabyte" },
            { "RAZER", "Razer" },
            { "GOOGLE", "Google" },
            { "MEDION", "Medion" },
            { "CLEVO", "Clevo" },
            { "GETAC", "Getac" },
            { "HONOR", "Honor" },
        };

        /// <summary>
        /// Maps cell or pack maker tokens to display names. ParseWords handles the three two-word
        /// maker names separately, before it looks up this table.
        /// </summary>
        static readonly Dictionary<string, string> PackMakers = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "SIMPLO", "Simplo" },
            { "SMP", "SMP" },
            { "SUNWODA", "Sunwoda" },
            { "CELXPERT", "Celxpert" },
            { "DYNAPACK", "Dynapack" },
            { "DESAY", "Desay" },
            { "LGC", "LG Chem" },
            { "SDI", "Samsung SDI" },
            { "ATL", "ATL" },
            { "SANYO", "Sanyo" },
            { "MURATA", "Murata" },
            { "BYD", "BYD" },
            { "COSLIGHT", "Coslight" },
            { "LISHEN", "Lishen" },
            { "SCUD", "SCUD" },
        };

        /// <summary>Words that show the OCR actually read a warning/field label (for result confidence).</summary>
        static readonly HashSet<string> Dictionary = new HashSet<string>(StringComparer.Ordinal)
        {
            "BATTERY", "RECHARGEABLE", "LITHIUM", "ION", "POLYMER", "PACK", "CAUTION", "WARNING", "DANGER",
            "MADE", "CHINA", "MODEL", "TYPE", "REPLACE", "ONLY", "USE", "WITH", "THE", "AND", "NOT", "DO",
            "FIRE", "DISPOSE", "HEAT", "PUNCTURE", "CRUSH", "DISASSEMBLE", "BURN", "BURNS", "RISK",
            "VOLTAGE", "CAPACITY", "RATED", "TYPICAL", "NOMINAL", "CELLS", "CELL", "CHARGE", "LIMITED",
            "RECYCLE", "APPROVED", "EXPLOSION", "LAPTOP", "NOTEBOOK", "COMPUTER", "DATE", "OF", "OR",
            "FOR", "BE", "MAY", "IF", "BY", "TO", "IN", "ABOVE", "BELOW", "WATER", "ACCORDING", "LOCAL",
            "REGULATIONS", "USED", "BATTERIES", "MIN", "TYP", "LI-ION", "LI-POLYMER", "PRODUCT", "ASSEMBLED",
            "SHORT", "CIRCUIT", "EXPOSE",
        };

        /// <summary>
        /// This pattern has no word boundary, so "typ", "typical" and "type" all count as a
        /// typical-value marker in RankOf.
        /// </summary>
        static readonly Regex TypRx = new Regex(@"typ", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// "min" must stand as a whole word, while "minimum" and "rated" match anywhere. RankOf
        /// compares the last match of this pattern with the last TypRx match.
        /// </summary>
        static readonly Regex MinRx = new Regex(@"\bmin\b|minimum|rated", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Holds one non-empty recognized word. The flags on it are shared state between
        /// FindLabelled and FindByShape.
        /// </summary>
        sealed class Tok
        {
            public OcrWordBox Word;
            public string Raw;
            /// <summary>
            /// Up is the cleaned form of Raw with trailing ':' and '.' removed. All keyword and
            /// table lookups use it.
            /// </summary>
            public string Up;
            /// <summary>
            /// Set for keyword, separator and value tokens consumed by FindLabelled. FindByShape
            /// skips these tokens.
            /// </summary>
            public bool Used;
            /// <summary>
            /// Marks serial-type values, which never become part-number candidates.
            /// </summary>
            public bool Serial;
        }

        /// <summary>Structure-based parsing of the recognized OCR words.</summary>
        public static LabelInfo Parse(IList<OcrLineBox> lines)
        {
            var info = new LabelInfo();
            if (lines == null)
            {
                // A null input yields an empty LabelInfo with no candidates and a zero score.
                return info;
            }

            // One token list per recognised line.
            var toks = new List<List<Tok>>();
            foreach (OcrLineBox row in lines)
            {
                var cur = new List<Tok>();
                foreach (OcrWordBox w in row.Words)
                {
                    // Null or blank words are dropped here, so indexes within a row only step over
                    // real tokens.
                    string raw = (w.Text ?? "").Trim();
                    if (raw.Length != 0)
                    {
                        cur.Add(new Tok { Word = w, Raw = raw, Up = PartNumbers.Clean(raw).TrimEnd(':', '.') });
                    }
                }
                // Even an empty row is added. This keeps toks[r] aligned with lines[r], which
                // ParseSpecs depends on.
                toks.Add(cur);
            }

            // Median word height sets the expectation for how big a real part number should print.
            double medianH = toks.SelectMany(r => r).Where(t => t.Raw.Length >= 2).Select(t => (double)t.Word.Box.Height)
                .OrderBy(h => h).ToList() is var hs && hs.Count > 0 ? hs[hs.Count / 2] : 1;

            // Candidates are keyed by normalized text, so different spellings of one number merge
            // into a single entry.
            var cands = new Dictionary<string, PnCandidate>(StringComparer.Ordinal);
            // Must run before FindByShape. The Used and Serial flags it sets are what keep
            // labelled values and serial numbers out of the free-form pass.
            FindLabelled(toks, cands, medianH);
            FindByShape(toks, cands, medianH);
            // Sorted by score, highest first. Equal scores are ordered by text so the list order
            // is stable.
            info.Candidates.AddRange(cands.Values.OrderByDescending(c => c.Score).ThenBy(c => c.Text, StringComparer.Ordinal));

            ParseSpecs(lines, toks, info);
            ParseWords(toks, info);
            ParseDate(lines, info);
            // Runs after all parsing because it derives values from Volts, Mah and Wh.
            Derive(info);

            // Example: a labelled, known-format part number scores 8 + 4. Printed volts and mAh
            // add 4 + 4, a calculated Wh adds 0, chemistry adds 2 and cells add 1. Ten dictionary
            // hits add 8 and fifty good words add 4, for a total of 35.
            double score = 0;
            PnCandidate pn = info.Best;
            if (pn != null) { score += pn.Source != null ? 8 : 3; }
            if (pn != null && pn.KnownFormat) { score += 4; }
            if (info.Volts != null) { score += 4; }
            if (info.Mah != null && !info.MahCalculated) { score += 4; }
            if (info.Wh != null && !info.WhCalculated) { score += 3; }
            if (info.Chemistry != null) { score += 2; }
            if (info.Cells != null) { score += 1; }
            // The dictionary and good-word terms are capped at 12 and 80, so long labels cannot
            // outweigh the structured findings.
            score += Math.Min(info.DictionaryHits, 12) * 0.8;
            int goodWords = toks.SelectMany(r => r).Count(t => GoodWord(t.Raw));
            info.WordCount = toks.Sum(r => r.Count);
            score += Math.Min(goodWords, 80) * 0.08;
            info.Score = score;
            return info;
        }

        static bool GoodWord(string w)
        {
            // A word needs at least three letters or digits, and they must be at least 70% of its
            // characters. A word with letters also needs a vowel or a digit. For example, "4400"
            // and "BATTERY" pass, while "XKP" and "W.H." fail.
            int alnum = w.Count(char.IsLetterOrDigit);
            if (alnum < 3 || alnum < w.Length * 0.7)
            {
                return false;
            }
            bool letter = w.Any(char.IsLetter);
            if (!letter)
            {
                return true;
            }
            return w.Any(c => "AEIOUaeiou".IndexOf(c) >= 0) || w.Any(char.IsDigit);
        }

        // ----- part-number candidate discovery -----

        static string Keyword(List<Tok> row, int i, out int consumed, out bool serial, out string glued)
        {
            // Returns the canonical label for the keyword at row[i], or null if there is none.
            // consumed is the number of tokens the keyword spans, serial flags serial-type labels,
            // and glued receives any value written after a colon in the same token.
            consumed = 1;
            serial = false;
            glued = null;
            string u = row[i].Up;
            string u1 = i + 1 < row.Count ? row[i + 1].Up : "";
            string u2 = i + 2 < row.Count ? row[i + 2].Up : "";

            int colon = row[i].Raw.IndexOf(':');
            // The colon must be neither the first nor the last character. For example,
            // "P/N:ABC123" is split, its head "P/N" is recognized by the recursive call, and glued
            // becomes "ABC123". The recursive call sees a one-token row, so only single-token
            // keywords are recognized in this glued form.
            if (colon > 0 && colon < row[i].Raw.Length - 1)
            {
                string headText = PartNumbers.Clean(row[i].Raw.Substring(0, colon));
                var head = new List<Tok> { new Tok { Up = headText, Raw = headText } };
                int c;
                bool s;
                string g;
                string kw = Keyword(head, 0, out c, out s, out g);
                if (kw != null)
                {
                    serial = s;
                    glued = row[i].Raw.Substring(colon + 1);
                    return kw;
                }
            }

            if (IsPn(u)) { return "P/N"; }
            // Handles a label split into two tokens, as in "P" followed by "/N".
            if (u == "P" && (u1 == "/N" || u1 == "N" || u1 == "/N:" || u1 == "|N")) { consumed = 2; return "P/N"; }
            if (u == "FRU" || u == "FRUP/N" || u == "FRUPN" || u == "FRUPIN")
            {
                // "FRU" consumes the next token only when that token is itself a P/N spelling.
                // Otherwise the next token stays available as the value.
                if (u == "FRU" && IsPn(u1)) { consumed = 2; }
                return "FRU P/N";
            }
            if (u == "SP/N" || u == "SPN" || u == "SPIN" || u == "S/PN" || u == "SP|N" || u == "SPLN" || u == "SP/N." || u == "SPIN:") { return "SP/N"; }
            if (u == "DP/N" || u == "DPN" || u == "DPIN" || u == "DP|N" || u == "DPLN") { return "DP/N"; }
            if (u == "PART#" || u == "PARTNO" || u == "PARTNUMBER" || u == "PART-NO") { return "Part No."; }
            if (u == "PART" && (u1 == "NO" || u1 == "N0" || u1 == "NUMBER" || u1 == "#" || u1 == "NUM" || u1 == "NR")) { consumed = 2; return "Part No."; }
            // Requires the next token to be a P/N spelling or value-like. It consumes two tokens
            // only in the P/N case, so a value right after "ASM" is still read as the value.
            if ((u == "ASM" || u == "ASSY") && (IsPn(u1) || IsValueLike(u1)))
            {
                if (IsPn(u1))
                {
                    consumed = 2;
                }
                return "ASM P/N";
            }
            if (u == "MODEL" || u == "MODELNO" || u == "MODEL#" || u == "MODE1" || u == "MODEI" || u == "MODEL.")
            {
                if (u1 == "NO" || u1 == "N0" || u1 == "NUMBER" || u1 == "NAME" || u1 == "#") { consumed = 2; }
                return "Model";
            }
            // "TYP" counts as a Type label only before a value-like token, which keeps it apart
            // from a "typ" qualifier next to a number.
            if (u == "TYPE" || (u == "TYP" && IsValueLike(u1))) { return "Type"; }
            if (u == "SPARE" || u == "SPARES")
            {
                if (u1 == "NO" || u1 == "PART" || IsPn(u1) || u1 == "#") { consumed = 2; }
                // "SPARE PART NO" or "SPARE PART #" spans three tokens, and this overrides the two
                // set on the line above.
                if (u1 == "PART" && (u2 == "NO" || u2 == "#")) { consumed = 3; }
                return "Spare";
            }
            if (u == "S/N" || u == "SN" || u == "SIN" || u == "S|N" || u == "SLN" || u == "SERIAL" || u == "SER" ||
                u == "SERIALNO" || u == "S/NO" || u == "CT" || u == "CT#" || u == "LOT" || u == "BATCH" ||
                u == "PPID" || u == "IMEI" || u == "BARCODE" || u == "S/N#")
            {
                if (u1 == "NO" || u1 == "NUMBER" || u1 == "#") { consumed = 2; }
                // Values after these labels are flagged Serial, and FindLabelled adds no candidate
                // for them.
                serial = true;
                return "S/N";
            }
            return null;
        }

        static bool IsPn(string u)
        {
            switch (u)
            {
                case "P/N": case "PN": case "PIN": case "P|N": case "PLN": case "P\\N": case "P/NO":
                case "PN#": case "P.N": case "P-N": case "P/N#": case "P/N.": case "P/IN": case "P/M":
                    return true;
                default:
                    return false;
            }
        }

        static bool IsValueLike(string u)
        {
            // Value-like means at least three characters, one of which is a digit.
            return u.Length >= 3 && PartNumbers.HasDigit(u);
        }

        static bool IsSeparator(string raw)
        {
            string t = raw.Trim();
            // The full-width colon is also trimmed at the value start.
            return t.Length > 0 && t.All(c => c == ':' || c == '#' || c == '-' || c == '=' || c == '.' || c == '：' || c == '|');
        }

        static void FindLabelled(List<List<Tok>> toks, Dictionary<string, PnCandidate> cands, double medianH)
        {
            // Scans every token for a keyword. When one is found, it reads the value that follows,
            // from the glued text, the same row, or the first token of the next row.
            for (int r = 0; r < toks.Count; r++)
            {
                List<Tok> row = toks[r];
                for (int i = 0; i < row.Count; i++)
                {
                    int consumed;
                    bool serial;
                    string glued;
                    string kw = Keyword(row, i, out consumed, out serial, out glued);
                    if (kw == null)
                    {
                        // Dell: a bare five-character part number after "DELL", or a PPID "CN-0XXXXX-...".
                        if (row[i].Up == "DELL" && i + 1 < row.Count &&
                            Regex.IsMatch(row[i + 1].Up, @"^0?[0-9A-Z]{5}$") && PartNumbers.Plausible(row[i + 1].Raw, false))
                        {
                            // Marks the five-character code after the maker word as Used, so
                            // FindByShape does not add it again without a source. The loop still
                            // visits that token next.
                            row[i + 1].Used = true;
                            Add(cands, row[i + 1].Raw, "Dell", new[] { row[i + 1].Word }, medianH);
                        }
                        Match ppid = DellPpid.Match(row[i].Up);
                        if (ppid.Success)
                        {
                            row[i].Used = true;
                            // The whole prefixed token is flagged Serial so it is never tried as a
                            // free-form number. Only its five-character group becomes a candidate,
                            // under DP/N.
                            row[i].Serial = true;
                            Add(cands, ppid.Groups[1].Value, "DP/N", new[] { row[i].Word }, medianH);
                        }
                        continue;
                    }

                    // All tokens the keyword spans are marked Used. The bound check covers a
                    // keyword run that ends the row.
                    for (int k = 0; k < consumed && i + k < row.Count; k++)
                    {
                        row[i + k].Used = true;
                    }
                    int kwIdx = i;
                    // Together with the loop's i++, this moves past the keyword tokens.
                    i += consumed - 1;

                    var used = new List<OcrWordBox>();
                    string candText = null;
                    if (!string.IsNullOrEmpty(glued) && glued.Trim().Length > 0)
                    {
                        // A value glued after the colon takes precedence, and its word box is the
                        // keyword token itself.
                        candText = glued;
                        used.Add(row[kwIdx].Word);
                    }
                    else
                    {
                        List<Tok> src = row;
                        int j = kwIdx + consumed;
                        // Separator tokens between the label and its value are skipped and marked
                        // Used.
                        while (j < src.Count && IsSeparator(src[j].Raw))
                        {
                            src[j].Used = true;
                            j++;
                        }
                        // A label at the end of a row takes its value from the first token of the
                        // next row. That token is marked Used, so FindByShape skips it.
                        if (j >= src.Count && r + 1 < toks.Count && toks[r + 1].Count > 0)
                        {
                            src = toks[r + 1];
                            j = 0;
                        }
                        if (j < src.Count)
                        {
                            var sb = new StringBuilder(src[j].Raw.Trim().TrimStart(':', '#', '=', '：'));
                            src[j].Used = true;
                            if (serial)
                            {
                                src[j].Serial = true;
                            }
                            used.Add(src[j].Word);
                            int extra = 0;
                            // Up to three more tokens are joined, but only across hyphens. A
                            // standalone "-" token also counts toward the three.
                            while (j + 1 < src.Count && extra++ < 3)
                            {
                                string prev = sb.ToString();
                                string nxt = src[j + 1].Raw.Trim();
                                bool hyphen = prev.EndsWith("-", StringComparison.Ordinal) || nxt.StartsWith("-", StringComparison.Ordinal);
                                if (!hyphen)
                                {
                                    break;
                                }
                                // A hyphen on its own ("704-0873" OCR'd as "704" "-" "0873") joins too.
                                if (nxt == "-" && j + 2 < src.Count)
                                {
                                    sb.Append('-');
                                    j++;
                                    src[j].Used = true;
                                    continue;
                                }
                                // A leading hyphen on the next token is dropped only when the text
                                // so far already ends in one. For example, "704-" plus "-0873"
                                // gives "704-0873", and "704" plus "-0873" also gives "704-0873".
                                sb.Append(nxt.TrimStart('-').Length >= nxt.Length || prev.EndsWith("-", StringComparison.Ordinal) ? nxt.TrimStart('-') : nxt);
                                j++;
                                src[j].Used = true;
                                if (serial)
                                {
                                    src[j].Serial = true;
                                }
                                used.Add(src[j].Word);
                            }
                            candText = sb.ToString();
                            if (ReferenceEquals(src, row))
                            {
                                // Only same-row values move i forward, so the value tokens just
                                // read are not examined as keywords.
                                i = Math.Max(i, j);
                            }
                        }
                    }

                    // Serial-type values stop here. The remaining values must pass the strict
                    // Plausible check, with the second argument true.
                    if (!serial && candText != null)
                    {
                        string cleanCandidate = PartNumbers.Clean(candText);
                        if (kw == "DP/N" && cleanCandidate.Length == 6 && cleanCandidate[0] == '0')
                        {
                            // For example, a DP/N value that cleans to "0X1Y2Z" becomes "X1Y2Z".
                            candText = cleanCandidate.Substring(1); // lost its CN- prefix
                        }
                        if (PartNumbers.Plausible(candText, true))
                        {
                            Add(cands, candText, kw, used, medianH);
                        }
                    }
                }
            }
        }

        static void FindByShape(List<List<Tok>> toks, Dictionary<string, PnCandidate> cands, double medianH)
        {
            // Every token not already consumed is tried as a part number with no source, so it
            // gets only the shape and size credit from Add.
            foreach (List<Tok> row in toks)
            {
                for (int i = 0; i < row.Count; i++)
                {
                    Tok t = row[i];
                    if (t.Used || t.Serial)
                    {
                        continue;
                    }
                    string raw = t.Raw;
                    var words = new List<OcrWordBox> { t.Word };
                    // The next token is joined only if it is unused and the hyphen sits on either
                    // side of the join. For example, "704-" and "0873" give "704-0873", and i then
                    // skips the second token.
                    if (i + 1 < row.Count && !row[i + 1].Used &&
                        (raw.EndsWith("-", StringComparison.Ordinal) || row[i + 1].Raw.StartsWith("-", StringComparison.Ordinal)))
                    {
                        string cand = raw.TrimEnd('-') + "-" + row[i + 1].Raw.TrimStart('-');
                        if (PartNumbers.Plausible(cand, false))
                        {
                            words.Add(row[i + 1].Word);
                            Add(cands, cand, null, words, medianH);
                            i++;
                            continue;
                        }
                    }
                    // Falls back to the single token when the joined text is not plausible or
                    // there is nothing to join.
                    if (PartNumbers.Plausible(raw, false))
                    {
                        Add(cands, raw, null, words, medianH);
                    }
                }
            }
        }

        /// <summary>
        /// The base score in Add comes from the keyword source. Free-form readings (null) get 0.
        /// </summary>
        static double SourceWeight(string source)
        {
            switch (source)
            {
                case "FRU P/N": return 60;
                case "P/N": return 55;
                case "Part No.": return 55;
                case "DP/N": return 52;
                case "SP/N": return 45;
                case "ASM P/N": return 42;
                case "Model": return 40;
                case "Type": return 38;
                case "Spare": return 30;
                case "Dell": return 30;
                default: return 0;
            }
        }

        static void Add(Dictionary<string, PnCandidate> cands, string raw, string source, IEnumerable<OcrWordBox> words, double medianH)
        {
            string maker;
            bool known;
            // Any out value from Readings is replaced by FormatWeight's out value below. reads[0]
            // is taken as the canonical text and the other readings become variants.
            List<string> reads = PartNumbers.Readings(raw, 6, out maker, out known);
            if (reads.Count == 0)
            {
                return;
            }
            string text = reads[0];                    // canonical form
            string n = PartNumbers.Norm(text);
            // Readings that normalize to fewer than three characters are discarded.
            if (n.Length < 3)
            {
                return;
            }
            // The visual form is the cleaned raw text with '|' read as 'I'. If it normalizes
            // differently from the canonical text, the reading costs 2 points.
            string visual = PartNumbers.Clean(raw).Replace('|', 'I');

            string noHy = text.Replace("-", "");

            // A known maker's real part number is unmistakable: credit it, whatever the label says.
            double score = SourceWeight(source);
            // Example: a P/N source (55) with format weight 1 gives 55 + 18 = 73. A word 1.5 times
            // the median height then adds 5, for 78.
            double fw = PartNumbers.FormatWeight(text, out maker);
            if (fw > 0)
            {
                score += 18 * fw;
            }
            else if (PartNumbers.HasLetter(noHy) && PartNumbers.HasDigit(noHy) && noHy.Length >= 6 && noHy.Length <= 12)
            {
                score += 6;
            }

            // Print size: a real part number is one of the biggest blocks of text on the label.
            var ws = words.Where(w => w != null).ToList();
            if (ws.Count > 0 && medianH > 0)
            {
                double rel = ws.Max(w => w.Box.Height) / medianH;
                // The height term is (rel - 1) × 10, clamped to -5 to +15. A word at 0.3 of the
                // median height gets -5, and one at 3 times the median gets +15.
                score += Math.Max(-5, Math.Min(15, (rel - 1) * 10));
            }

            // Free-form reading (no keyword): glyph noise shows as lowercase inside an all-caps run.
            if (source == null && raw.Any(ch => char.IsLower(ch) && ch != 'l'))
            {
                // Lowercase 'l' is exempt from this penalty.
                score -= 6;
            }
            if (source == null && noHy.Length > 12)
            {
                score -= 8;
            }
            // A reading that differs from what was visibly printed ranks a little lower.
            if (PartNumbers.Norm(visual) != n)
            {
                score -= 2;
            }

            PnCandidate ex;
            // Example of a repeat: the existing score is 60, and the second occurrence raises it
            // to 65. A new reading scoring 50 does not beat 65 - 5 = 60, so the existing entry
            // keeps its score, source and Raw, and only new word boxes are added.
            if (cands.TryGetValue(n, out ex))
            {
                ex.Occurrences += 1;
                // Repeated readings add a little, capped so they cannot compound without limit.
                if (ex.Occurrences <= 3)
                {
                    ex.Score += 5;
                }
                if (score > ex.Score - 5 * Math.Min(2, ex.Occurrences - 1))
                {
                    // A better reading replaces the score with its own plus the capped repeat
                    // bonus, which is at most 10. Text, Variants and KnownFormat stay as set by
                    // the first reading.
                    ex.Score = score + 5 * Math.Min(2, ex.Occurrences - 1);
                    // Never let a free-form reading of the same text replace the labelled source.
                    if (source != null)
                    {
                        ex.Source = source;
                    }
                    ex.Raw = raw.Trim();
                }
                foreach (OcrWordBox w in ws)
                {
                    if (!ex.Words.Contains(w))
                    {
                        ex.Words.Add(w);
                    }
                }
            }
            else
            {
                var cand = new PnCandidate
                {
                    Text = text,
                    Raw = raw.Trim(),
                    Source = source,
                    Score = score,
                    FormatMaker = maker,
                    KnownFormat = fw > 0,
                    Occurrences = 1,
                };
                // Variants are the other readings in their returned order, without duplicates.
                foreach (string rv in reads.Skip(1))
                {
                    if (!cand.Variants.Contains(rv))
                    {
                        cand.Variants.Add(rv);
                    }
                }
                if (visual != text && PartNumbers.Plausible(visual, true) && !cand.Variants.Contains(visual))
                {
                    // A plausible visual form that differs from the canonical text goes first in
                    // the variant list.
                    cand.Variants.Insert(0, visual);
                }
                cand.Words.AddRange(ws);
                cands[n] = cand;
            }
        }

        // ----- battery specifications ------

        static void ParseSpecs(IList<OcrLineBox> lines, List<List<Tok>> toks, LabelInfo info)
        {
            // Values are gathered from all lines first and then chosen once by Pick, so a repeated
            // value on several lines adds weight.
            var volts = new List<Found>();
            var mah = new List<Found>();
            var wh = new List<Found>();

            for (int r = 0; r < lines.Count; r++)
            {
                // toks[r] exists for every r because Parse adds one list per line, empty ones
                // included.
                List<Tok> row = toks[r];
                // offsets records where each token starts in the space-joined text, so a regex
                // match can be mapped back to word boxes. For example, "14.8" and "V" give "14.8
                // V" with offsets 0 and 5, and a match over 0 to 6 picks both words.
                var offsets = new List<int>();
                var sb = new StringBuilder();
                foreach (Tok t in row)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(' ');
                    }
                    offsets.Add(sb.Length);
                    // Normalize maps one character to one character, so the length of a normalized
                    // token equals the length of its raw text.
                    sb.Append(Normalize(t.Raw));
                }
                string text = sb.ToString();
                Func<Match, List<OcrWordBox>> ws = (Match m) =>
                {
                    var o = new List<OcrWordBox>();
                    for (int k = 0; k < row.Count; k++)
                    {
                        int s = offsets[k];
                        int e = s + Normalize(row[k].Raw).Length;
                        if (e > m.Index && s < m.Index + m.Length)
                        {
                            o.Add(row[k].Word);
                        }
                    }
                    return o;
                };

                foreach (Match m in VoltRx.Matches(text))
                {
                    string num = m.Groups[1].Value.Replace(" ", "") + (m.Groups[2].Success ? "." + m.Groups[2].Value : "");
                    double v;
                    // Only 3 to 26 V is kept. The decimal is rebuilt with '.', so "14,8V" parses
                    // as 14.8.
                    if (double.TryParse(num, NumberStyles.Float, C, out v) && v >= 3 && v <= 26)
                    {
                        string before = text.Substring(0, m.Index).ToLowerInvariant();
                        int rank = 1;
                        // The qualifier is searched anywhere earlier on the line, and charge or
                        // limit words take priority over nominal words.
                        if (Regex.IsMatch(before, @"charg|limit|max|cut"))
                        {
                            rank = 2;
                        }
                        else if (Regex.IsMatch(before, @"nominal|rated|voltage|typ"))
                        {
                            rank = 0;
                        }
                        volts.Add(new Found(v, rank, ws(m)));
                    }
                }
                foreach (Match m in MahRx.Matches(text))
                {
                    string digits = m.Groups[1].Value;
                    // A thousands separator is removed, so both "4,400" and "4.400" become 4400.
                    // The value is then kept only within 500 to 20000.
                    if (Regex.IsMatch(digits, @"^\d{1,2}[.,]\d{3}$"))
                    {
                        digits = digits.Replace(",", "").Replace(".", "");
                    }
                    int v;
                    if (int.TryParse(digits, NumberStyles.Integer, C, out v) && v >= 500 && v <= 20000)
                    {
                        mah.Add(new Found(v, RankOf(text, m), ws(m)));
                    }
                }
                foreach (Match m in AhRx.Matches(text))
                {
                    double ah;
                    if (double.TryParse(m.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, C, out ah) && ah >= 0.5 && ah <= 20)
                    {
                        // Amp-hours become mAh, so 4.4 Ah gives 4400.
                        mah.Add(new Found(Math.Round(ah * 1000), RankOf(text, m), ws(m)));
                    }
                }
                foreach (Match m in WhRx.Matches(text))
                {
                    string num = m.Groups[1].Value.Replace(" ", "").Replace(',', '.');
                    double v;
                    if (double.TryParse(num, NumberStyles.Float, C, out v) && v >= 5 && v <= 250)
                    {
                        wh.Add(new Found(v, RankOf(text, m), ws(m)));
                    }
                }
                // The first line with a cell designation sets Series, Parallel and Cells, and
                // later lines are skipped for it.
                if (info.Cells == null)
                {
                    Match m = IecRx.Match(text);
                    if (m.Success)
                    {
                        int s = int.Parse(m.Groups[1].Value, C);
                        int pa = m.Groups[5].Success ? int.Parse(m.Groups[5].Value, C) : 1;
                        info.Series = s;
                        info.Parallel = pa;
                        info.Cells = s * pa;
                        // The code is stored without spaces, with '|' and 'l' turned into 'I'. A
                        // '1' in second position is also replaced, so "31CP6/59/80" becomes
                        // "3ICP6/59/80".
                        info.CellCode = Regex.Replace(m.Value, @"\s", "").Replace('|', 'I').Replace('l', 'I');
                        if (info.CellCode.Length > 1 && info.CellCode[1] == '1')
                        {
                            info.CellCode = info.CellCode[0] + "I" + info.CellCode.Substring(2);
                        }
                    }
                }
                // Skipped once the designation above has set Series. For example, "3S2P" gives 6
                // cells, and "4SIP" is read as 4S1P.
                if (info.Series == null)
                {
                    Match m = SpRx.Match(text);
                    if (m.Success)
                    {
                        int s = int.Parse(m.Groups[1].Value, C);
                        char pc = m.Groups[2].Value[0];
                        int pa = char.IsDigit(pc) ? (pc - '0') : 1;
                        info.Series = s;
                        info.Parallel = pa;
                        info.Cells = s * pa;
                        info.CellCode = s + "S" + pa + "P";
                    }
                }
                // The plain cell-count phrase is used only when neither code set Cells, and only
                // counts of 1 to 16 are kept.
                if (info.Cells == null)
                {
                    Match m = CellsRx.Match(text);
                    int c;
                    if (m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.Integer, C, out c) && c >= 1 && c <= 16)
                    {
                        info.Cells = c;
                    }
                }
            }

            Found volt = Pick(volts, false);
            if (volt != null)
            {
                info.Volts = volt.Value;
                info.VoltWords.AddRange(volt.Words);
                // The charge voltage is the earliest rank-2 value above the chosen voltage. For
                // example, 11.4 V nominal and a 13.2 V charge limit give Volts 11.4 and
                // ChargeVolts 13.2.
                Found hi = volts.FirstOrDefault(f => f.Rank == 2 && f.Value > volt.Value);
                if (hi != null)
                {
                    info.ChargeVolts = hi.Value;
                }
            }
            Found capacity = Pick(mah, true);
            if (capacity != null)
            {
                info.Mah = (int)capacity.Value;
                info.CapacityWords.AddRange(capacity.Words);
                // The minimum is the largest other reading below the chosen value and above 85% of
                // it. For example, 4400 typical with 4200 rated gives MahMin 4200, since 4200 is
                // above 3740.
                Found low = mah.Where(f => f.Value < capacity.Value && f.Value > capacity.Value * 0.85)
                    .OrderByDescending(f => f.Value).FirstOrDefault();
                if (low != null)
                {
                    info.MahMin = (int)low.Value;
                }
            }
            Found energy = Pick(wh, true);
            // A Wh figure that contradicts V x mAh is likely an OCR slip; prefer one that agrees.
            if (energy != null && info.Volts != null && info.Mah != null)
            {
                // Volts is at least 3 and Mah at least 500 here, so the divisor is positive.
                // Example: 11.4 V × 4400 mAh gives 50.16 Wh expected. A picked 80 Wh is off by
                // 59%, so a reading between about 46.1 and 54.2, such as 50, replaces it.
                double expected = info.Volts.Value * info.Mah.Value / 1000.0;
                if (Math.Abs(energy.Value - expected) / expected > 0.15)
                {
                    Found agree = wh.Where(f => Math.Abs(f.Value - expected) / expected <= 0.08)
                                    .OrderBy(f => Math.Abs(f.Value - expected)).FirstOrDefault();
                    if (agree != null)
                    {
                        energy = agree;
                    }
                }
            }
            if (energy != null)
            {
                info.Wh = energy.Value;
                info.CapacityWords.AddRange(energy.Words);
                Found low = wh.Where(f => f.Value < energy.Value && f.Value > energy.Value * 0.85)
                    .OrderByDescending(f => f.Value).FirstOrDefault();
                if (low != null)
                {
                    info.WhMin = low.Value;
                }
            }
        }

        static int RankOf(string text, Match m)
        {
            // Checks up to ten characters after the match first. With "4400mAh (typ) 4200mAh
            // (min)", the first value gets rank 0 and the second gets rank 2. Without a qualifier
            // there, the nearest qualifier before the match on the same line decides, and with
            // none the rank is 1.
            string after = text.Substring(m.Index + m.Length, Math.Min(10, text.Length - m.Index - m.Length));
            if (Regex.IsMatch(after, @"^\W{0,2}\(?typ", RegexOptions.IgnoreCase))
            {
                return 0;
            }
            if (Regex.IsMatch(after, @"^\W{0,2}\(?(min|rated)", RegexOptions.IgnoreCase))
            {
                return 2;
            }
            string before = text.Substring(0, m.Index);
            Match t = TypRx.Matches(before).Cast<Match>().LastOrDefault();
            Match n = MinRx.Matches(before).Cast<Match>().LastOrDefault();
            if (t == null && n == null)
            {
                return 1;
            }
            // When both qualifiers appear before the match, the one closer to the match wins.
            if (n == null || (t != null && t.Index > n.Index))
            {
                return 0;
            }
            return 2;
        }

        sealed class Found
        {
            public double Value;
            public int Rank;            // 0 = typical, 1 = unlabelled, 2 = minimum / rated
            public List<OcrWordBox> Words;

            /// <summary>
            /// Words holds the word boxes that overlapped the matched text.
            /// </summary>
            public Found(double v, int r, List<OcrWordBox> w) { Value = v; Rank = r; Words = w; }
        }

        static Found Pick(List<Found> list, bool preferLarger)
        {
            if (list.Count == 0)
            {
                return null;
            }
            // Only the best rank group is considered, so rank-2 readings win only when no typical
            // or unlabelled reading exists.
            int bestRank = list.Min(f => f.Rank == 2 ? 3 : f.Rank);
            var group = list.Where(f => (f.Rank == 2 ? 3 : f.Rank) == bestRank);
            // Repeated agreement wins; ties go to the printed height, then the value.
            return group.GroupBy(f => Math.Round(f.Value, 2))
                .OrderByDescending(g => g.Count())
                .ThenByDescending(g => g.Max(f => f.Words.Count > 0 ? Math.Round(f.Words.Max(w => w.Box.Height) / 4d) : 0))
                .ThenByDescending(g => preferLarger ? g.Key : -g.Key)
                .Select(g => g.First()).First();
        }

        static string Normalize(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                // Dash variants become '-', and the full-width colon and comma become their ASCII
                // forms, so the spec patterns can match them.
                switch (c)
                {
                    case '‐':
                    case '‑':
                    case '‒':
                    case '–':
                    case '—':
                    case '−':
                        sb.Append('-');
                        break;
                    case '：':
                        sb.Append(':');
                        break;
                    case '，':
                        sb.Append(',');
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        // ----- dictionary words, chemistry, manufacturers -----

        static void ParseWords(List<List<Tok>> toks, LabelInfo info)
        {
            // Rows are joined with " \n ", three non-word characters. This exceeds the \W{0,2}
            // gaps in the chemistry patterns, so words at the end of one row and the start of the
            // next are not read as one phrase.
            string flat = string.Join(" \n ", toks.Select(r => string.Join(" ", r.Select(t => t.Raw).ToArray())).ToArray());
            if (PolymerRx.IsMatch(flat))
            {
                info.Chemistry = "Li-polymer";
            }
            else if (IonRx.IsMatch(flat))
            {
                info.Chemistry = "Li-ion";
            }

            int hits = 0;
            foreach (List<Tok> row in toks)
            {
                for (int i = 0; i < row.Count; i++)
                {
                    string u = row[i].Up;
                    string u1 = i + 1 < row.Count ? row[i + 1].Up : "";
                    // Every token occurrence counts, so repeated words each add a hit.
                    if (Dictionary.Contains(u))
                    {
                        hits++;
                    }
                    // A two-word maker name sets PackMaker only if it is still unset. Its first
                    // word then skips the Makers lookup, and when its second token is reached
                    // PackMaker is already set.
                    if (u == "SAMSUNG" && u1 == "SDI") { if (info.PackMaker == null) { info.PackMaker = "Samsung SDI"; } }
                    else if (u == "LG" && u1 == "CHEM") { if (info.PackMaker == null) { info.PackMaker = "LG Chem"; } }
                    else if (u == "SONY" && u1 == "ENERGY") { if (info.PackMaker == null) { info.PackMaker = "Sony Energy"; } }
                    else
                    {
                        string v;
                        if (info.Maker == null && Makers.TryGetValue(u, out v))
                        {
                            info.Maker = v;
                        }
                        else if (info.Maker == null && (row[i].Raw == "HP" || row[i].Raw == "hp"))
                        {
                            info.Maker = "HP";
                        }
                        else if (info.Maker == null && row[i].Raw == "LG")
                        {
                            info.Maker = "LG";
                        }
                        if (info.PackMaker == null && PackMakers.TryGetValue(u, out v))
                        {
                            info.PackMaker = v;
                        }
                    }
                }
            }
            info.DictionaryHits = hits;
        }

        static void ParseDate(IList<OcrLineBox> lines, LabelInfo info)
        {
            // Stops at the first line whose key yields a date. A key line without a date lets the
            // scan go on to later lines.
            for (int r = 0; r < lines.Count && info.Date == null; r++)
            {
                string t = lines[r].Text;
                Match m = DateKeyRx.Match(t);
                if (!m.Success)
                {
                    continue;
                }
                // A key at the end of a line usually puts its date on the next line.
                string after = t.Substring(m.Index + m.Length);
                // For example, a "Production" line followed by "2021/3/15" reads " 2021/3/15" and
                // gives "2021-03-15".
                if (after.Trim().Length < 4 && r + 1 < lines.Count)
                {
                    after = after + " " + lines[r + 1].Text;
                }
                // Year-month comes first, then year-week, then day-month-year. Only the first of
                // these that matches is used.
                Match d = DateYmRx.Match(after);
                if (d.Success)
                {
                    info.Date = d.Groups[1].Value + "-" + d.Groups[2].Value.PadLeft(2, '0') + (d.Groups[3].Success ? "-" + d.Groups[3].Value.PadLeft(2, '0') : "");
                    continue;
                }
                d = DateWeekRx.Match(after);
                if (d.Success)
                {
                    // "2021W07" becomes "2021, week 7".
                    info.Date = d.Groups[1].Value + ", week " + int.Parse(d.Groups[2].Value, C);
                    continue;
                }
                d = DateMyRx.Match(after);
                if (d.Success)
                {
                    // The day-month-year text is kept as printed, only with spaces removed, so "15
                    // . 03.2021" becomes "15.03.2021".
                    info.Date = Regex.Replace(d.Value.Trim(), @"\s", "");
                }
            }
        }

        // ----- derived values -----

        static void Derive(LabelInfo info)
        {
            if (info.Volts != null && info.Mah != null && info.Wh != null)
            {
                double calc = info.Volts.Value * info.Mah.Value / 1000.0;
                // The computed energy is compared with both Wh and WhMin, and the closer one is
                // used. For example, 11.4 V × 4400 mAh gives 50.16. A printed 56 Wh differs by
                // 10.4% and passes, while 62 Wh differs by 19% and is flagged.
                double delta = Math.Min(Math.Abs(calc - info.Wh.Value), Math.Abs(calc - (info.WhMin ?? info.Wh.Value))) / info.Wh.Value;
                if (delta > 0.12)
                {
                    info.Inconsistent = true;
                }
            }
            else if (info.Volts != null && info.Mah != null)
            {
                // Energy is rounded to 0.1 Wh, so 50.16 gives 50.2.
                info.Wh = Math.Round(info.Volts.Value * info.Mah.Value / 1000.0, 1);
                info.WhCalculated = true;
            }
            else if (info.Volts != null && info.Wh != null)
            {
                // Capacity is rounded to the nearest 10 mAh. For example, 56 Wh at 11.4 V gives
                // 4912.3, which becomes 4910.
                info.Mah = (int)Math.Round(info.Wh.Value * 1000 / info.Volts.Value / 10) * 10;
                info.MahCalculated = true;
            }

            // Runs only when no cell code set Series, and it leaves Parallel unset.
            if (info.Series == null && info.Volts != null)
            {
                // A nominal cell voltage between 3.55 V and 3.95 V gives the series count.
                double total = info.Volts.Value;
                for (int s = 1; s <= 6; s++)
                {
                    // For example, 11.4 V gives 3.8 per cell at s = 3, and 14.8 V gives 3.7 at s =
                    // 4. Within 1 to 6 the ranges for different counts do not overlap, so at most
                    // one count fits.
                    double perCell = total / s;
                    if (perCell >= 3.55 && perCell <= 3.95)
                    {
                        info.Series = s;
                        return;
                    }
                }
            }
        }
    }
}
