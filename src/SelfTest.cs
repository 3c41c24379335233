using System;
using LanmeLio.Kit;

namespace LanmeLio.LabelScanner
{
    /// <summary>
    /// "--self-test": draws the three sample labels, reads each with the app's OCR and checks the
    /// part number it finds, printing one line per sample and a summary.
    /// </summary>
    internal static class SelfTest
    {
        public static bool Handles(string[] args) { return KitProgram.HasFlag(args, "--self-test"); }

        /// <summary>
        /// Exit code 0 when all three samples read right, 1 when any reads wrong, 2 when there is
        /// no OCR to read with.
        /// </summary>
        public static int Run(string[] args)
        {
            int right = 0;
            for (int i = 0; i < 3; i++)
            {
                DemoSample s = DemoLabels.Create(i);
                ScanOutcome o;
                using (s.Image) o = OcrScanner.Scan(s.Image, null);
                if (o.Display != null) o.Display.Dispose();
                if (o.OcrMissing)
                {
                    Console.WriteLine("Self-test can't run: " + o.OcrMessage);
                    return 2;
                }
                LabelInfo l = o.Label;
                string read = l.Best != null ? l.Best.Text : "no part number";
                bool ok = l.Best != null && PartNumbers.Norm(l.Best.Text) == PartNumbers.Norm(s.PartNumber);
                if (ok) right++;
                Console.WriteLine("Sample " + (i + 1) + " (" + s.Name + "): read " + read +
                    (ok ? " - right" : " - WRONG, expected " + s.PartNumber) +
                    "; " + (l.Volts.HasValue ? N.Volts(l.Volts.Value) : "no V") +
                    ", " + (l.Mah.HasValue ? N.Mah(l.Mah.Value) : "no mAh") +
                    ", " + (l.Wh.HasValue ? N.Wh(l.Wh.Value) : "no Wh") +
                    ", " + (l.Chemistry ?? "no chemistry") + ", date " + (l.Date ?? "-") +
                    "; turned " + o.Rotation + "°, " + o.Millis + " ms");
            }
            Console.WriteLine("Self-test: " + right + " of 3 samples read right.");
            return right == 3 ? 0 : 1;
        }
    }
}
