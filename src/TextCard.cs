using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.LabelScanner
{
    /// <summary>Summary line with an optional, selectable dump of the extracted text.</summary>
    internal sealed class TextCard : CardBase
    {
        private readonly FlatButton toggle;
        private string summary;
        /// <summary>
        /// Never null: Set replaces a null sequence with an empty list.
        /// </summary>
        private List<string> lines = new List<string>();
        private bool expanded;

        public TextCard(Theme t) : base(t)
        {
            Title = "Recognized text";
            toggle = new FlatButton(t, "Show text", ButtonKind.Secondary, MoreGlyphs.ChevronDown);
            toggle.Compact = true;
            toggle.Click += delegate { SetExpanded(!expanded); };
            AddButton(toggle);
        }

        public void Set(string newSummary, IEnumerable<string> newLines, bool expand)
        {
            summary = newSummary;
            // ToList takes a copy, so later changes to the caller's sequence do not reach the
            // card.
            lines = (newLines ?? Enumerable.Empty<string>()).ToList();
            expanded = expand;
            UpdateToggle();
            Invalidate();
        }

        /// <summary>
        /// Empty string when there are no lines.
        /// </summary>
        public string AllText { get { return string.Join(Environment.NewLine, lines.ToArray()); } }

        public void SetExpanded(bool value)
        {
            expanded = value;
            UpdateToggle();
            Invalidate();
            // The card grows; ask the window to lay out again.
            AppWindow owner = FindForm() as AppWindow;
            if (owner != null) owner.Relayout();
        }

        private void UpdateToggle()
        {
            toggle.Glyph = expanded ? MoreGlyphs.ChevronUp : MoreGlyphs.ChevronDown;
            toggle.SetText(expanded ? "Hide text" : "Show text");
            // With no lines there is nothing to show, so the toggle is hidden whatever expanded
            // says.
            toggle.Visible = lines.Count > 0;
            LayoutChildren();
        }

        protected override void LayoutChildren()
        {
            if (toggle == null) return;
            toggle.SetTheme(T);
            toggle.Location = new Point(Width - Pad - toggle.Width, Math.Max(T.S(6), Pad - T.S(8)));
        }

        /// <summary>
        /// Must match the paint loop: each line is at least one Body line tall so empty lines still
        /// take a row, and 40 is kept for the number column.
        /// </summary>
        private int LinesHeight(int inner)
        {
            int h = 0;
            foreach (string line in lines)
                h += Math.Max(Ui.Measure("Ag", T.Body).Height, Ui.WrappedHeight(line, T.Body, inner - T.S(40))) + T.S(4);
            return h;
        }

        public override int MeasureHeight(int width)
        {
            int inner = Math.Max(T.S(100), width - Pad * 2);
            int h = Pad + TitleHeight + Ui.WrappedHeight(summary, T.Small, inner);
            if (expanded && lines.Count > 0)
                h += T.S(12) + LinesHeight(inner) + T.S(8);
            return h + Pad;
        }

        protected override void PaintContent(Graphics g)
        {
            int inner = Width - Pad * 2;
            int y = Pad + TitleHeight;

            int h = Ui.WrappedHeight(summary, T.Small, inner);
            Ui.Wrapped(g, summary, T.Small, Palette.Muted, new Rectangle(Pad, y, inner, h));
            y += h;

            // Expanded with no lines draws only the summary, as MeasureHeight assumes.
            if (!expanded || lines.Count == 0) return;

            // Copyable dump in a well, with a line number column for reference.
            y += T.S(12);
            int wellH = LinesHeight(inner) + T.S(8);
            Ui.Fill(g, Palette.Page, new RectangleF(Pad, y, inner, wellH), T.F(8));
            y += T.S(4);

            for (int i = 0; i < lines.Count; i++)
            {
                int lh = Math.Max(Ui.Measure("Ag", T.Body).Height, Ui.WrappedHeight(lines[i], T.Body, inner - T.S(40)));
                string number = (i + 1).ToString();
                Size numberSize = Ui.Measure(number, T.Small);
                // Numbers are right-aligned to Pad + 26, ending just before the text column at Pad
                // + 36.
                Ui.TextAt(g, number, T.Small, Palette.Faint, Pad + T.S(26) - numberSize.Width, y + T.S(2));
                Ui.Wrapped(g, lines[i], T.Body, Palette.Text, new Rectangle(Pad + T.S(36), y, inner - T.S(40), lh));
                y += lh + T.S(4);
            }
        }
    }
}
