using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Windows.Media.Ocr;
using LanmeLio.Kit;

namespace LanmeLio.LabelScanner
{
    // ------------------------------------------------------------------ data model

    /// <summary>One word (or the closest thing to one) that OCR anchored to a place in the photo.</summary>
    internal sealed class OcrWordBox {
        public string Text { get; set; }
        public RectangleF Box { get; set; }   // pixels, in the measured image
        public int Line { get; set; }         // which text line it sits on
    }

    /// <summary>A run of words OCR read as one line of the label.</summary>
    internal sealed class OcrLineBox {
        public OcrLineBox() { Words = new List<OcrWordBox>(); }
        public List<OcrWordBox> Words { get; private set; }
        public string Text { get { return string.Join(" ", Words.Select(w => w.Text).ToArray()); } }
    }

    /// <summary>One read of the label number — possibly OCR's reading, possibly corrected.</summary>
    internal sealed class PnCandidate {
        public PnCandidate() { Variants = new List<string>(); Words = new List<OcrWordBox>(); }
        public string Text { get; set; }        // the chosen reading (normalised)
        public string Raw { get; set; }         // exactly what OCR read, if it was corrected
        public string Source { get; set; }      // which maker's shape it matches, if one does
        public double Score { get; set; }
        public string FormatMaker { get; set; } // maker the shape belongs to, even when unknown
        public bool KnownFormat { get; set; }   // matched a shape in the knowledge base
        public List<string> Variants { get; private set; }
        public List<OcrWordBox> Words { get; private set; }
        public int Occurrences { get; set; }
        /// <summary>
        /// Corrected compares normalised forms, so a change that Norm erases does not count as a
        /// correction.
        /// </summary>
        public bool Corrected { get { return Raw != null && PartNumbers.Norm(Raw) != PartNumbers.Norm(Text); } }
    }

    /// <summary>Everything the label said, decoded.</summary>
    internal sealed class LabelInfo {
        public LabelInfo() { Candidates = new List<PnCandidate>(); VoltWords = new List<OcrWordBox>(); CapacityWords = new List<OcrWordBox>(); }
        public List<PnCandidate> Candidates { get; private set; }
        public PnCandidate Best { get { return Candidates.Count > 0 ? Candidates[0] : null; } }

        public double? Volts { get; set; }
        public double? ChargeVolts { get; set; }
        public int? Mah { get; set; }
        public int? MahMin { get; set; }     // lowest capacity a range claims
        public bool MahCalculated { get; set; }  // derived from Wh, not read off the label
        public double? Wh { get; set; }
        public double? WhMin { get; set; }
        public bool WhCalculated { get; set; }
        public int? Cells { get; set; }
        public int? Series { get; set; }
        public int? Parallel { get; set; }
        public string CellCode { get; set; }     // e.g. "22700"
        public string Chemistry { get; set; }    // e.g. "LFP"
        public string Maker { get; set; }        // maker the label names
        public string PackMaker { get; set; }    // maker of the pack
        public string Date { get; set; }
        public bool Inconsistent { get; set; }   // volts / mAh / Wh don't add up

        /// <summary>Word the voltage was read from, so the result can point at it.</summary>
        public List<OcrWordBox> VoltWords { get; private set; }
        public List<OcrWordBox> CapacityWords { get; private set; }

        public int WordCount { get; set; }
        public int DictionaryHits { get; set; }

        /// <summary>How good this reading looks; passes are ranked by it (see Scan).</summary>
        public double Score { get; set; }

        public string MakerHint { get { return Maker ?? (Best != null ? Best.FormatMaker : null); } }
        public bool HasSpecs { get { return Volts.HasValue || Mah.HasValue || Wh.HasValue; } }
    }

    /// <summary>One pass of OCR — the photo as-is, turned, or contrast-boosted.</summary>
    internal sealed class OcrPass {
        public OcrPass() { Lines = new List<OcrLineBox>(); }
        public int Rotation { get; set; }     // degrees the working photo was turned (0/90/180/270)
        public bool Enhanced { get; set; }
        public bool Inverted { get; set; }
        public List<OcrLineBox> Lines { get; private set; }
        public double TextAngle { get; set; } // angle OCR reported, degrees
        public LabelInfo Label { get; set; }
        public long Millis { get; set; }

