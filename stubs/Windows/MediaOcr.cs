// Stands in for Windows: the Windows.Media.Ocr part of the Windows Runtime, which only Windows has.
// The text recognition is handed on to tesseract (Debian's tesseract-ocr package), with its
// English data.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr
{
    public sealed class OcrEngine
    {
        // Tesseract's language codes and the tags Windows gives them.
        private static readonly Dictionary<string, string> Tags = new Dictionary<string, string> { { "eng", "en-US" } };

        private static readonly Lazy<IReadOnlyList<Language>> Installed = new Lazy<IReadOnlyList<Language>>(ListLanguages);

        private OcrEngine(Language language) { RecognizerLanguage = language; }

        public Language RecognizerLanguage { get; private set; }

        /// <summary>The longest side an image may have.</summary>
        public static uint MaxImageDimension { get { return 10000; } }

        /// <summary>
        /// The languages tesseract has data for, as `tesseract --list-langs` names them: "eng" is
        /// en-US. Without tesseract the list is empty.
        /// </summary>
        public static IReadOnlyList<Language> AvailableRecognizerLanguages { get { return Installed.Value; } }

        public static bool IsLanguageSupported(Language language)
        {
            return AvailableRecognizerLanguages.Any(l => string.Equals(l.LanguageTag, language.LanguageTag, StringComparison.OrdinalIgnoreCase));
        }

        public static OcrEngine TryCreateFromLanguage(Language language)
        {
            return IsLanguageSupported(language) ? new OcrEngine(language) : null;
        }

        /// <summary>The user's language here is the current UI culture, for example en-US.</summary>
        public static OcrEngine TryCreateFromUserProfileLanguages()
        {
            return TryCreateFromLanguage(new Language(CultureInfo.CurrentUICulture.Name));
        }

        /// <summary>
        /// Writes the bitmap to a temporary PNG and reads tesseract's TSV for it: one row a word,
        /// with its block, paragraph and line numbers and its box in pixels.
        /// </summary>
        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            var px = bitmap.Pixels; var w = bitmap.Width; var h = bitmap.Height;
            return AsyncOperation<OcrResult>.Run(() =>
            {
                var png = Path.Combine(Path.GetTempPath(), "ocr-" + Guid.NewGuid().ToString("N") + ".png");
                try
                {
                    using (var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
                    {
                        var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                        for (var y = 0; y < h; y++) Marshal.Copy(px, y * w * 4, data.Scan0 + y * data.Stride, w * 4);
                        bmp.UnlockBits(data);
                        bmp.Save(png, ImageFormat.Png);
                    }
                    return Parse(Tesseract("\"" + png + "\" stdout -l eng tsv"));
                }
                finally { File.Delete(png); }
            });
        }

        /// <summary>Runs tesseract and gives what it wrote; a failing run throws with its message.</summary>
        private static string Tesseract(string arguments)
        {
            var start = new ProcessStartInfo("tesseract", arguments)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using (var p = Process.Start(start))
            {
                var error = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException("tesseract failed: " + error.Result.Trim());
                return output;
            }
        }

        private static IReadOnlyList<Language> ListLanguages()
        {
            string list;
            try { list = Tesseract("--list-langs"); }
            catch (Win32Exception) { return new Language[0]; }
            // The first line is a heading, "List of available languages in ...".
            return list.Split('\n').Skip(1).Select(l => l.Trim())
                .Where(Tags.ContainsKey).Select(l => new Language(Tags[l])).ToList();
        }

        /// <summary>
        /// Word rows have level 5; their columns are level, page, block, paragraph, line, word,
        /// left, top, width, height, confidence and text. Words that share block, paragraph and
        /// line make one OcrLine, in the order tesseract read them.
        /// </summary>
        private static OcrResult Parse(string tsv)
        {
            var lines = new List<OcrLine>();
            List<OcrWord> words = null;
            string key = null;
            foreach (var row in tsv.Split('\n').Select(r => r.TrimEnd('\r').Split('\t')))
            {
                if (row.Length < 12 || row[0] != "5" || row[11].Trim().Length == 0) continue;
                var lineKey = row[2] + "." + row[3] + "." + row[4];
                if (lineKey != key) { words = new List<OcrWord>(); lines.Add(new OcrLine(words)); key = lineKey; }
                Func<int, double> n = i => double.Parse(row[i], CultureInfo.InvariantCulture);
                words.Add(new OcrWord(row[11].Trim(), new Rect(n(6), n(7), n(8), n(9))));
            }
            return new OcrResult(lines);
        }
    }

    /// <summary>TextAngle stays null: tesseract's TSV reports no angle.</summary>
    public sealed class OcrResult
    {
        internal OcrResult(IReadOnlyList<OcrLine> lines) { Lines = lines; }

        public double? TextAngle { get; private set; }
        public IReadOnlyList<OcrLine> Lines { get; private set; }
    }

    public sealed class OcrLine
    {
        internal OcrLine(IReadOnlyList<OcrWord> words) { Words = words; }

        public IReadOnlyList<OcrWord> Words { get; private set; }
    }

    public sealed class OcrWord
    {
        internal OcrWord(string text, Rect box) { Text = text; BoundingRect = box; }

        public string Text { get; private set; }
        public Rect BoundingRect { get; private set; }
    }
}
