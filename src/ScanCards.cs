/*
 * Three WinForms cards built on CardBase make up a battery-label scanning screen. StartCard is a
 * dashed drop zone with four action buttons. PhotoCard draws the captured image with the
 * recognised word boxes outlined, and tints them by role. LabelCard holds an editable part number,
 * up to three alternative numbers as links, and key/value rows. In each card, MeasureHeight,
 * LayoutChildren and PaintContent walk the same stack of vertical offsets, so a change to one must
 * be mirrored in the others. Callers push state through setters such as Highlight, Set,
 * SetHighlights and SetNote, which lay out again and/or invalidate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.LabelScanner
{
    /// <summary>The start screen – one dashed drop zone that invites a photo.</summary>
    internal sealed class StartCard : CardBase
    {
        /// <summary>
        /// The three strings are measured with WrappedHeight at the same TextWidth in both
        /// MeasureHeight and PaintContent, so the reserved height and the painted height agree.
        /// </summary>
        private const string Heading = "Drop a photo of the battery label here";
        private const string Sub =
            "…or open a photo, paste one with Ctrl+V, or take it with your phone. The app reads the part number and specs and finds the matching batteries.";
        private const string Formats =
            "JPG, PNG, BMP, GIF, TIFF, WebP, and HEIC if Windows can open it. The photo stays on this PC.";

        /// <summary>
        /// The buttons are created once in the constructor; LayoutChildren places them, and the
        /// card paints the text above and below them.
        /// </summary>
        private readonly FlatButton open, phone, paste, sample;
        private bool highlight;

        /// <summary>
        /// Any callback may be null; Make checks it at click time, so a null action leaves a button
        /// that does nothing.
        /// </summary>
        public StartCard(Theme t, Action onOpen, Action onPhone, Action onPaste, Action onSample)
            : base(t)
        {
            open = Make("Open photo", ButtonKind.Primary, MoreGlyphs.OpenFile, onOpen);
            phone = Make("From phone", ButtonKind.Secondary, MoreGlyphs.Phone, onPhone);
            paste = Make("Paste", ButtonKind.Secondary, MoreGlyphs.Paste, onPaste);
            sample = Make("Show a sample", ButtonKind.Link, Glyphs.Play, onSample);
        }

        private FlatButton Make(string text, ButtonKind kind, string glyph, Action a)
        {
            var b = new FlatButton(T, text, kind, glyph);
            b.Click += delegate { if (a != null) a(); };
            AddButton(b);
            return b;
        }

        /// <summary>
        /// Setting the current value returns early. A real change lays out again, because each
        /// button's background follows the band colour, and then repaints the band.
        /// </summary>
        public bool Highlight
        {
            get { return highlight; }
            set
            {
                if (highlight == value) return;
                highlight = value;
                LayoutChildren();
                Invalidate();
            }
        }

        /// <summary>
        /// The text column is width minus four Pads, clamped between T.S(200) and T.S(640); Max is
        /// applied last, so a very narrow card still gets T.S(200).
        /// </summary>
        private int TextWidth(int width) { return Math.Max(T.S(200), Math.Min(T.S(640), width - Pad * 4)); }
        /// <summary>
        /// Four button widths plus the three T.S(8) gaps between them, giving the width of a single
        /// row.
        /// </summary>
        private int ButtonsWidth { get { return open.Width + phone.Width + paste.Width + sample.Width + T.S(8) * 3; } }
        /// <summary>
        /// When the single row is wider than the space inside the band, the buttons split into
        /// open+phone over paste+sample, and the stack grows by one button height plus T.S(8).
        /// </summary>
        private bool TwoRows(int width) { return ButtonsWidth > width - Pad * 4; }

        /// <summary>
        /// Heights stacked top to bottom: Pad, a T.S(28) gap, the T.S(64) camera slot, T.S(16),
        /// heading, T.S(6), sub-text, T.S(20), one or two button rows, T.S(16), formats line,
        /// T.S(28), Pad.
        /// </summary>
        public override int MeasureHeight(int width)
        {
            int tw = TextWidth(width);
            return Pad + T.S(28) + T.S(64) + T.S(16)
                + Ui.WrappedHeight(Heading, T.AppTitle, tw)
                + T.S(6) + Ui.WrappedHeight(Sub, T.Body, tw)
                + T.S(20) + open.Height + (TwoRows(width) ? open.Height + T.S(8) : 0)
                + T.S(16) + Ui.WrappedHeight(Formats, T.Small, tw)
                + T.S(28) + Pad;
        }

        protected override void LayoutChildren()
        {
            // This can run before the constructor has made all four buttons; sample is made last,
            // so a non-null sample means every button exists.
            if (sample == null) return;
            foreach (var b in new[] { open, phone, paste, sample })
            {
                b.SetTheme(T);
                // Buttons take the band's fill colour so they blend into the zone, including while
                // it is highlighted.
                b.BackColor = highlight ? Palette.GreenSoft : ZoneColor;
            }
            int tw = TextWidth(Width);
            // Repeats the top of MeasureHeight's stack to find where the button rows start.
            int y = Pad + T.S(28) + T.S(64) + T.S(16)
                + Ui.WrappedHeight(Heading, T.AppTitle, tw)
                + T.S(6) + Ui.WrappedHeight(Sub, T.Body, tw) + T.S(20);
            if (!TwoRows(Width))
            {
                // Centres the single row by starting at half the leftover width.
                int x = (Width - ButtonsWidth) / 2;
                foreach (var b in new[] { open, phone, paste, sample })
                {
                    b.Location = new Point(x, y);
                    x += b.Width + T.S(8);
                }
            }
            else
            {
                // In two rows, each row is centred on its own width, so the rows can start at
                // different x.
                var row1 = open.Width + phone.Width + T.S(8);
                open.Location = new Point((Width - row1) / 2, y);
                phone.Location = new Point(open.Right + T.S(8), y);
                var row2 = paste.Width + sample.Width + T.S(8);
                y += open.Height + T.S(8);
                paste.Location = new Point((Width - row2) / 2, y);
                sample.Location = new Point(paste.Right + T.S(8), y);
            }
        }

        protected override void PaintContent(Graphics g)
        {
            // The band is inset by Pad and shifted half a pixel so the dashed outline lands on
            // pixel centres.
            var band = new RectangleF(Pad + 0.5f, Pad + 0.5f, Width - Pad * 2 - 1, Height - Pad * 2 - 1);
            Ui.Fill(g, highlight ? Palette.GreenSoft : ZoneColor, band, T.F(12));
            using (var pen = new Pen(highlight ? Palette.Green : Palette.Line(Tone.Info),
                                     Math.Max(1.2f, T.F(1.6))))
            using (var p = Ui.Rounded(band, T.F(12)))
            {
                pen.DashStyle = DashStyle.Dash;
                g.DrawPath(pen, p);
            }

            int tw = TextWidth(Width);
            int x = (Width - tw) / 2;
            int y = Pad + T.S(28);

            // A camera dot draws the eye before any label is read.
            float r = T.F(32);
            Ui.Dot(g, highlight ? Palette.Green : Palette.GreenSoft,
                               Width / 2f, y + r, r);
            // The icon font may be missing, in which case only the dot is drawn; otherwise the
            // glyph is centred on the dot's centre at y + r and nudged down by T.F(1).
            var cam = IconFonts.Get(T, 30);
            if (cam != null)
            {
                var sz = Ui.Measure(MoreGlyphs.Photo, cam);
                Ui.TextAt(g, MoreGlyphs.Photo, cam,
                    highlight ? Color.White : Palette.GreenDark,
                    (int)(Width / 2f - sz.Width / 2f), (int)(y + r - sz.Height / 2f + T.F(1)));
            }
            // Skips the T.S(64) slot reserved for the dot, whose diameter is 2 × T.F(32), plus the
            // T.S(16) gap.
            y += T.S(64) + T.S(16);

            int hh = Ui.WrappedHeight(Heading, T.AppTitle, tw);
            Ui.Text(g, Heading, T.AppTitle, Palette.Text,
                new Rectangle(x, y, tw, hh), TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
            y += hh + T.S(6);
            int sh = Ui.WrappedHeight(Sub, T.Body, tw);
            Ui.Text(g, Sub, T.Body, Palette.Muted, new Rectangle(x, y, tw, sh),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            // Jumps over the button rows, which are child controls placed by LayoutChildren, using
            // the same arithmetic as MeasureHeight.
            y += sh + T.S(20) + open.Height + (TwoRows(Width) ? open.Height + T.S(8) : 0) + T.S(16);
            int fh = Ui.WrappedHeight(Formats, T.Small, tw);
            Ui.Text(g, Formats, T.Small, Palette.Faint, new Rectangle(x, y, tw, fh),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
        }

        private static readonly Color ZoneColor = Color.FromArgb(251, 252, 254);
    }

    /// <summary>The captured photo with the recognised words outlined.</summary>
    internal sealed class PhotoCard : CardBase
    {
        /// <summary>
        /// The card owns this bitmap: Set disposes the previous one unless it is the same instance,
        /// and Dispose frees the current one.
        /// </summary>
        private Bitmap image;
        /// <summary>
        /// Multiplier from word-box coordinates to the display bitmap's pixels; PaintContent
        /// combines it with its own fit factor.
        /// </summary>
        private float scale = 1f;
        private List<OcrWordBox> words = new List<OcrWordBox>();
        /// <summary>
        /// Words found in any of the three role sets skip the plain outline pass and are drawn
        /// tinted by Highlight instead; membership relies on OcrWordBox equality.
        /// </summary>
        private HashSet<OcrWordBox> pn = new HashSet<OcrWordBox>();
        private HashSet<OcrWordBox> volts = new HashSet<OcrWordBox>();
        private HashSet<OcrWordBox> capacity = new HashSet<OcrWordBox>();

        public PhotoCard(Theme t) : base(t)
        {
            Title = "Photo";
            Span = 6;
        }

        /// <summary>
        /// Null sequences become empty collections. The card takes ownership of display, and note
        /// becomes the title note.
        /// </summary>
        public void Set(Bitmap display, float displayScale, IEnumerable<OcrWordBox> all,
                        IEnumerable<OcrWordBox> pnWords, IEnumerable<OcrWordBox> voltWords,
                        IEnumerable<OcrWordBox> capWords, string note)
        {
            // The reference check stops the card from disposing the very bitmap it is being
            // handed.
            if (image != null && !ReferenceEquals(image, display)) image.Dispose();
            image = display;
            scale = displayScale;
            words = (all ?? Enumerable.Empty<OcrWordBox>()).ToList();
            pn = new HashSet<OcrWordBox>(pnWords ?? Enumerable.Empty<OcrWordBox>());
            volts = new HashSet<OcrWordBox>(voltWords ?? Enumerable.Empty<OcrWordBox>());
            capacity = new HashSet<OcrWordBox>(capWords ?? Enumerable.Empty<OcrWordBox>());
            TitleNote = note;
            Invalidate();
        }

        /// <summary>
        /// Replaces only the part-number set; the voltage and capacity sets keep their current
        /// words.
        /// </summary>
        public void SetHighlights(IEnumerable<OcrWordBox> pnWords)
        {
            pn = new HashSet<OcrWordBox>(pnWords ?? Enumerable.Empty<OcrWordBox>());
            Invalidate();
        }

        /// <summary>
        /// Height follows the image's aspect ratio at the available width, clamped to
        /// T.S(160)…T.S(440). With no image, T.S(200) is reserved.
        /// </summary>
        private int ImageHeight(int width)
        {
            // Flooring at 10 keeps the width positive for very narrow cards.
            int w = Math.Max(10, width - Pad * 2);
            if (image == null) return T.S(200);
            int h = (int)((w * (double)image.Height) / image.Width);
            return Math.Max(T.S(160), Math.Min(T.S(440), h));
        }

        /// <summary>
        /// The legend appears only when there is at least one recognised word.
        /// </summary>
        private bool ShowLegend { get { return words.Count > 0; } }

        public override int MeasureHeight(int width)
        {
            return Pad + TitleHeight + ImageHeight(width)
                 + (ShowLegend ? T.S(12) + Ui.ChipHeight(T) : 0) + Pad;
        }

        protected override void PaintContent(Graphics g)
        {
            var area = ContentRect;
            int legend = ShowLegend ? T.S(12) + Ui.ChipHeight(T) : 0;
            // Grow to fill the area beside it when the card is taller than the photo needs.
            int imgH = Math.Max(ImageHeight(Width), Height - Pad * 2 - TitleHeight - legend);
            // dest spans the full content width, and the image is letterboxed inside it.
            var dest = new RectangleF(area.Left, area.Top, area.Width, imgH);
            // The dark fill shows in the letterbox margins, and on its own while there is no
            // image.
            Ui.Fill(g, Color.FromArgb(27, 30, 37), dest, T.F(10));

            if (image == null) return;
            // Fit factor. With dest 600×440 and a 4000×3000 image, dk = min(0.15, 0.1467) =
            // 0.1467. That gives 586.7×440, centred with about 6.7 px margins on each side.
            float dk = Math.Min(dest.Width / image.Width, dest.Height / image.Height);
            float dw = image.Width * dk, dh = image.Height * dk;
            var target = new RectangleF(dest.X + (dest.Width - dw) / 2, dest.Y + (dest.Height - dh) / 2, dw, dh);

            // Clip and interpolation mode are changed below; saving here lets Restore put the
            // Graphics back for the legend and later painting.
            var st = g.Save();
            using (var clip = Ui.Rounded(dest, T.F(10)))
            {
                g.SetClip(clip);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(image, target);

                // k maps word-box coordinates straight to screen: first to the display bitmap via
                // scale, then to the drawn size via dk.
                float k = dk * scale;
                using (var line = new Pen(Color.FromArgb(150, 255, 255, 255), Math.Max(1, T.F(1))))
                using (var shadow = new Pen(Color.FromArgb(90, 20, 24, 32), Math.Max(1, T.F(1))))
                    foreach (var wb in words)
                    {
                        // Highlighted words and empty boxes are skipped here.
                        if (pn.Contains(wb) || volts.Contains(wb) || capacity.Contains(wb)) continue;
                        if (wb.Box.IsEmpty) continue;
                        var b = Map(wb.Box, target, k);
                        // The dark rectangle one pixel outside the white line keeps outlines
                        // visible on both light and dark parts of the photo.
                        g.DrawRectangle(shadow, b.X - 1, b.Y - 1, b.Width + 2, b.Height + 2);
                        g.DrawRectangle(line, b.X, b.Y, b.Width, b.Height);
                    }
                // Part numbers are drawn last, so their tint sits on top wherever boxes overlap.
                Highlight(g, volts, target, k, Palette.Indigo);
                Highlight(g, capacity, target, k, Palette.Amber);
                Highlight(g, pn, target, k, Palette.Green);
            }
            g.Restore(st);

            // Legend, so the colours mean something rather than being decoration.
            if (ShowLegend)
            {
                // The legend is placed under imgH, not ImageHeight, so it follows the image when
                // the image has grown to fill the card.
                int ly = area.Top + imgH + T.S(12);
                int lx = area.Left;
                // Chip's return value is added to lx, which moves each following chip along by
                // that amount plus a T.S(6) gap.
                lx += Ui.Chip(g, T, "Part number", Color.White, Palette.Green, lx, ly) + T.S(6);
                lx += Ui.Chip(g, T, "Voltage", Color.White, Palette.Indigo, lx, ly) + T.S(6);
                lx += Ui.Chip(g, T, "Capacity", Color.White, Palette.Amber, lx, ly) + T.S(6);
                Ui.Chip(g, T, "Other text", Palette.Muted, Palette.GreySoft, lx, ly);
            }
        }

        /// <summary>
        /// Offsets and scales a box into screen space. Width and height are floored at 2 px so tiny
        /// words still show.
        /// </summary>
        private static RectangleF Map(RectangleF b, RectangleF dest, float k)
        {
            return new RectangleF(dest.X + b.X * k, dest.Y + b.Y * k, Math.Max(2, b.Width * k), Math.Max(2, b.Height * k));
        }

        /// <summary>
        /// Each box is grown by T.F(3) on every side, filled with the colour at alpha 60, and
        /// stroked at full colour with round joins.
        /// </summary>
        private void Highlight(Graphics g, HashSet<OcrWordBox> set, RectangleF dest, float k, Color color)
        {
            foreach (var wb in set)
            {
                if (wb.Box.IsEmpty) continue;
                var b = Map(wb.Box, dest, k);
                b.Inflate(T.F(3), T.F(3));
                using (var fill = new SolidBrush(Color.FromArgb(60, color))) g.FillRectangle(fill, b);
                using (var pen = new Pen(color, Math.Max(1.5f, T.F(2.2))))
                {
                    pen.LineJoin = LineJoin.Round;
                    g.DrawRectangle(pen, b.X, b.Y, b.Width, b.Height);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && image != null) { image.Dispose(); image = null; }
            base.Dispose(disposing);
        }
    }

    /// <summary>The part number read from the label, which the user can correct.</summary>
    internal sealed class LabelCard : CardBase
    {
        private const string Privacy =
            "Only the part number and capacity are sent to lanmelio.com to find matches. The photo stays on this PC.";

        /// <summary>
        /// A borderless TextBox; the rounded frame around it is painted by PaintContent at BoxRect,
        /// and its colour changes with focus.
        /// </summary>
        private readonly TextBox box;
        private readonly FlatButton search;
        private Font boxFont;
        private string note;
        private string source;
        private Tone noteTone;
        /// <summary>
        /// Link buttons for alternative numbers, rebuilt on every Set.
        /// </summary>
        private readonly List<FlatButton> others = new List<FlatButton>();
        private readonly List<KvRow> rows = new List<KvRow>();

        public LabelCard(Theme t, Action<string> onSearch) : base(t)
        {
            Title = "Battery on the label";
            Span = 6;

            box = new TextBox
            {
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                ForeColor = Palette.Text,
                MaxLength = 40,
                AccessibleName = "Part number",
            };
            // Enter searches with the untrimmed box text. SuppressKeyPress keeps the key from
            // reaching the TextBox as input.
            box.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                    if (onSearch != null) onSearch(box.Text);
                }
            };
            // Focus changes repaint the card so the frame switches between its focused and normal
            // stroke.
            box.GotFocus += delegate { Invalidate(); };
            box.LostFocus += delegate { Invalidate(); };
            // The cue banner needs a window handle, so it is sent once the handle exists; wParam 1
            // asks Windows to keep showing it while the box has focus.
            box.HandleCreated += delegate { SendMessage(box.Handle, EM_SETCUEBANNER, (IntPtr)1, "Type the part number from the label"); };
            Controls.Add(box);

            search = new FlatButton(t, "Search again", ButtonKind.Primary, MoreGlyphs.Search);
            search.Click += delegate { if (onSearch != null) onSearch(box.Text); };
            AddButton(search);
            // Stored so the link buttons created later in Set can run the same search.
            OtherSearch = onSearch;
        }

        private Action<string> OtherSearch { get; set; }

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
        private const int EM_SETCUEBANNER = 0x1501;

        /// <summary>
        /// The getter trims. The setter turns null into an empty string and puts the caret at the
        /// start.
        /// </summary>
        public string PartNumber
        {
            get { return box.Text.Trim(); }
            set { box.Text = value ?? ""; box.Select(0, 0); }
        }

        public void SetSearchEnabled(bool enabled) { search.Enabled = enabled; }

        /// <summary>
        /// New text can change the button's width, and BoxRect's width depends on it, so the card
        /// lays out again.
        /// </summary>
        public void SetSearchText(string text)
        {
            search.SetText(text);
            LayoutChildren();
            Invalidate();
        }

        public void FocusBox() { box.Focus(); box.SelectAll(); }

        public void Set(string newSource, string newNote, Tone tone,
                        IEnumerable<string> otherNumbers, IEnumerable<KvRow> list)
        {
            source = newSource;
            note = newNote;
            noteTone = tone;
            // Old links are removed from Controls and disposed before new ones are made.
            foreach (var b in others) { Controls.Remove(b); b.Dispose(); }
            others.Clear();
            foreach (var part in (otherNumbers ?? Enumerable.Empty<string>()).Take(3))
            {
                var link = new FlatButton(T, part, ButtonKind.Link, null) { Compact = true };
                // Each link captures its own part string, writes it into the box, then runs the
                // stored search.
                link.Click += delegate { PartNumber = part; if (OtherSearch != null) OtherSearch(part); };
                AddButton(link);
                others.Add(link);
            }
            rows.Clear();
            if (list != null) rows.AddRange(list);
            LayoutChildren();
            Invalidate();
        }

        public void SetNote(string newNote, Tone tone)
        {
            note = newNote;
            noteTone = tone;
            Invalidate();
        }

        /// <summary>
        /// Created on first use and recreated when T.F(21) drifts by more than 0.1. The box
        /// switches only if it still uses the old font, and the old font is disposed after the
        /// swap.
        /// </summary>
        private Font BoxFont
        {
            get
            {
                if (boxFont == null || Math.Abs(boxFont.Size - T.F(21)) > 0.1f)
                {
                    var old = boxFont;
                    boxFont = new Font("Segoe UI Semibold", T.F(21), FontStyle.Regular, GraphicsUnit.Pixel);
                    if (box != null && box.Font == old) box.Font = boxFont;
                    if (old != null) old.Dispose();
                }
                return boxFont;
            }
        }
        /// <summary>
        /// Line height of "Ag" in the box font plus T.S(18) of padding inside the frame.
        /// </summary>
        private int BoxHeight { get { return Ui.Measure("Ag", BoxFont).Height + T.S(18); } }
        private int OthersHeight { get { return others.Count > 0 ? others[0].Height + T.S(2) : 0; } }

        private int LabelWidth
        {
            // Widest row label plus T.S(18), never below T.S(90); with no rows the result is
            // T.S(90).
            get { return Math.Max(T.S(90), rows.Count == 0 ? 0 : rows.Max(r => Ui.Measure(r.Label, T.Body).Width) + T.S(18)); }
        }

        private int RowHeight(KvRow r, int inner)
        {
            // Values wrap in the space left after the label column, and each row adds T.S(10).
            return Ui.WrappedHeight(r.Value, T.BodyBold, inner - LabelWidth) + T.S(10);
        }

        private int NoteHeight(int inner)
        {
            return string.IsNullOrEmpty(note) ? 0 : Ui.WrappedHeight(note, T.Small, inner) + T.S(6);
        }

        private int PrivacyHeight(int inner) { return Ui.WrappedHeight(Privacy, T.Small, inner - T.S(24)); }

        public override int MeasureHeight(int width)
        {
            // Stack: title, caption line, box, note, links row, rows, and privacy line; inner is
            // floored at T.S(120) here.
            int inner = Math.Max(T.S(120), width - Pad * 2);
            int h = Pad + TitleHeight + Ui.Measure("A", T.Label).Height + T.S(6) + BoxHeight + T.S(8)
                    + NoteHeight(inner) + OthersHeight + T.S(10);
            foreach (var r in rows) h += RowHeight(r, inner);
            return h + T.S(10) + PrivacyHeight(inner) + Pad;
        }

        private Rectangle BoxRect
        {
            get
            {
                // Sits below the caption line. Its width leaves room for the search button plus a
                // T.S(10) gap and never drops below T.S(80).
                int y = Pad + TitleHeight + Ui.Measure("A", T.Label).Height + T.S(6);
                return new Rectangle(Pad, y, Math.Max(T.S(80), Width - Pad * 2 - search.Width - T.S(10)), BoxHeight);
            }
        }

        protected override void LayoutChildren()
        {
            if (search == null || box == null) return;
            search.SetTheme(T);
            var b = BoxRect;
            if (box.Font != BoxFont) box.Font = BoxFont;
            // The TextBox uses its own preferred height, is centred vertically in the frame and is
            // inset T.S(12) from each side.
            int th = box.PreferredHeight;
            box.SetBounds(b.Left + T.S(12), b.Top + (b.Height - th) / 2, b.Width - T.S(24), th);
            // Resetting the selection while unfocused keeps the start of a long number in view.
            if (!box.Focused) box.Select(0, 0);
            search.Location = new Point(b.Right + T.S(10), b.Top + (b.Height - search.Height) / 2);

            int inner = Width - Pad * 2;
            // The link row starts under the note, just right of the "Also on the label:" caption
            // that PaintContent draws.
            int y = b.Bottom + T.S(8) + NoteHeight(inner);
            int x = Pad + Ui.Measure("Also on the label:", T.Small).Width + T.S(4);
            foreach (var o in others)
            {
                o.SetTheme(T);
                o.Compact = true;
                o.Location = new Point(x, y);
                x += o.Width + T.S(2);
            }
        }

        protected override void PaintContent(Graphics g)
        {
            int inner = Width - Pad * 2;
            int y = Pad + TitleHeight;
            Ui.TextAt(g, "PART NUMBER", T.Label, Palette.Muted, Pad, y);
            // The source text, when present, sits to the right of the caption, raised by T.S(1).
            if (!string.IsNullOrEmpty(source))
                Ui.TextAt(g, source, T.Small, Palette.Faint,
                    Pad + Ui.Measure("PART NUMBER", T.Label).Width + T.S(10), y - T.S(1));

            var b = BoxRect;
            var fr = new RectangleF(b.X + 0.5f, b.Y + 0.5f, b.Width - 1, b.Height - 1);
            Ui.Fill(g, Color.White, fr, T.F(8));
            Ui.Stroke(g, box.Focused ? Palette.Indigo : Palette.Border,
                box.Focused ? Math.Max(1.5f, T.F(1.6)) : 1f, fr, T.F(8));

            y = b.Bottom + T.S(8);
            if (!string.IsNullOrEmpty(note))
            {
                int nh = Ui.WrappedHeight(note, T.Small, inner);
                // Neutral notes use the muted colour; any other tone uses Palette.Ink for that
                // tone.
                Ui.Wrapped(g, note, T.Small, noteTone == Tone.Neutral ? Palette.Muted : Palette.Ink(noteTone),
                    new Rectangle(Pad, y, inner, nh));
                y += nh + T.S(6);
            }
            if (others.Count > 0)
            {
                Ui.TextAt(g, "Also on the label:", T.Small, Palette.Muted,
                    Pad, y + (others[0].Height - Ui.Measure("A", T.Small).Height) / 2);
                y += OthersHeight;
            }
            y += T.S(10);

            int labelW = LabelWidth;
            foreach (var r in rows)
            {
                int rh = RowHeight(r, inner);
                // Each divider is drawn T.S(5) above its row, inside the T.S(10) that RowHeight
                // adds.
                using (var divider = new Pen(Palette.Track, 1))
                    g.DrawLine(divider, Pad, y - T.S(5), Width - Pad, y - T.S(5));
                Ui.Wrapped(g, r.Label, T.Body, Palette.Muted, new Rectangle(Pad, y, labelW - T.S(10), rh));
                var c = r.Tone == Tone.Neutral ? Palette.Text : Palette.Ink(r.Tone);
                Ui.Wrapped(g, r.Value, T.BodyBold, c, new Rectangle(Pad + labelW, y, inner - labelW, rh));
                y += rh;
            }

            // A net T.S(5) before the last divider and T.S(5) after it make up the T.S(10) that
            // MeasureHeight reserves before the privacy text.
            y += T.S(10) - T.S(5);
            using (var divider = new Pen(Palette.Track, 1))
                g.DrawLine(divider, Pad, y, Width - Pad, y);
            y += T.S(5);
            // The lock glyph is drawn only when an icon font exists; the privacy text is indented
            // T.S(24) either way.
            if (T.Icons != null) Ui.TextAt(g, MoreGlyphs.Lock, T.Icons, Palette.Green, Pad, y + T.S(2));
            int ph = PrivacyHeight(inner);
            Ui.Wrapped(g, Privacy, T.Small, Palette.Muted, new Rectangle(Pad + T.S(24), y, inner - T.S(24), ph));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && boxFont != null) { boxFont.Dispose(); boxFont = null; }
            base.Dispose(disposing);
        }
    }
}