        public IEnumerable<OcrWordBox> AllWords { get { return Lines.SelectMany(l => l.Words); } }
        public string Text { get { return string.Join("\n", Lines.Select(l => l.Text).ToArray()); } }
    }

    /// <summary>One scan of the photo: the reading and what was done with the photo to get it.</summary>
    internal sealed class ScanOutcome {
        public ScanOutcome() { Passes = new List<OcrPass>(); }
        /// <summary>The photo as the user should see it, upright, memory-capped.</summary>
        public Bitmap Display { get; set; }
        /// <summary>Multiply OCR pixel coordinates by this to get coordinates on Display.</summary>
        public float DisplayScale { get; set; }
        /// <summary>The pass whose geometry the boxes refer to (Display already includes its rotation).</summary>
        public OcrPass Best { get; set; }
        public List<OcrPass> Passes { get; private set; }
        public LabelInfo Label { get; set; }
        public int Rotation { get { return Best != null ? Best.Rotation : 0; } }
        public string Language { get; set; }
        public bool OcrMissing { get; set; }
        public string OcrMessage { get; set; }
        public long Millis { get; set; }
        /// <summary>Where the photo came from.</summary>
        public string Origin { get; set; }
        /// <summary>Set when the photo is one of the kit's demo samples.</summary>
        public DemoSample Sample { get; set; }
    }

    // ------------------------------------------------------------------ display helpers

    internal static class N {
        /// <summary>
        /// The invariant culture keeps a '.' decimal point whatever the user's locale.
        /// </summary>
        public static readonly CultureInfo C = CultureInfo.InvariantCulture;
        public static string Num(double v) { return v.ToString("0.##", C); }
        /// <summary>
        /// Volts always show at least one decimal, for example 12 gives "12.0 V".
        /// </summary>
        public static string Volts(double v) { return v.ToString("0.0#", C) + " V"; }
        /// <summary>
        /// Energy of 100 Wh or more drops decimals, for example 150.4 gives "150 Wh". Below that,
        /// up to two decimals are kept, for example 98.76 gives "98.76 Wh".
        /// </summary>
        public static string Wh(double v) { return (v >= 100 ? v.ToString("0", C) : v.ToString("0.##", C)) + " Wh"; }
        public static string Mah(int v) { return v.ToString("0", C) + " mAh"; }
    }

    // ------------------------------------------------------------------ OCR front end

    /// <summary>Thrown when the machine has no usable Windows OCR language.</summary>
    internal sealed class OcrUnavailableException : Exception {
        public OcrUnavailableException(string message) : base(message) { }
    }

    internal static class OcrScanner {
        static readonly object Gate = new object();
        static OcrEngine engine;
        static string language;
        static string unavailable;
        static bool tried;
        /// <summary>For testing: pretend OCR has nowhere to run.</summary>
        public static bool Disabled { get; set; }

        // OCR is tuned for body text; label print is small and dense, so the photo is sized into this band.
        const int TargetMin = 1800;
        const int TargetMax = 3000;

        public static string Language(out string reason) { Engine(out reason); return language; }

        static OcrEngine Engine(out string reason) {
            lock (Gate) {
                // Disabled is only consulted before the first lookup. Setting it afterwards has no
                // effect.
                if (!tried && Disabled) {
                    tried = true;
                    unavailable = "Windows text recognition (OCR) isn't installed for any of your"
                                + " languages. Add English in Settings › Time & Language › Language"
                                + " — Windows installs its text recognition with it — then try again.";
                }
                // The first lookup is final for the process, including a failure. Later calls
                // return the cached engine or reason without retrying.
                if (tried) { reason = unavailable; return engine; }
                tried = true;
                try {
                    // The order of preference is en-US, then any English recognizer, then whatever
                    // the user's profile languages offer.
                    var en = new Windows.Globalization.Language("en-US");
                    if (OcrEngine.IsLanguageSupported(en)) engine = OcrEngine.TryCreateFromLanguage(en);
                    if (engine == null)
                        foreach (var l in OcrEngine.AvailableRecognizerLanguages)
                            if (l.LanguageTag.StartsWith("en", StringComparison.OrdinalIgnoreCase)) {
                                engine = OcrEngine.TryCreateFromLanguage(l); break;
                            }
                    if (engine == null) engine = OcrEngine.TryCreateFromUserProfileLanguages();
                    if (engine != null) language = engine.RecognizerLanguage.LanguageTag;
                    else unavailable = "Windows text recognition (OCR) isn't installed for any of your"
                                + " languages. Add English in Settings › Time & Language › Language"
                                + " — Windows installs its text recognition with it — then try again.";
                } catch (Exception ex) {
                    unavailable = "Windows text recognition (OCR) isn't available on this PC ("
                                + ex.GetType().Name + "). It needs Windows 10 or later.";
                    KitLog(ex);
                }
                reason = unavailable;
                return engine;
            }
        }

