/*
 * Checks that a window started with no arguments shows the start card and the three guide cards in
 * order, but no label or photo card. Also checks that an option takes its last value and that
 * flags match regardless of case. All walks a control tree and is shared with LookupTests.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;
using LanmeLio.LabelScanner;
using Xunit;

public class StartTests
{
    [Fact]
    public void TheWindowOpensOnTheStartView()
    {
        AppInfo.Init("LanmeLio Battery Label Scanner", "label", "1.0");
        using (var window = new MainWindow(new string[0]))
        {
            window.Show();
            Application.DoEvents();
            var cards = All(window).OfType<CardBase>().Where(c => c.Visible).ToList();
            Assert.Contains(cards, c => c is StartCard);
            Assert.Equal(new[] { "For a sharp scan", "Battery safety", "More for your battery" },
                cards.Where(c => c.Title != null && c.Title.Length > 0 && !(c is StartCard)).Select(c => c.Title).Take(3));
            Assert.DoesNotContain(cards, c => c is LabelCard || c is PhotoCard);
            window.Close();
        }
    }

    [Fact]
    public void OptionsTakeTheLastValueAndFlagsIgnoreCase()
    {
        var args = new[] { "--open", "a.jpg", "--DEMO", "--open", "b.jpg", "--sample" };
        Assert.Equal("b.jpg", KitProgram.Option(args, "--open"));
        // The last --sample has no value after it, so it gives null.
        Assert.Null(KitProgram.Option(args, "--sample"));
        Assert.Null(KitProgram.Option(args, "--site"));
        Assert.True(KitProgram.HasFlag(args, "--demo"));
        Assert.False(KitProgram.HasFlag(args, "--offline"));
    }

    /// <summary>
    /// Walks depth-first, yielding each control before its children.
    /// </summary>
    internal static IEnumerable<Control> All(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (var d in All(c)) yield return d;
        }
    }
}
