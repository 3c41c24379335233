using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>
    /// One entry of an ItemsCard: a tone dot or glyph, a bold title, a text, chips, a detail
    /// line and at most one action, e.g. "Recycle it properly" with a recycling glyph.
    /// </summary>
    internal sealed class Item
    {
        public Item(Tone tone, string title, string text)
        {
            Tone = tone;
            Title = title;
            Text = text;
            ActionKind = ButtonKind.Secondary;
            Chips = new List<KeyValuePair<string, Tone>>();
        }

        public Tone Tone { get; set; }
        public string Title { get; private set; }
        public string Text { get; private set; }
        public string Glyph { get; set; }
        public string Detail { get; set; }
        public ButtonKind ActionKind { get; set; }
        public string ActionText { get; private set; }
        public string ActionGlyph { get; private set; }
        public Action Action { get; private set; }
        public List<KeyValuePair<string, Tone>> Chips { get; private set; }

        public Item WithAction(string text, string glyph, Action action)
        {
            ActionText = text;
            ActionGlyph = glyph;
            Action = action;
            return this;
        }

        /// <summary>Chips show in the order added, after the text: "Same specs" in Good, "11.4 V" plain.</summary>
        public Item Chip(string text, Tone tone = Tone.Neutral)
        {
            Chips.Add(new KeyValuePair<string, Tone>(text, tone));
            return this;
        }
    }

    /// <summary>
    /// A titled list of items, divided by thin lines. An item's action button sits at its right
    /// where the text keeps at least 420 px beside it, else under the item.
    /// </summary>
    internal sealed class ItemsCard : CardBase
    {
        private readonly List<Item> items = new List<Item>();
        private readonly List<FlatButton> buttons = new List<FlatButton>();

        public ItemsCard(Theme t, string title) : base(t) { Title = title; }

        /// <summary>Replaces the items; the old buttons are disposed and new ones made.</summary>
        public void SetItems(IEnumerable<Item> list)
        {
            foreach (var b in buttons)
                if (b != null) { Controls.Remove(b); b.Dispose(); }
            items.Clear();
            buttons.Clear();
            items.AddRange(list);
            foreach (var it in items)
            {
                FlatButton b = null;
                if (it.ActionText != null)
                {
                    b = new FlatButton(T, it.ActionText, it.ActionKind, it.ActionGlyph);
                    var action = it.Action;
                    // Runs after the click, as the action may replace the items and so dispose
                    // this button.
                    b.Click += delegate { if (action != null) BeginInvoke(action); };
                    AddButton(b);
                }
                buttons.Add(b);
            }
            LayoutChildren();
            Invalidate();
        }

        public override int MeasureHeight(int width) { return Flow(width, null, false); }

        protected override void LayoutChildren() { Flow(Width, null, true); }

        protected override void PaintContent(Graphics g) { Flow(Width, g, false); }

        /// <summary>
        /// Walks the items at this width and returns the card's height; it draws them when g is
        /// set and places the buttons when place is, so measuring, layout and painting agree.
        /// </summary>
        private int Flow(int width, Graphics g, bool place)
        {
            int x = Pad + T.S(28), full = Math.Max(T.S(120), width - Pad - x), y = Pad + TitleHeight;
            for (int i = 0; i < items.Count; i++)
            {
                Item it = items[i];
                FlatButton b = buttons[i];
                bool side = b != null && full - b.Width - T.S(16) >= T.S(420);
                int tw = side ? full - b.Width - T.S(16) : full, top = y;
                if (g != null)
                {
                    if (i > 0)
                        using (var pen = new Pen(Palette.Track))
                            g.DrawLine(pen, x, y - T.S(9), width - Pad, y - T.S(9));
                    Marker(g, it, y);
                }
                y = Block(g, it.Title, T.BodyBold, Palette.Text, x, y, tw);
                y = Block(g, it.Text, T.Body, Palette.Muted, x, y + T.S(2), tw);
                if (it.Chips.Count > 0)
                {
                    int cx = x;
                    y += T.S(6);
                    foreach (var chip in it.Chips)
                    {
                        int cw = Ui.ChipWidth(T, chip.Key);
                        if (cx > x && cx + cw > x + tw) { cx = x; y += Ui.ChipHeight(T) + T.S(4); }
                        if (g != null)
                            Ui.Chip(g, T, chip.Key, chip.Value == Tone.Neutral ? Palette.Muted : Palette.Ink(chip.Value),
                                chip.Value == Tone.Neutral ? Palette.GreySoft : Palette.Soft(chip.Value), cx, y);
                        cx += cw + T.S(6);
                    }
                    y += Ui.ChipHeight(T);
                }
                if (!string.IsNullOrEmpty(it.Detail)) y = Block(g, it.Detail, T.Small, Palette.Muted, x, y + T.S(4), tw);
                if (b != null)
                {
                    var at = side ? new Point(x + tw + T.S(16), top) : new Point(x, y + T.S(8));
                    if (place) b.Location = at;
                    y = Math.Max(y, at.Y + b.Height);
                }
                y += T.S(18);
            }
            return y - (items.Count > 0 ? T.S(18) : 0) + Pad;
        }

        /// <summary>The item's glyph in its tone's ink, or a tone dot where there is no glyph or icon font.</summary>
        private void Marker(Graphics g, Item it, int y)
        {
            if (it.Glyph != null && T.Icons != null)
                Ui.TextAt(g, it.Glyph, T.Icons, Palette.Ink(it.Tone), Pad, y + T.S(1));
            else
                Ui.Dot(g, Palette.Of(it.Tone), Pad + T.F(7), y + Ui.Measure("Ag", T.BodyBold).Height / 2f, T.F(4));
        }

        /// <summary>Draws the wrapped text when g is set; returns the y under it.</summary>
        private static int Block(Graphics g, string text, Font font, Color color, int x, int y, int width)
        {
            int h = Ui.WrappedHeight(text, font, width);
            if (g != null) Ui.Wrapped(g, text, font, color, new Rectangle(x, y, width, h));
            return y + h;
        }
    }

    /// <summary>
    /// A card of one text with one button at its right, both centred on each other. Without a
    /// title the card is 14 px high above and below, so a notice reads as a band.
    /// </summary>
    internal abstract class LineCard : CardBase
    {
        private readonly FlatButton button;
        private string line;
        private Tone tint = Tone.None;

        protected LineCard(Theme t, ButtonKind kind) : base(t)
        {
            button = new FlatButton(t, "", kind, null);
            button.Click += delegate { if (OnButton != null) OnButton(); };
            AddButton(button);
        }

        protected Action OnButton { get; set; }

        protected string Line { get { return line; } }

        /// <summary>
        /// Sets the text, the button's text (null hides it) and the tint: Tone.None leaves the
        /// card white with muted text, any other tone tints it and adds a dot in that tone.
        /// </summary>
        protected void SetLine(string text, string buttonText, Tone tone)
        {
            line = text;
            tint = tone;
            button.SetText(buttonText ?? "");
            button.Visible = HasButton;
            button.BackColor = tint == Tone.None ? Color.White : Palette.Soft(tint);
            LayoutChildren();
            Invalidate();
        }

        private bool HasButton { get { return !string.IsNullOrEmpty(button.Text); } }
        private int Inset { get { return string.IsNullOrEmpty(Title) ? T.S(14) : Pad; } }
        private int TextLeft { get { return Pad + (tint == Tone.None ? 0 : T.S(18)); } }

        private int TextWidth(int width)
        {
            return Math.Max(T.S(120), width - Pad - TextLeft - (HasButton ? button.Width + T.S(16) : 0));
        }

        private int BodyHeight(int width)
        {
            return Math.Max(Ui.WrappedHeight(line, T.Body, TextWidth(width)), HasButton ? button.Height : 0);
        }

        public override int MeasureHeight(int width) { return Inset * 2 + TitleHeight + BodyHeight(width); }

        protected override void LayoutChildren()
        {
            if (button == null) return;
            button.Location = new Point(Width - Pad - button.Width,
                Inset + TitleHeight + (BodyHeight(Width) - button.Height) / 2);
        }

        protected override void PaintContent(Graphics g)
        {
            int top = Inset + TitleHeight, body = BodyHeight(Width), w = TextWidth(Width);
            int h = Ui.WrappedHeight(line, T.Body, w);
            if (tint != Tone.None)
            {
                var r = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
                Ui.Fill(g, Palette.Soft(tint), r, T.F(12));
                Ui.Stroke(g, Palette.Line(tint), 1, r, T.F(12));
                Ui.Dot(g, Palette.Of(tint), Pad + T.F(5), top + body / 2f, T.F(5));
            }
            Ui.Wrapped(g, line, T.Body, tint == Tone.None ? Palette.Muted : Palette.Ink(tint),
                new Rectangle(TextLeft, top + (body - h) / 2, w, h));
        }
    }

    /// <summary>A tinted band with a message and one button, e.g. a warning with "Show a sample".</summary>
    internal sealed class NoticeCard : LineCard
    {
        public NoticeCard(Theme t) : base(t, ButtonKind.Secondary) { }

        public bool HasContent { get { return !string.IsNullOrEmpty(Line); } }

        public void Set(Tone tone, string text, string actionText, Action action)
        {
            OnButton = action;
            SetLine(text, actionText, tone);
        }
    }

    /// <summary>An offer with a green edge: title, one line and a primary button.</summary>
    internal sealed class CtaCard : LineCard
    {
        public CtaCard(Theme t) : base(t, ButtonKind.Primary) { Accent = Palette.Green; }

        public Action PrimaryAction
        {
            get { return OnButton; }
            set { OnButton = value; }
        }

        /// <summary>A null action keeps the PrimaryAction set before.</summary>
        public void Set(string title, string text, string buttonText, Action action)
        {
            Title = title;
            if (action != null) PrimaryAction = action;
            SetLine(text, buttonText, Tone.None);
        }
    }

    /// <summary>One line on LanmeLio's other free tools and a link to all of them.</summary>
    internal sealed class ToolsCard : LineCard
    {
        public ToolsCard(Theme t, AppWindow owner) : base(t, ButtonKind.Link)
        {
            OnButton = () => Links.Open(owner, AppInfo.SiteUrl("/apps"));
            SetLine("LanmeLio makes more free tools for your laptop, its battery and its charger.", "See all tools", Tone.None);
        }
    }

    /// <summary>
    /// The status in bold, the detail muted under it and a bar that keeps moving while the card
    /// is on a page, so a long step still shows that work goes on.
    /// </summary>
    internal sealed class ProgressCard : CardBase
    {
        private readonly Timer tick = new Timer { Interval = 40 };
        private string status;
        private string detail;
        private float phase;

        public ProgressCard(Theme t, string title) : base(t)
        {
            Title = title;
            tick.Tick += delegate { phase = (phase + 0.02f) % 1f; Invalidate(); };
        }

        public void Set(string newStatus, string newDetail)
        {
            status = newStatus;
            detail = newDetail;
            Invalidate();
        }

        private int TextHeight(int width)
        {
            int inner = Math.Max(T.S(120), width - Pad * 2);
            return Ui.WrappedHeight(status, T.BodyBold, inner) + T.S(4) + Ui.WrappedHeight(detail, T.Body, inner);
        }

        public override int MeasureHeight(int width) { return Pad * 2 + TitleHeight + TextHeight(width) + T.S(20); }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            tick.Enabled = Parent != null;
        }

        protected override void PaintContent(Graphics g)
        {
            var area = ContentRect;
            int sh = Ui.WrappedHeight(status, T.BodyBold, area.Width);
            Ui.Wrapped(g, status, T.BodyBold, Palette.Text, new Rectangle(area.X, area.Y, area.Width, sh));
            Ui.Wrapped(g, detail, T.Body, Palette.Muted,
                new Rectangle(area.X, area.Y + sh + T.S(4), area.Width, Ui.WrappedHeight(detail, T.Body, area.Width)));
            // A third of the track slides from beyond the left end to beyond the right end.
            var track = new RectangleF(area.X, area.Y + TextHeight(Width) + T.S(14), area.Width, T.S(6));
            Ui.Fill(g, Palette.Track, track, track.Height / 2);
            float run = track.Width / 3, x = track.X - run + phase * (track.Width + run);
            var state = g.Save();
            g.SetClip(track);
            Ui.Fill(g, Palette.Green, new RectangleF(x, track.Y, run, track.Height), track.Height / 2);
            g.Restore(state);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) tick.Dispose();
            base.Dispose(disposing);
        }
    }
}