        static void KitLog(Exception ex) {
            // Failures while logging are swallowed, so logging cannot replace the error being
            // reported.
            try { KitProgram.LogError(ex); } catch (Exception) { }
        }

        /// <summary>One pass. <paramref name="bmp"/> is already turned and (optionally) enhanced.</summary>
        public static OcrPass Recognize(Bitmap bmp, int rotation, bool enhanced, bool inverted) {
            string miss;
            var eng = Engine(out miss);
            // Recognize throws rather than returning an empty pass. Scan checks the engine first,
            // so it never reaches this throw.
            if (eng == null) throw new OcrUnavailableException(miss);
            var sw = Stopwatch.StartNew();
            OcrResult result;
            lock (Gate) {   // OcrEngine reentrancy is not guaranteed; serialise all calls
                using (var sb = WinRt.ToSoftwareBitmap(bmp))
                    result = WinRt.Wait(eng.RecognizeAsync(sb), 60000);
            }

            var pass = new OcrPass {
                Rotation = rotation, Enhanced = enhanced, Inverted = inverted,
                Millis = sw.ElapsedMilliseconds
            };
            // When OCR reports no angle, TextAngle stays 0.
            if (result.TextAngle != null) pass.TextAngle = result.TextAngle.Value;

            int li = 0;
            foreach (var line in result.Lines) {
                var lb = new OcrLineBox();
                foreach (var w in line.Words) {
                    var r = w.BoundingRect;
                    lb.Words.Add(new OcrWordBox {
                        Text = w.Text,
                        Box = new RectangleF((float)r.X, (float)r.Y, (float)r.Width, (float)r.Height),
                        Line = li
                    });
                }
                // Lines with no words are dropped and do not use up an index, so Line always
                // matches a position in pass.Lines.
                if (lb.Words.Count > 0) { pass.Lines.Add(lb); li++; }
            }
            pass.Label = LabelParser.Parse(pass.Lines);
            return pass;
        }

        /// <summary>True when a reading is good enough to stop trying other angles.</summary>
        static bool Strong(OcrPass p) {
            var l = p.Label;
            // Strong requires an anchored part number, a voltage, a capacity or energy, and at
            // least two dictionary hits.
            return l.Best != null && (l.Best.Source != null || l.Best.KnownFormat)
                && l.Volts != null && (l.Mah != null || l.Wh != null) && l.DictionaryHits >= 2;
        }

