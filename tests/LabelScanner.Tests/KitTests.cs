/*
 * Lays out three cards of fixed height in an 800 by 600 window and checks the rows that result.
 * The two cards of span 6 sit side by side with equal widths and the height of the taller one. The
 * card of span 12 starts the next row and runs from the left edge of the first to the right edge
 * of the second.
 */
using System.Drawing;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.LabelScanner.Tests
{
    public class KitTests
    {
        /// <summary>
        /// Its height ignores the width it is measured at, so the row heights can be checked
        /// against known numbers: 100 and 140 give a row of 140.
        /// </summary>
        private sealed class Card : CardBase
        {
            private readonly int height;

            public Card(Theme t, int span, int height) : base(t)
            {
                Span = span;
                this.height = height;
            }

            public override int MeasureHeight(int width) { return height; }
        }

        private sealed class Window : AppWindow
        {
            public readonly Card Half1, Half2, Wide;

            public Window() : base(MarkStyle.Label)
            {
                InitialSize = new Size(800, 600);
                Half1 = new Card(T, 6, 100);
                Half2 = new Card(T, 6, 140);
                Wide = new Card(T, 12, 50);
                // The test checks positions straight after construction, without showing the
                // window.
                ShowCards(true, Half1, Half2, Wide);
            }
        }

        [Fact]
        public void TwoHalfCardsShareARowAndAFullCardTakesTheNext()
        {
            using (var w = new Window())
            {
                Assert.Equal(w.Half1.Top, w.Half2.Top);
                Assert.True(w.Half1.Right < w.Half2.Left);
                Assert.Equal(w.Half1.Width, w.Half2.Width);
                // The row is as tall as its tallest card.
                Assert.Equal(140, w.Half1.Height);
                Assert.Equal(140, w.Half2.Height);
                Assert.True(w.Wide.Top > w.Half2.Bottom);
                Assert.Equal(w.Half1.Left, w.Wide.Left);
                Assert.Equal(w.Half2.Right, w.Wide.Right);
                Assert.Equal(50, w.Wide.Height);
            }
        }
    }
}
