/*
 * Checks, for each of three demo labels, that OCR reads back the label's part number and that the
 * bundled answers alone give an exact match, with no request made to the site.
 */
using LanmeLio.LabelScanner;
using Xunit;

public class DemoTests
{
    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    public void SampleReadsItsPartNumberAndMatchesFromBundledAnswers(int index)
    {
        DemoSample sample = DemoLabels.Create(index);
        ScanOutcome scan;
        using (sample.Image) scan = OcrScanner.Scan(sample.Image, null);
        scan.Display.Dispose();
        Assert.False(scan.OcrMissing, scan.OcrMessage);
        Assert.Equal(PartNumbers.Norm(sample.PartNumber), PartNumbers.Norm(scan.Label.Best.Text));

        // Bundled is static, so it stays set for the tests that run after this one.
        LabelLookup.Bundled = DemoLabels.LoadBundled();
        LookupOutcome found = LabelLookup.Find(scan.Label, null, true);
        Assert.Equal(MatchKind.Exact, found.Kind);
        Assert.Equal(0, found.Requests);
        Assert.True(found.FromSample);
    }
}