        /// <summary>
        /// Read the label. Tries the photo as-is first and only turns, re-reads and contrast-boosts
        /// when the first read falls well short.
        /// </summary>
        public static ScanOutcome Scan(Bitmap photo, Action<string> progress) {
            var sw = Stopwatch.StartNew();
            var outcome = new ScanOutcome();
            string miss;
            var eng = Engine(out miss);
            outcome.Language = language;

            // Keep the working size within the target band and within what OCR accepts.
            int ocrMax = 10000;
            // If the limit cannot be queried, 10000 stands.
            try { ocrMax = (int)Math.Min(10000u, OcrEngine.MaxImageDimension); } catch (Exception) { }
            int native = Math.Max(photo.Width, photo.Height);
            double ocrScale = 1;
            // Upscaling is capped at 3×. A 500 px photo becomes 1500 px, still below TargetMin.
            if (native < TargetMin) ocrScale = Math.Min(3.0, TargetMin / (double)native);
            else if (native > TargetMax) ocrScale = TargetMax / (double)native;
            // The OCR size limit is applied last, so it overrides both ends of the target band.
            if (native * ocrScale > ocrMax) ocrScale = ocrMax / (double)native;

            if (eng == null) {
                outcome.OcrMissing = true;
                outcome.OcrMessage = miss;
                // Still produce something to look at.
                outcome.Label = new LabelInfo();
                // Without OCR the photo is still shown upright as given. The scale is computed as
                // though OCR had run.
                SetDisplay(outcome, photo, 0, ocrScale);
                outcome.Millis = sw.ElapsedMilliseconds;
                return outcome;
            }

            // Scale the photo here, once.
            Bitmap work = Math.Abs(ocrScale - 1) < 0.01 ? new Bitmap(photo) : Imaging.Resize(photo, ocrScale);
            try {
            OcrPass Attempt(int rot, bool enhanced) {
                if (progress != null) progress(enhanced ? "Reading again with extra contrast…"
                    : rot == 0 ? "Reading the label…" : "Trying the photo turned " + rot + "°…");
                using (var turned = Imaging.Rotated(work, rot)) {
                    // Plain passes are never inverted. Only Enhance decides inversion.
                    if (!enhanced) return Recognize(turned, rot, false, false);
                    bool inv;
                    using (var boosted = Imaging.Enhance(turned, out inv))
                        return Recognize(boosted, rot, true, inv);
                }
            }

            var passes = outcome.Passes;
            var first = Attempt(0, false);
            passes.Add(first);
            if (!Strong(first)) {
                foreach (var rot in new[] { 90, 270, 180 }) {
                    var p = Attempt(rot, false);
                    passes.Add(p);
                    // Stop turning early only when a turn reads strongly and beats the upright
                    // read by more than 6. Otherwise all three turns are tried.
                    if (Strong(p) && p.Label.Score > first.Label.Score + 6) break;
                }
            }

            // Boost the best-looking angle once more.
            var bestRot = passes.OrderByDescending(p => p.Label.Score).First().Rotation;
            var boostedPass = Attempt(bestRot, true);
            passes.Add(boostedPass);

            if (passes.Max(p => p.Label.Score) < 9d) {
                // Still weak — try the remaining right-angle turns with contrast too.
                foreach (var rot in new[] { 0, 90, 180, 270 })
                    if (rot != bestRot) passes.Add(Attempt(rot, true));
            }

            // On equal scores the plain read wins over the contrast-boosted one.
            var best = passes.OrderByDescending(p => p.Label.Score)
                             .ThenBy(p => p.Enhanced ? 1 : 0)
                             .First();
            outcome.Best = best;
            // Only passes at the winning turn are merged, because word boxes are in that turn's
            // coordinates and Display is turned to match. Merge fills the best pass's own
            // LabelInfo in place, so outcome.Label and best.Label are the same object.
            outcome.Label = Merge(best, passes.Where(p => p != best && p.Rotation == best.Rotation));
            SetDisplay(outcome, photo, best.Rotation, ocrScale);
            } finally { if (work != null) work.Dispose(); }
            outcome.Millis = sw.ElapsedMilliseconds;
            return outcome;
        }

        static void SetDisplay(ScanOutcome outcome, Bitmap photo, int rotation, double ocrScale) {
            using (var turned = Imaging.Rotated(photo, rotation)) {
                int big = Math.Max(turned.Width, turned.Height);
                // Display's longest side is capped at 1600 px. Smaller photos are copied unscaled.
                double shrink = Math.Min(1.0, 1600 / (double)big);
                outcome.Display = shrink < 0.999 ? Imaging.Resize(turned, shrink)
                                                 : new Bitmap(turned);
                // This maps OCR pixels to Display pixels. For a 4000 px photo, OCR works at 0.75
                // (3000 px) and Display at 0.4 (1600 px), so the factor is 0.533. Turning by right
                // angles keeps the longest side, so one factor serves every rotation.
                outcome.DisplayScale = (float)(shrink / ocrScale);
            }
        }

