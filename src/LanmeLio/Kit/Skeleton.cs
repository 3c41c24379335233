// SKELETON: compile-only placeholders, replaced by the real kit (issue 3).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    internal static class Ui
    {
        public static int WrappedHeight(string text, Font font, int width) { throw new NotImplementedException(); }
        public static Size Measure(string text, Font font) { throw new NotImplementedException(); }
        public static void Text(Graphics g, string text, Font font, Color color, Rectangle bounds, TextFormatFlags flags) { throw new NotImplementedException(); }
        public static void TextAt(Graphics g, string text, Font font, Color color, int x, int y) { throw new NotImplementedException(); }
        public static void TextFit(Graphics g, string text, Font font, Color color, int x, int y, int maxWidth) { throw new NotImplementedException(); }
        public static void Wrapped(Graphics g, string text, Font font, Color color, Rectangle bounds) { throw new NotImplementedException(); }
        public static void Fill(Graphics g, Color color, RectangleF r, float radius) { throw new NotImplementedException(); }
        public static void Stroke(Graphics g, Color color, float width, RectangleF r, float radius) { throw new NotImplementedException(); }
        public static GraphicsPath Rounded(RectangleF r, float radius) { throw new NotImplementedException(); }
        public static void Dot(Graphics g, Color color, float cx, float cy, float radius) { throw new NotImplementedException(); }
        public static int ChipHeight(Theme t) { throw new NotImplementedException(); }
        public static int Chip(Graphics g, Theme t, string text, Color fore, Color back, int x, int y) { throw new NotImplementedException(); }
    }

    internal class FlatButton : Control
    {
        public FlatButton(Theme t, string text, ButtonKind kind, string glyph) { }
        public bool Compact { get; set; }
        public string Glyph { get; set; }
        public void SetTheme(Theme t) { }
        public void SetText(string text) { }
    }

    internal abstract class CardBase : Control
    {
        protected CardBase(Theme t) { T = t; Span = 12; }
        protected Theme T { get; private set; }
        protected int Pad { get { return T.S(20); } }
        protected int TitleHeight { get { return 0; } }
        protected Rectangle ContentRect { get { return Rectangle.Empty; } }
        protected Color Accent { get; set; }
        public string Title { get; set; }
        public string TitleNote { get; set; }
        public int Span { get; set; }
        protected void AddButton(FlatButton button) { Controls.Add(button); }
        public virtual int MeasureHeight(int width) { return 0; }
        protected virtual void LayoutChildren() { }
        protected virtual void PaintContent(Graphics g) { }
    }

    internal enum MarkStyle { Label }

    internal sealed class AppHeader
    {
        public void LayoutButtons() { }
    }

    internal abstract class AppWindow : Form
    {
        protected AppWindow(MarkStyle mark) { T = new Theme(96); Header = new AppHeader(); }
        protected Theme T { get; private set; }
        protected Size InitialSize { get; set; }
        protected Size MinimumWindowSize { get; set; }
        protected string PrivacyText { get; set; }
        protected AppHeader Header { get; private set; }
        protected FlatButton AddHeaderButton(string text, string glyph, ButtonKind kind, string tooltip, Action onClick) { throw new NotImplementedException(); }
        protected void AddStandardButtons(string sitePath) { throw new NotImplementedException(); }
        protected void ShowCards(bool scrollTop, params CardBase[] cards) { throw new NotImplementedException(); }
        protected void SetSubtitle(string text) { }
        protected void ContentReady() { }
        protected void RunAsync<TResult>(Func<TResult> work, Action<TResult> done, Action<Exception> failed, bool busy) { throw new NotImplementedException(); }
        public void Relayout() { }
    }

    internal sealed class Item
    {
        public Item(Tone tone, string title, string detail) { }
        public Tone Tone { get; set; }
        public string Glyph { get; set; }
        public string Detail { get; set; }
        public ButtonKind ActionKind { get; set; }
        public Item WithAction(string text, string glyph, Action action) { return this; }
        public Item Chip(string text, Tone tone = Tone.Neutral) { return this; }
    }

    internal sealed class NoticeCard : CardBase
    {
        public NoticeCard(Theme t) : base(t) { }
        public bool HasContent { get { return false; } }
        public void Set(Tone tone, string text, string actionText, Action action) { }
    }

    internal sealed class ItemsCard : CardBase
    {
        public ItemsCard(Theme t, string title) : base(t) { }
        public void SetItems(IEnumerable<Item> items) { }
    }

    internal sealed class ProgressCard : CardBase
    {
        public ProgressCard(Theme t, string title) : base(t) { }
        public void Set(string status, string detail) { }
    }

    internal sealed class CtaCard : CardBase
    {
        public CtaCard(Theme t) : base(t) { }
        public void Set(string title, string text, string buttonText, Action action) { }
        public Action PrimaryAction { get; set; }
    }

    internal sealed class ToolsCard : CardBase
    {
        public ToolsCard(Theme t, AppWindow owner) : base(t) { }
    }
}