        /// <summary>
        /// Combine the passes. The pass that scored best supplies the geometry; the other passes of
        /// the same turn are only allowed to fill in what that one missed.
        /// </summary>
        static LabelInfo Merge(OcrPass best, IEnumerable<OcrPass> others) {
            var info = best.Label;
            foreach (var s in others) {
                var o = s.Label;
                if (info.Volts == null && o.Volts != null) {
                    info.Volts = o.Volts; info.ChargeVolts = o.ChargeVolts;
                    info.VoltWords.AddRange(o.VoltWords);
                }
                // A value read from the label replaces a derived one, but a derived value never
                // replaces anything. Capacity words accumulate from every pass that supplies one.
                if ((info.Mah == null || info.MahCalculated) && o.Mah != null && !o.MahCalculated) {
                    info.Mah = o.Mah; info.MahCalculated = false; info.MahMin = o.MahMin;
                    info.CapacityWords.AddRange(o.CapacityWords);
                }
                if ((info.Wh == null || info.WhCalculated) && o.Wh != null && !o.WhCalculated) {
                    info.Wh = o.Wh; info.WhCalculated = false; info.WhMin = o.WhMin;
                    info.CapacityWords.AddRange(o.CapacityWords);
                }
                if (info.Cells == null && o.Cells != null) {
                    info.Cells = o.Cells; info.Series = o.Series; info.Parallel = o.Parallel; info.CellCode = o.CellCode;
                }
                if (info.Chemistry == null) info.Chemistry = o.Chemistry;
                if (info.Maker == null) info.Maker = o.Maker;
                if (info.PackMaker == null) info.PackMaker = o.PackMaker;
                if (info.Date == null) info.Date = o.Date;

                // Pool the part numbers the other pass read. One seen again gains ground; a new one is
                // only added when a known format anchors it.
                foreach (var c in o.Candidates) {
                    var key = PartNumbers.Norm(c.Text);
                    var existing = info.Candidates.FirstOrDefault(x => PartNumbers.Norm(x.Text) == key);
                    if (existing != null) {
                        // Each other pass that read the same normalised number adds 3. A number
                        // only another pass saw enters 4 below its own score, and only when a
                        // maker's shape or known format backs it.
                        existing.Score += 3;
                        foreach (var v in c.Variants) if (!existing.Variants.Contains(v) && v != existing.Text) existing.Variants.Add(v);
                        if (existing.Source == null && c.Source != null) existing.Source = c.Source;
                    } else if (c.Source != null || c.KnownFormat) {
                        var add = new PnCandidate { Text = c.Text, Raw = c.Raw, Source = c.Source,
                                                   Score = c.Score - 4, FormatMaker = c.FormatMaker,
                                                   KnownFormat = c.KnownFormat, Occurrences = c.Occurrences };
                        add.Variants.AddRange(c.Variants);
                        add.Words.AddRange(c.Words);
                        info.Candidates.Add(add);
                    }
                }
            }
            // Scores changed above, so re-rank. Best is Candidates[0]. The sort is stable, so ties
            // keep their earlier order.
            var ranked = info.Candidates.OrderByDescending(c => c.Score).ToList();
            info.Candidates.Clear();
            info.Candidates.AddRange(ranked);

            // Wh is computed only from a capacity that was read off the label, never from a
            // derived one. This keeps the two derivations from feeding each other.
            if (info.Volts != null && info.Mah != null && (info.Wh == null || info.WhCalculated) && !info.MahCalculated) {
                // For example, 14.4 V × 2600 mAh / 1000 = 37.44, which is stored as 37.4 Wh.
                info.Wh = Math.Round(info.Volts.Value * info.Mah.Value / 1000.0, 1);
                info.WhCalculated = true;
            }
            if (info.Volts != null && info.Wh != null && info.Mah == null) {
                // Derive mAh from Wh and volts, rounded to the nearest 10. For example, 48 Wh at
                // 10.8 V gives 4444.4, which becomes 4440 mAh. This runs after the Wh step, so it
                // only fires when no mAh exists at all.
                info.Mah = (int)Math.Round(info.Wh.Value * 1000 / info.Volts.Value / 10) * 10;
                info.MahCalculated = true;
            }
            return info;
        }
    }
}
