/*
 * Runs the main window of a battery-label scanner. A photo arrives from a file dialog, the
 * clipboard, drag and drop, a phone on the local network or a drawn sample, and OCR reads it on a
 * background task. Control then passes from BeginScan through Scan on a worker to ScanDone, which
 * fills the photo, label and text cards; when a part number was read, ScanDone calls StartLookup,
 * whose result goes to LookupDone and FillMatches. The view field, the scan and lookup outcomes
 * and the show flags are shared state that Rebuild turns into the ordered list of visible cards.
 * Each new scan bumps scanGen and each new lookup bumps lookupGen; callbacks carrying an older
 * number are dropped, so only the newest photo's results reach the screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.LabelScanner
{
    internal sealed class MainWindow : AppWindow
    {
        /// <summary>
        /// Invariant culture for the number parsing and time formatting done in this class, so
        /// arguments and log times don't depend on the user's regional settings.
        /// </summary>
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;
        /// <summary>
        /// Store product id passed to AppInfo.StoreUrl for the download action in NextItems.
        /// </summary>
        private const string BatteryAnalyzerStoreId = "YOUR_STORE_PRODUCT_ID";
        /// <summary>
        /// Fixed URL shown in the phone card under --demo-phone; in that mode no phone server is
        /// started, so the code and countdown are display only.
        /// </summary>
        private const string FakePhoneUrl = "http://192.168.1.23:52814/s/k3Xq9vB2mR7tY4wZpL0aNc";
        /// <summary>
        /// Picks the group of cards Rebuild shows: the start page, the OCR progress, or the results
        /// after a scan or a typed search.
        /// </summary>
        private enum View { Start, Scanning, Results }

        /// <summary>
        /// Never null after the constructor; flags and options are read from it both there and
        /// again in OnShown.
        /// </summary>
        private readonly string[] args;
        private readonly bool demoFlag;
        private readonly bool demoPhone;
        private readonly bool offline;
        private readonly string phoneBind;
        private readonly string testOut;
        /// <summary>
        /// Index of the last sample drawn. It starts at -1 so the first NextSample call draws
        /// sample 0, and after any NextSample call it is within 0..2.
        /// </summary>
        private int sampleIndex = -1;

        /// <summary>
        /// Controls already wired for drag and drop. EnableDrop adds to this set before hooking, so
        /// a control is never subscribed twice even if it is added again.
        /// </summary>
        private readonly HashSet<Control> dropHooked = new HashSet<Control>();
        /// <summary>
        /// Serializes the appends in Test, which can be reached from handlers that run outside the
        /// UI thread's flow.
        /// </summary>
        private readonly object testLock = new object();
        /// <summary>
        /// Kept so Rebuild can show it only in the results view with a scan present.
        /// </summary>
        private readonly FlatButton copyButton;

        /// <summary>
        /// Each card is built once in the constructor and reused; Rebuild only chooses which of
        /// them to show and in what order, so a card keeps its content between views until it is
        /// set again.
        /// </summary>
        private readonly NoticeCard notice;
        private readonly StartCard start;
        private readonly ItemsCard tips;
        private readonly ItemsCard safety;
        private readonly ItemsCard next;
        private readonly PhoneCard phoneCard;
        private readonly ProgressCard progress;
        /// <summary>
        /// Shown in place of the matches card while lookupRunning is set.
        /// </summary>
        private readonly ProgressCard lookupProgress;
        private readonly PhotoCard photo;
        private readonly LabelCard label;
        private readonly ItemsCard matches;
        private readonly CtaCard laptopCta;
        private readonly TextCard text;
        private readonly ToolsCard tools;

        private View view = View.Start;
        /// <summary>
        /// The notice card is shown only when this is set and the notice has content; ShowStart and
        /// BeginScan clear it, and ScanFailed and ScanDone set it when they put a message in the
        /// notice.
        /// </summary>
        private bool showNotice;
        private bool showLaptop;
        /// <summary>
        /// Controls whether Rebuild puts the phone card near the top; it stays set after the server
        /// expires so the stopped message remains visible.
        /// </summary>
        private bool phoneVisible;
        /// <summary>
        /// Current phone server or null. Server callbacks compare their own server against this
        /// reference, so events from a stopped or replaced server are ignored.
        /// </summary>
        private PhoneServer server;
        /// <summary>
        /// Outcome of the last scan or typed search; null until the first one, and replaced by each
        /// ScanDone and by the first typed search.
        /// </summary>
        private ScanOutcome scan;
        private LookupOutcome lookup;
        private bool lookupRunning;
        /// <summary>
        /// Whether the exact-match list shows every battery; reset by each LookupDone and set by
        /// the Show all action.
        /// </summary>
        private bool showAllMatches;
        /// <summary>
        /// Bumped by BeginScan; scan callbacks capture it and are ignored once it has moved on.
        /// </summary>
        private int scanGen;
        /// <summary>
        /// Bumped by both StartLookup and BeginScan; lookup callbacks with an older value are
        /// dropped.
        /// </summary>
        private int lookupGen;

        /// <summary>
        /// Reads the command-line flags first, several of which set static switches on other
        /// classes (lookup offline mode, phone link lifetime, disabling OCR), then sets window
        /// sizes and privacy text, adds the header buttons and builds every card once.
        /// </summary>
        public MainWindow(string[] args)
            : base(MarkStyle.Label)
        {
            this.args = args ?? new string[0];
            this.demoFlag = KitProgram.HasFlag(this.args, "--demo");
            this.demoPhone = KitProgram.HasFlag(this.args, "--demo-phone");
            this.offline = KitProgram.HasFlag(this.args, "--offline");
            // Offline mode is also handled inside StartLookup; this static flag passes it to the
            // lookup class as well.
            LabelLookup.Offline = this.offline;
            this.phoneBind = KitProgram.Option(this.args, "--phone-bind");
            this.testOut = KitProgram.Option(this.args, "--test-out");

            int lifetimeSeconds;
            var seconds = KitProgram.Option(this.args, "--phone-seconds");
            // The lifetime is only changed when the option parses as an integer; for example
            // "--phone-seconds 30" gives a 30-second link, while a missing or non-numeric value
            // keeps the server's own default.
            if (seconds != null && int.TryParse(seconds, NumberStyles.Integer, C, out lifetimeSeconds))
                PhoneServer.Lifetime = TimeSpan.FromSeconds(lifetimeSeconds);

            OcrScanner.Disabled = KitProgram.HasFlag(this.args, "--no-ocr");

            this.InitialSize = new Size(1240, 860);
            this.MinimumWindowSize = new Size(760, 600);
            this.PrivacyText =
                "The photo is read on this PC with the built-in Windows OCR and never leaves it. To find matching batteries, only the part number and capacity read from the label are sent to lanmelio.com. \"From phone\" moves the photo over your local network only (no internet, no account), and its link expires after 10 minutes. No telemetry; serial numbers on the label are ignored.";

            // Bundled label data that lookups for samples and --demo mode use.
            LabelLookup.Bundled = DemoLabels.LoadBundled();

            this.AddHeaderButton("Open photo", MoreGlyphs.OpenFile, ButtonKind.Secondary,
                "Open a photo of a battery label (Ctrl+O)", this.OpenFile);
            this.AddHeaderButton("From phone", MoreGlyphs.Phone, ButtonKind.Secondary,
                "Take the photo with your phone: scan a QR code, the photo arrives over Wi-Fi", this.OpenPhone);
            this.copyButton = this.AddHeaderButton("Copy details", Glyphs.Copy, ButtonKind.Secondary,
                "Copy the battery details as text (Ctrl+Shift+C)", this.CopyDetails);
            // Hidden until there is a result to copy; Rebuild sets its visibility afterwards.
            this.copyButton.Visible = false;
            this.AddHeaderButton("Sample", Glyphs.Play, ButtonKind.Secondary,
                "Scan a sample label drawn by the app", this.NextSample);
            this.AddStandardButtons("/apps/battery-label-scanner");

            this.notice = new NoticeCard(this.T);
            this.start = new StartCard(this.T, this.OpenFile, this.OpenPhone, this.PasteImage, this.NextSample);
            this.tips = new ItemsCard(this.T, "For a sharp scan")
                { Span = 6 };
            this.tips.SetItems(this.TipItems());
            this.safety = new ItemsCard(this.T, "Battery safety")
                { Span = 6 };
            this.safety.SetItems(this.SafetyItems());
            this.next = new ItemsCard(this.T, "More for your battery");
            this.next.SetItems(this.NextItems());
            this.phoneCard = new PhoneCard(this.T, this.ClosePhone, this.OpenPhone);
            this.progress = new ProgressCard(this.T, "Reading the label");
            this.lookupProgress = new ProgressCard(this.T, "Matching batteries on lanmelio.com");
            this.photo = new PhotoCard(this.T);
            this.label = new LabelCard(this.T, this.SearchTyped);
            this.matches = new ItemsCard(this.T, "Matching batteries on lanmelio.com");
            this.laptopCta = new CtaCard(this.T);
            this.text = new TextCard(this.T);
            this.tools = new ToolsCard(this.T, this);

            // Hooks drag and drop on the window and, through EnableDrop's recursion and its
            // ControlAdded handler, on every child control, both present and added later.
            this.EnableDrop(this);
        }

        /// <summary>
        /// Runs start-up actions from the command line once the window is visible. The checks go in
        /// order and the demo branches return early, so --demo-phone wins over --demo, and both win
        /// over --open and --search; --open in turn wins over --search.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            var exitAfter = KitProgram.Option(this.args, "--exit-after");
            int exitSeconds;
            if (exitAfter != null && int.TryParse(exitAfter, NumberStyles.Integer, C, out exitSeconds) && exitSeconds > 0)
            {
                // The interval is in milliseconds, so "--exit-after 5" gives 5000; the handler
                // stops the timer before closing so the window is closed once.
                var t = new Timer { Interval = exitSeconds * 1000 };
                t.Tick += (s, ev) => { t.Stop(); this.Close(); };
                t.Start();
            }
            if (this.demoPhone)
            {
                this.phoneVisible = true;
                // The demo expiry is set 9 minutes 12 seconds ahead so the countdown shows a
                // partly elapsed link.
                this.phoneCard.ShowCode(FakePhoneUrl, DateTime.UtcNow.AddMinutes(9).AddSeconds(12),
                    "Waiting for a photo…");
                this.ShowStart();
                return;
            }
            if (this.demoFlag)
            {
                var s = KitProgram.Option(this.args, "--sample");
                int index;
                // The stored index is one below the sample wanted, less one more for NextSample's
                // increment: "--sample 2" stores 0, NextSample adds one, and sample index 1 is
                // drawn, shown as 2 of 3. "--sample 1" stores -1, giving sample 0; a missing or
                // invalid value also leaves -1.
                this.sampleIndex = s != null && int.TryParse(s, NumberStyles.Integer, C, out index) && index >= 1 ? index - 2 : -1;
                this.NextSample();
                return;
            }
            // --phone starts the phone server without returning, so --open or --search given with
            // it still run afterwards.
            if (KitProgram.HasFlag(this.args, "--phone"))
                this.OpenPhone();
            var open = KitProgram.Option(this.args, "--open");
            if (open != null) { this.LoadFile(open, "file"); return; }
            var search = KitProgram.Option(this.args, "--search");
            if (search != null) { this.SearchTyped(search); return; }
            this.ShowStart();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Control | Keys.O:
                    this.OpenFile();
                    return true;
                case Keys.Shift | Keys.Insert:
                case Keys.Control | Keys.V:
                    // Inside a text box Ctrl+V and Shift+Insert keep their normal text paste
                    // unless the clipboard holds an image or an image file, in which case the
                    // photo is loaded instead; elsewhere they always load the photo.
                    if (!(this.ActiveControl is TextBoxBase) || ClipboardHasImage())
                    {
                        this.PasteImage();
                        return true;
                    }
                    break;
                case Keys.Control | Keys.Shift | Keys.C:
                    this.CopyDetails();
                    return true;
                case Keys.Escape:
                    // Escape is only taken when the phone card is shown; otherwise it goes to the
                    // base handling.
                    if (this.phoneVisible) { this.ClosePhone(); return true; }
                    break;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stops the phone server as the window closes so its network listener doesn't stay
            // open.
            this.StopServer();
            base.OnFormClosed(e);
        }

        // -- Layout ------------------------------------------------------

        private void Rebuild(bool scrollTop)
        {
            // Builds the card list from view and the show flags: the notice and phone cards come
            // first when shown, then the cards for the current view, and the tools card always
            // last. scrollTop goes to ShowCards unchanged.
            var cards = new List<CardBase>();
            if (this.showNotice && this.notice.HasContent) cards.Add(this.notice);
            if (this.phoneVisible) cards.Add(this.phoneCard);

            switch (this.view)
            {
                case View.Start:
                    cards.Add(this.start);
                    cards.Add(this.tips);
                    cards.Add(this.safety);
                    cards.Add(this.next);
                    break;
                case View.Scanning:
                    cards.Add(this.progress);
                    cards.Add(this.tips);
                    cards.Add(this.safety);
                    break;
                default:
                    // Typed searches create an outcome with Origin "typed" and no photo, so the
                    // photo card is left out and the label card takes span 12 instead of 6 next to
                    // the photo.
                    var hasPhotoCard = this.scan != null && this.scan.Origin != "typed";
                    if (hasPhotoCard) cards.Add(this.photo);
                    this.label.Span = hasPhotoCard ? 6 : 12;
                    cards.Add(this.label);
                    // The cast gives both arms of the conditional the common CardBase type.
                    cards.Add(this.lookupRunning ? (CardBase)this.lookupProgress : this.matches);
                    if (this.showLaptop) cards.Add(this.laptopCta);
                    cards.Add(this.safety);
                    // In results the next card spans 6, pairing with the safety card's span of 6;
                    // because the same card object is reused, it is put back to 12 for the other
                    // views below.
                    this.next.Span = 6;
                    cards.Add(this.next);
                    cards.Add(this.text);
                    break;
            }
            if (this.view != View.Results)
                this.next.Span = 12;
            cards.Add(this.tools);

            this.ShowCards(scrollTop, cards.ToArray());
            // Copy is offered only in the results view with an outcome present, matching the early
            // return in CopyDetails.
            this.copyButton.Visible = this.view == View.Results && this.scan != null;
            // The header buttons are laid out again because the copy button's visibility may have
            // just changed.
            this.Header.LayoutButtons();
        }

        private void ShowStart()
        {
            // Resets to the start page; the notice is hidden, so a warning from an earlier failed
            // scan is not shown here.
            this.view = View.Start;
            this.showNotice = false;
            this.SetSubtitle("Photo of a battery label → part number, specs and the right replacement");
            this.Rebuild(true);
            this.ContentReady();
        }

        // -- Loading the photo -------------------------------------------

        private static bool ClipboardHasImage()
        {
            // Reports whether the clipboard holds a bitmap or a file list with at least one file
            // whose extension is in Imaging.Extensions. A clipboard access error
            // (ExternalException) counts as no image.
            try
            {
                if (Clipboard.ContainsImage()) return true;
                if (Clipboard.ContainsFileDropList())
                    return Clipboard.GetFileDropList().Cast<string>().Any(IsImageFile);
            }
            catch (ExternalException) { }
            return false;
        }

        private static bool IsImageFile(string path)
        {
            // The extension is lowercased so ".JPG" matches, and a null extension becomes an empty
            // string before the lookup.
            var ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            return Imaging.Extensions.Contains(ext);
        }

        private void OpenFile()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "Open a photo of a battery label";
                dialog.Filter =
                    "Photos|*.jpg;*.jpeg;*.jpe;*.jfif;*.png;*.bmp;*.gif;*.tif;*.tiff;*.webp;*.heic;*.heif|All files|*.*";
                dialog.RestoreDirectory = true;
                // Cancelling the dialog leaves the current view untouched.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                this.LoadFile(dialog.FileName, "file");
            }
        }

        /// <summary>
        /// Tries a bitmap on the clipboard first, then the first image file in a copied file list.
        /// If neither is found, or the clipboard can't be read, it falls through to the message
        /// box.
        /// </summary>
        private void PasteImage()
        {
            try
            {
                if (Clipboard.ContainsImage())
                {
                    using (var image = Clipboard.GetImage())
                    {
                        if (image != null)
                        {
                            // The clipboard bitmap is disposed by the using block; the normalized
                            // copy passes to LoadBitmap, whose task disposes it after the scan.
                            this.LoadBitmap(Imaging.Normalize(image), "paste", null);
                            return;
                        }
                    }
                }
                if (Clipboard.ContainsFileDropList())
                {
                    var file = Clipboard.GetFileDropList().Cast<string>().FirstOrDefault(IsImageFile);
                    if (file != null) { this.LoadFile(file, "paste"); return; }
                }
            }
            catch (ExternalException) { }
            MessageBox.Show(this,
                "There's no picture on the clipboard. Copy a photo (or a photo file) first, then press Ctrl+V.",
                AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// BeginScan bumps scanGen before the value is captured, and ScanDone and ScanFailed
        /// compare against that value, so if another photo arrives while this one is being read,
        /// this result is discarded.
        /// </summary>
        private void LoadFile(string path, string origin)
        {
            this.BeginScan("Opening the photo…");
            var gen = this.scanGen;
            this.RunAsync(
                () =>
                {
                    var info = new FileInfo(path);
                    // ImageLoadException messages are shown to the user unchanged by ScanFailed
                    // and are not written to the error log.
                    if (!info.Exists) throw new ImageLoadException("The file can't be found.");
                    // 62914560 bytes is 60 × 1024 × 1024. The size is checked before
                    // File.ReadAllBytes so an oversized file is refused without being read into
                    // memory.
                    if (info.Length > 62914560L)
                        throw new ImageLoadException("The file is too large (over 60 MB). Please use a smaller photo.");
                    var data = File.ReadAllBytes(path);
                    using (var bmp = Imaging.Load(data))
                        return this.Scan(bmp, origin, null, gen);
                },
                o => this.ScanDone(o, gen),
                ex => this.ScanFailed(ex, gen), true);
        }

        /// <summary>
        /// Scans photo bytes already in memory, as sent from the phone; unlike LoadFile there is no
        /// size check here.
        /// </summary>
        private void LoadBytes(byte[] data, string origin)
        {
            this.BeginScan("Opening the photo…");
            var gen = this.scanGen;
            this.RunAsync(
                () =>
                {
                    using (var bmp = Imaging.Load(data))
                        return this.Scan(bmp, origin, null, gen);
                },
                o => this.ScanDone(o, gen),
                ex => this.ScanFailed(ex, gen), true);
        }

        /// <summary>
        /// Ownership of bmp passes to the background task, which disposes it once Scan returns or
        /// throws.
        /// </summary>
        private void LoadBitmap(Bitmap bmp, string origin, DemoSample sample)
        {
            this.BeginScan("Reading the label…");
            var gen = this.scanGen;
            this.RunAsync(
                () => { using (bmp) return this.Scan(bmp, origin, sample, gen); },
                o => this.ScanDone(o, gen),
                ex => this.ScanFailed(ex, gen), true);
        }

        private void NextSample()
        {
            // Cycles through the three samples: index 2 wraps to 0.
            this.sampleIndex = (this.sampleIndex + 1) % 3;
            var sample = DemoLabels.Create(this.sampleIndex);
            var image = sample.Image;
            // The image is taken out of the sample before scanning, so the sample object kept on
            // the outcome doesn't hold the bitmap that LoadBitmap's task disposes.
            sample.Image = null;
            this.LoadBitmap(image, "sample", sample);
        }

        /// <summary>
        /// Switches the window to the scanning view for a new photo. It must run on the UI thread
        /// before the background work starts, because the loaders capture scanGen right after it.
        /// </summary>
        private void BeginScan(string status)
        {
            // Bumping lookupGen as well makes a lookup still running for the previous photo land
            // as stale in LookupDone. lookupRunning is cleared so the new results view doesn't
            // show its progress card, and the search button it disabled is enabled again.
            this.scanGen++;
            this.lookupGen++;
            this.lookupRunning = false;
            this.label.SetSearchEnabled(true);
            // Setting the view to Scanning also lets Progress updates through, since they are only
            // applied in that view.
            this.view = View.Scanning;
            this.showNotice = false;
            this.SetSubtitle("Reading the label…");
            this.progress.Set(status, "Windows OCR reads the photo on this PC. Labels photographed sideways or upside down are turned automatically.");
            this.Rebuild(true);
        }

        // -- Scanning + lookup (background) ------------------------------

        private ScanOutcome Scan(Bitmap bmp, string origin, DemoSample sample, int gen)
        {
            // Runs on the background task. OCR reports progress through Progress tagged with this
            // scan's gen, and the origin and sample are stored on the outcome for ScanDone to
            // read.
            var outcome = OcrScanner.Scan(bmp, s => this.Progress(s, gen));
            outcome.Origin = origin;
            outcome.Sample = sample;
            // Only samples get the fallback; a user photo without OCR keeps an empty result, and
            // ScanDone asks the user to type the part number.
            if (outcome.OcrMissing && sample != null)
            {
                // No OCR engine on this PC at all: fall back to the sample's known text so that
                // the rest of the workflow (parser, lookup, explanation) can still be shown.
                outcome.Label = LabelParser.Parse(DemoLabels.KnownLines(sample));
                var pass = new OcrPass();
                pass.Lines.AddRange(DemoLabels.KnownLines(sample));
                pass.Label = outcome.Label;
                outcome.Best = pass;
            }
            return outcome;
        }

        /// <summary>
        /// Called from the OCR task. It marshals the status to the UI thread with BeginInvoke and
        /// drops it there if a newer scan started or the view has left Scanning. The catch covers
        /// the window handle going away between the check and BeginInvoke.
        /// </summary>
        private void Progress(string status, int gen)
        {
            try
            {
                if (this.IsDisposed || !this.IsHandleCreated) return;
                MethodInvoker beat = () =>
                {
                    if (gen == this.scanGen && this.view == View.Scanning)
                        this.progress.Set(status, "Windows OCR reads the photo on this PC. Labels photographed sideways or upside down are turned automatically.");
                };
                this.BeginInvoke(beat);
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Ignores failures of a scan that has been superseded. Image-load and OCR-unavailable
        /// errors are expected and shown with their own message; any other exception is logged and
        /// its message prefixed. The view returns to Start with a warning notice offering a sample.
        /// </summary>
        private void ScanFailed(Exception ex, int gen)
        {
            if (gen != this.scanGen) return;
            if (!(ex is ImageLoadException) && !(ex is OcrUnavailableException))
                KitProgram.LogError(ex);
            // Writes the error to the --test-out log when that option is set.
            this.Test("scan-error " + ex.Message);
            this.view = View.Start;
            this.notice.Set(Tone.Warn,
                ex is ImageLoadException || ex is OcrUnavailableException
                    ? ex.Message
                    : "The photo couldn't be read: " + ex.Message,
                "Show a sample", this.NextSample);
            this.showNotice = true;
            this.SetSubtitle("Couldn't read that photo");
            // ShowStart isn't used here because it would clear showNotice and hide the warning
            // just set.
            this.Rebuild(true);
            this.ContentReady();
        }

        private void ScanDone(ScanOutcome o, int gen)
        {
            // A result for a superseded scan still owns its display bitmap, and no card will take
            // it, so it is disposed here.
            if (gen != this.scanGen)
            {
                if (o != null && o.Display != null) o.Display.Dispose();
                return;
            }
            this.scan = o;
            this.lookup = null;
            // Label may be null on the outcome; an empty LabelInfo put in its place keeps the checks
            // below, and the later reads of scan.Label, simple.
            var l = o.Label ?? (o.Label = new LabelInfo());
            var best = l.Best;
            this.Test("scan rot=" + o.Rotation + " pn=" + (best != null ? best.Text : "-") +
                " V=" + l.Volts + " mAh=" + l.Mah + " Wh=" + l.Wh + " cells=" + l.Cells +
                " chem=" + l.Chemistry + " origin=" + o.Origin + " ms=" + o.Millis);

            // The notice is picked in order: sample information first, then missing OCR, then a
            // warning when little text was read; only one of them is shown.
            this.showNotice = false;
            // Counts every word OCR recognized on the best pass, 0 when no pass exists.
            var words = o.Best != null ? o.Best.AllWords.Count() : 0;
            if (o.Sample != null)
            {
                this.notice.Set(Tone.Info,
                    "Sample label " + (o.Sample.Index + 1) + " of 3 — " + o.Sample.Description +
                    ", drawn by the app and read with " + (o.OcrMissing ? "its known text (Windows OCR isn't available here)" : "the real Windows OCR") +
                    ". Battery matches come from saved sample data. Nothing here is from your battery.",
                    "Next sample", this.NextSample);
                this.showNotice = true;
            }
            else if (o.OcrMissing)
            {
                this.notice.Set(Tone.Warn,
                    (o.OcrMessage ?? "Windows OCR isn't available.") + " Meanwhile, type the part number from the label below.",
                    "Show a sample", this.NextSample);
                this.showNotice = true;
            }
            else if (words < 6 || (best == null && !l.HasSpecs))
            {
                this.notice.Set(Tone.Warn,
                    "The app could read " + (words == 0 ? "no text" : "only a little text") + " on this photo. " +
                    "Try again with good light and no glare, the label filling the frame and in focus — or type the part number below.",
                    "Tips", () => Links.Open(this, SiteLinks.Go("guide", SiteLinks.P("topic", "battery-label"))));
                this.showNotice = true;
            }

            // A rotated read gives a caption such as "turned 90° to read · " followed by the word
            // count; an upright read gives only the count.
            var turned = o.Rotation != 0 ? "turned " + o.Rotation + "° to read · " : "";
            var allWords = o.Best != null ? o.Best.AllWords.ToList() : new List<OcrWordBox>();
            this.photo.Set(o.Display, o.DisplayScale, allWords,
                best != null ? best.Words : null,
                l.VoltWords, l.CapacityWords,
                o.OcrMissing ? "no OCR on this PC" : turned + Fmt.Plural(allWords.Count, "word", "words"));
            // The display bitmap has been handed to the photo card, so the outcome drops its
            // reference.
            o.Display = null;

            // The box gets the corrected part number text, or empty when none was read, and the
            // button reads "Search again" when a number is already filled in.
            this.label.PartNumber = best != null ? best.Text : "";
            this.label.SetSearchText(best != null ? "Search again" : "Search");
            this.FillLabelCard(null);

            var lines = o.Best != null
                ? o.Best.Lines.Select(x => x.Text).ToList()
                : new List<string>();
            // Builds the notes on the text card: line and word counts, the rotation, any contrast
            // step, the OCR language and the time taken, e.g. 2345 ms shows as "2.3 s".
            var notes = o.OcrMissing
                ? "Windows OCR isn't available on this PC."
                : lines.Count == 0
                    ? "No text was recognized."
                    : Fmt.Plural(lines.Count, "line", "lines") + " · " + Fmt.Plural(allWords.Count, "word", "words") +
                      " · read" + (o.Rotation != 0 ? " at " + o.Rotation + "°" : " upright") +
                      (o.Best != null && o.Best.Enhanced ? (o.Best.Inverted ? ", inverted for contrast" : ", with extra contrast") : "") +
                      " · Windows OCR (" + (o.Language ?? "?") + ") in " + (o.Millis / 1000.0).ToString("0.0", C) +
                      " s. Serial numbers are ignored and never sent.";
            this.text.Set(notes, lines, false);

            this.view = View.Results;
            this.showLaptop = false;
            this.SetSubtitle(this.Subtitle());

            // A lookup only starts when a part number was read; otherwise a Skipped outcome makes
            // FillMatches show the type-the-number help, and the layout is done here because no
            // LookupDone will follow.
            if (best != null)
                this.StartLookup(null, true);
            else
            {
                this.lookup = new LookupOutcome { Kind = MatchKind.Skipped };
                this.FillMatches();
                this.Rebuild(true);
                this.ContentReady();
            }
        }

        /// <summary>
        /// Builds the header subtitle from the sample marker, the part number in the box (which may
        /// be typed or corrected), volts, Wh and rotation, joined with " · ". With none of these it
        /// reads "No part number found", and it is empty before any scan.
        /// </summary>
        private string Subtitle()
        {
            if (this.scan == null) return "";
            var l = this.scan.Label;
            var bits = new List<string>();
            if (this.scan.Sample != null) bits.Add("Sample label");
            var pn = this.label.PartNumber;
            if (pn.Length > 0) bits.Add(pn);
            if (l.Volts.HasValue) bits.Add(N.Volts(l.Volts.Value));
            if (l.Wh.HasValue) bits.Add(N.Wh(l.Wh.Value));
            if (this.scan.Rotation != 0) bits.Add("read at " + this.scan.Rotation + "°");
            if (bits.Count == 0) bits.Add("No part number found");
            return string.Join(" · ", bits.ToArray());
        }

        /// <summary>
        /// A non-null forcedNote replaces the usual note. Otherwise the note depends on whether a
        /// part number was read and whether it was corrected, and the tone becomes Warn only when
        /// none was read.
        /// </summary>
        private void FillLabelCard(string forcedNote)
        {
            // Without a scan or label an empty LabelInfo is used, so the card shows no part number
            // and the "not found" spec row.
            var l = this.scan != null && this.scan.Label != null ? this.scan.Label : new LabelInfo();
            var pn = l.Best;
            var from = pn != null && pn.Source != null ? "printed after “" + pn.Source + "”"
                : pn != null ? "found by its format" : null;
            string note;
            var tone = Tone.Neutral;
            if (forcedNote != null) note = forcedNote;
            else if (pn == null)
            {
                note = this.scan != null && this.scan.OcrMissing
                    ? "Type the part number from the label and click Search."
                    : "No part number found on the photo. Type it from the label and click Search.";
                tone = Tone.Warn;
            }
            else if (pn.Corrected)
                note = "Read as “" + pn.Raw + "” and corrected to " + pn.Text +
                    " (a usual O/0, I/1, S/5 or B/8 mix-up). Not right? Fix it and click Search again.";
            else
                note = "Compare it with the label. A wrong letter? Fix it and click Search again.";

            // Offers up to three other numbers from the label: the first candidate is skipped, and
            // only candidates printed after a label keyword or matching a known format are kept.
            var others = l.Candidates.Skip(1)
                .Where(c => c.Source != null || c.KnownFormat)
                .Select(c => c.Text)
                .Take(3).ToList();

            var rows = SpecRows(l);
            // When OCR is missing and no specs were read, the normal rows are replaced by one row
            // that says why.
            if (this.scan != null && this.scan.OcrMissing && !l.HasSpecs)
            {
                rows.Clear();
                rows.Add(new KvRow("Specs", "Not read — Windows OCR isn't available on this PC", Tone.Neutral));
            }
            this.label.Set(from, note, tone, others, rows);
        }

        /// <summary>
        /// Shared by the label card and CopyDetails, so both list the same rows in the same order.
        /// Each row appears only when its value was read.
        /// </summary>
        private static List<KvRow> SpecRows(LabelInfo l)
        {
            var rows = new List<KvRow>();
            if (l.Volts.HasValue)
                rows.Add(new KvRow("Voltage", N.Volts(l.Volts.Value) +
                    (l.ChargeVolts.HasValue ? "  ·  charge " + N.Volts(l.ChargeVolts.Value) : "")));
            if (l.Mah.HasValue)
                rows.Add(new KvRow("Capacity", N.Mah(l.Mah.Value) +
                    (l.MahMin.HasValue ? "  ·  rated " + N.Mah(l.MahMin.Value) : "") +
                    (l.MahCalculated ? " (calculated)" : "")));
            if (l.Wh.HasValue)
                rows.Add(new KvRow("Energy", N.Wh(l.Wh.Value) +
                    (l.WhMin.HasValue ? "  ·  rated " + N.Wh(l.WhMin.Value) : "") +
                    (l.WhCalculated ? " (calculated: V × mAh)" : "")));
            if (l.Cells.HasValue)
            {
                var cells = l.Cells.Value.ToString(C);
                // For example 6 cells with 3 in series and 2 parallel gives "6 (3 in series × 2
                // parallel)"; 3 cells with 3 in series gives "3 in series". With no parallel count
                // above 1 and a series count different from the cell count, only the number is
                // shown.
                if (l.Series.HasValue && l.Parallel.HasValue && l.Parallel.Value > 1)
                    cells += " (" + l.Series + " in series × " + l.Parallel + " parallel)";
                else if (l.Series.HasValue && l.Series.Value == l.Cells.Value)
                    cells += " in series";
                if (l.CellCode != null)
                    cells += "  ·  " + l.CellCode;
                rows.Add(new KvRow("Cells", cells));
            }
            else if (l.Series.HasValue)
                rows.Add(new KvRow("Cells", l.Series + " in series (from the voltage)"));
            if (l.Chemistry != null) rows.Add(new KvRow("Chemistry", l.Chemistry));
            if (l.Maker != null) rows.Add(new KvRow("Brand", l.Maker));
            else if (l.Best != null && l.Best.FormatMaker != null && l.Best.KnownFormat)
                rows.Add(new KvRow("Brand", "Probably " + l.Best.FormatMaker + " (from the part-number format)"));
            if (l.PackMaker != null) rows.Add(new KvRow("Cell maker", l.PackMaker));
            if (l.Date != null) rows.Add(new KvRow("Made", l.Date));
            if (l.Inconsistent)
                rows.Add(new KvRow("Check", "Voltage × mAh doesn't match Wh — one of the numbers may be misread.", Tone.Warn));
            if (!l.HasSpecs)
                rows.Add(new KvRow("Specs", "Not found on the photo"));
            return rows;
        }

        // -- Typed part number ---------------------------------------------

        private void SearchTyped(string typed)
        {
            // Cleans the typed text and refuses it, with a note and focus back in the box, when
            // its normalized form has fewer than 3 characters.
            var pn = PartNumbers.Clean(typed ?? "");
            if (PartNumbers.Norm(pn).Length < 3)
            {
                this.label.SetNote("Type at least 3 letters or digits of the part number.", Tone.Warn);
                this.label.FocusBox();
                return;
            }
            // Without a scan a typed outcome is created so StartLookup, Subtitle and the cards can
            // read scan.Label; its "typed" origin keeps the photo card out of the layout.
            if (this.scan == null)
            {
                this.scan = new ScanOutcome { Label = new LabelInfo(), Origin = "typed" };
                this.photo.Set(null, 1f, null, null, null, null, "no photo");
                this.text.Set("No photo was scanned.", null, false);
            }
            this.label.PartNumber = pn;
            this.label.SetSearchText("Search again");
            this.label.SetNote("Searching for " + pn + "…", Tone.Neutral);
            this.view = View.Results;
            // Passes false so the page keeps its scroll position while the lookup runs.
            this.StartLookup(pn, false);
        }

        /// <summary>
        /// Bumps lookupGen so a result from any earlier lookup is dropped in LookupDone. It shows
        /// the lookup progress card and disables Search until LookupDone, or the next BeginScan,
        /// enables it again.
        /// </summary>
        private void StartLookup(string typed, bool scrollTop)
        {
            this.lookupGen++;
            var gen = this.lookupGen;
            this.lookupRunning = true;
            // A typed number takes priority over the scanned one; with neither, the query is
            // empty.
            var q = typed ?? (this.scan.Label.Best != null ? this.scan.Label.Best.Text : "");
            this.lookupProgress.Set("Looking up " + q + " on lanmelio.com…",
                "Only the part number" + (this.scan.Label.Wh.HasValue ? " and the capacity" : "") + " are sent. The photo stays on this PC.");
            this.label.SetSearchEnabled(false);
            this.Rebuild(scrollTop);
            var info = this.scan.Label;
            // Bundled sample data is used for sample scans and in --demo mode.
            var bundled = this.scan.Sample != null || this.demoFlag;
            this.RunAsync(
                () =>
                {
                    if (this.offline)
                    {
                        // Never touch the network, but still prove the search/offline UI paths.
                        var local = LabelLookup.Find(info, typed, true);
                        // In offline mode only a sample-data result or a Skipped outcome is kept;
                        // anything else becomes an Error outcome, so the offline run shows the
                        // "couldn't reach" card.
                        if (!local.FromSample && local.Kind != MatchKind.Skipped)
                            local = new LookupOutcome { Kind = MatchKind.Error, Query = q, Error = "Offline test mode (--offline)." };
                        return local;
                    }
                    return LabelLookup.Find(info, typed, bundled);
                },
                lo => this.LookupDone(lo, gen),
                ex =>
                {
                    // A failure of a superseded lookup is ignored; otherwise it is logged and
                    // becomes an Error outcome passed through LookupDone, so it follows the same
                    // display path as a normal result.
                    if (gen != this.lookupGen) return;
                    KitProgram.LogError(ex);
                    this.LookupDone(new LookupOutcome { Kind = MatchKind.Error, Query = q, Error = ex.Message }, gen);
                }, true);
        }

        private void LookupDone(LookupOutcome lo, int gen)
        {
            // Results from a lookup that a newer lookup or a new scan has superseded are discarded
            // here.
            if (gen != this.lookupGen) return;
            this.lookup = lo;
            this.lookupRunning = false;
            this.showAllMatches = false;
            this.label.SetSearchEnabled(true);
            this.Test("lookup kind=" + lo.Kind + " query=" + lo.Query + " matched=" + lo.MatchedPn +
                " requests=" + lo.Requests + " sample=" + lo.FromSample +
                " batteries=" + (lo.Response != null ? lo.Response.Batteries.Count : 0));

            // For an exact match whose part number differs from the one in the box (compared after
            // Norm), the box takes the site's spelling in upper case. The note says whether
            // another candidate on the label matched or the site spells the read number
            // differently.
            if (lo.Kind == MatchKind.Exact && lo.MatchedPn != null)
            {
                var pn = lo.MatchedPn;
                var typedPn = this.label.PartNumber;
                var used = this.FindCandidate(pn);
                if (PartNumbers.Norm(pn) != PartNumbers.Norm(typedPn))
                {
                    this.label.PartNumber = pn.ToUpperInvariant();
                    var read = this.scan.Label.Best;
                    // swapped means the match came from a different candidate than the one picked
                    // as best, such as a second number printed on the label.
                    var swapped = used != null && read != null && !ReferenceEquals(used, read);
                    var why = swapped
                        ? "Found by the other number on the label, " + pn + ". "
                        : "Read as “" + typedPn + "” — lanmelio.com knows it as " + pn + ". ";
                    this.FillLabelCard(why + "Not your battery? Fix the number and click Search again.");
                }
                else if (this.scan.Label.Best != null && PartNumbers.Norm(this.scan.Label.Best.Text) == PartNumbers.Norm(pn))
                    this.FillLabelCard(null);
                else
                    this.label.SetNote("Found on lanmelio.com.", Tone.Good);
                // Moves the photo highlights to the words of the candidate that matched.
                if (used != null) this.photo.SetHighlights(used.Words);
            }
            else if (lo.Kind == MatchKind.Similar || lo.Kind == MatchKind.None)
                this.label.SetNote("No exact match for " + lo.Query +
                    " on lanmelio.com. Check every letter against the label (0/O, 1/I, 5/S, 8/B) and search again.", Tone.Warn);
            else if (lo.Kind == MatchKind.Error)
                this.label.SetNote("The search didn't go through — see below.", Tone.Warn);

            // The matches card, subtitle and layout are refreshed for every outcome kind, not only
            // exact matches.
            this.FillMatches();
            this.SetSubtitle(this.Subtitle());
            this.Rebuild(false);
            this.ContentReady();
        }

        /// <summary>
        /// Finds the label candidate matching pn after Norm, by its text, raw OCR reading or any
        /// variant. Returns null without a scan or when none match.
        /// </summary>
        private PnCandidate FindCandidate(string pn)
        {
            if (this.scan == null || this.scan.Label == null) return null;
            var norm = PartNumbers.Norm(pn);
            return this.scan.Label.Candidates.FirstOrDefault(c =>
                PartNumbers.Norm(c.Text) == norm || PartNumbers.Norm(c.Raw) == norm ||
                c.Variants.Any(v => PartNumbers.Norm(v) == norm));
        }

        // -- Match results -------------------------------------------------

        // Two batteries can share a part number, so the specs read from the label travel with the link.
        private string BatteryLink(string pn)
        {
            // The Wh and maker hint are added only when they were read from the label.
            var l = this.scan != null ? this.scan.Label : null;
            var args = SiteLinks.P("pn", pn);
            if (l != null && l.Wh.HasValue) args["wh"] = SiteLinks.Num(l.Wh.Value);
            if (l != null && l.MakerHint != null) args["maker"] = l.MakerHint;
            return SiteLinks.Go("battery", args);
        }

        /// <summary>
        /// Refills the matches card from the last lookup outcome, treating a null lookup as
        /// Skipped. showLaptop is reset first and set again only by an exact match with a laptop
        /// name.
        /// </summary>
        private void FillMatches()
        {
            var lo = this.lookup;
            var items = new List<Item>();
            this.showLaptop = false;
            this.matches.TitleNote = null;
            var q = lo != null ? lo.Query : null;
            var r = lo != null ? lo.Response : null;
            switch (lo != null ? lo.Kind : MatchKind.Skipped)
            {
                case MatchKind.Exact:
                    this.matches.Title = "Matching batteries on lanmelio.com";
                    this.matches.TitleNote = "Exact match for " + lo.MatchedPn +
                        (r.PartCount > 0 ? " · " + Fmt.Plural(r.PartCount.Value, "battery", "batteries") + " on the site" : "") +
                        (lo.FromSample ? " · sample data" : "");
                    // Up to 5 batteries are all listed; with more, 4 are listed plus a summary
                    // row. For example 7 batteries show 4, then "3 more batteries" with their
                    // distinct part numbers.
                    var shown = this.showAllMatches || r.Batteries.Count <= 5 ? r.Batteries.Count : 4;
                    foreach (var b in r.Batteries.Take(shown))
                        items.Add(this.BatteryItem(b, lo.MatchedPn));
                    if (shown < r.Batteries.Count)
                    {
                        var more = r.Batteries.Count - shown;
                        var o = new Item(Tone.Neutral,
                            Fmt.Plural(more, "more battery", "more batteries") + " for this part number",
                            string.Join(", ", r.Batteries.Skip(shown).Select(b => b.PartNumber).Where(p => p != null).Distinct().ToArray()))
                            { Glyph = MoreGlyphs.ChevronDown };
                        // Show all refills from the stored outcome without a new lookup and only
                        // relays out the cards.
                        o.WithAction("Show all", MoreGlyphs.ChevronDown, () => { this.showAllMatches = true; this.FillMatches(); this.Relayout(); });
                        items.Add(o);
                    }
                    if (r.Batteries.Count == 0)
                        items.Add(new Item(Tone.Info, lo.MatchedPn + " is known on lanmelio.com",
                            "The site knows this part number but lists no battery for it yet.") { Glyph = MoreGlyphs.Search });
                    // Prefers the part page from the response, then its search page, then a link
                    // built from the matched number and label specs.
                    var open = r.PartUrl ?? r.SearchUrl ?? this.BatteryLink(lo.MatchedPn);
                    var allForPart = new Item(Tone.Neutral, "All batteries and laptops for " + lo.MatchedPn,
                        "Originals and compatible replacements, the laptop models they fit, and how to check the connector before you buy.")
                        { Glyph = Glyphs.Globe };
                    allForPart.WithAction("Open on lanmelio.com", Glyphs.Globe, () => Links.Open(this, open));
                    items.Add(allForPart);
                    if (r.LaptopName != null)
                    {
                        this.showLaptop = true;
                        this.laptopCta.Set("Parts for your " + r.LaptopName, "Chargers, keyboards and other parts that fit this laptop.",
                            "See this laptop",
                            null);
                        var laptopUrl = r.LaptopUrl ?? SiteLinks.Go("laptop", SiteLinks.P("model", r.LaptopName));
                        // The action is set after Set, which received null, and it opens the
                        // laptop URL from the response or one built from the laptop name.
                        this.laptopCta.PrimaryAction = () => Links.Open(this, laptopUrl);
                    }
                    break;
                case MatchKind.Similar:
                    this.matches.Title = "Similar part numbers on lanmelio.com";
                    this.matches.TitleNote = "No exact match for " + q;
                    items.Add(new Item(Tone.Warn, "Not an exact match — compare before you buy",
                        "lanmelio.com doesn't list " + q + " itself. These batteries have part numbers close to what the app read; maybe one letter was misread. Compare them with your label, or fix the number above and search again."));
                    foreach (var b in r.Batteries)
                        items.Add(this.BatteryItem(b, null));
                    items.Add(this.SearchItem(q, r));
                    break;
                case MatchKind.None:
                    this.matches.Title = "Not found yet";
                    items.Add(new Item(Tone.Warn, "lanmelio.com doesn't list " + q + " yet",
                        "Check the part number above against the label — photos can mix up 0/O, 1/I, 5/S and 8/B — and search again. The label may also show another number (FRU, SP/N, Model, Type) worth trying."));
                    items.Add(this.SearchItem(q, r));
                    var guide = new Item(Tone.Neutral, "Where is the part number on a battery label?",
                        "A short guide to P/N, FRU, Model and Type numbers, Wh and mAh.") { Glyph = MoreGlyphs.Document };
                    guide.WithAction("Read the guide", Glyphs.Globe,
                        () => Links.Open(this, SiteLinks.Go("guide", SiteLinks.P("topic", "battery-label"))));
                    items.Add(guide);
                    break;
                case MatchKind.Error:
                    this.matches.Title = "Couldn't reach lanmelio.com";
                    var bad = new Item(Tone.Bad, "The search didn't go through", (lo.Error ?? "No connection.") +
                        " Your scan is fine — check the internet connection and try again.");
                    // Retry searches the number now in the box, captured when the card is filled,
                    // or the failed query when the box is empty.
                    var retryPn = this.label.PartNumber;
                    bad.WithAction("Try again", Glyphs.Refresh, () => this.SearchTyped(retryPn.Length > 0 ? retryPn : q));
                    items.Add(bad);
                    if (!string.IsNullOrEmpty(q))
                    {
                        var search = new Item(Tone.Neutral, "Search in the browser instead",
                            "Opens lanmelio.com with " + q + (this.scan != null && this.scan.Label.Wh.HasValue
                                ? " and " + N.Wh(this.scan.Label.Wh.Value) : "") + ".")
                            { Glyph = Glyphs.Globe };
                        search.WithAction("Search lanmelio.com", Glyphs.Globe, () => Links.Open(this, this.BatteryLink(q)));
                        items.Add(search);
                    }
                    break;
                default:
                    this.matches.Title = "No part number found";
                    var lbl = this.scan != null ? this.scan.Label : null;
                    items.Add(new Item(Tone.Warn, "Type the part number to find matching batteries",
                        "The app couldn't find a part number on this photo. Type it in the box above — it is usually printed after P/N, FRU, Model or Type — or try a sharper photo: good light, no glare, the label filling the frame."));
                    // Without a part number, a capacity search is offered when Wh was read, adding
                    // the voltage to the text and the maker hint to the link.
                    if (lbl != null && lbl.Wh.HasValue)
                    {
                        var byWh = new Item(Tone.Neutral, "Search by capacity",
                            "Batteries around " + N.Wh(lbl.Wh.Value) +
                            (lbl.Volts.HasValue ? " and " + N.Volts(lbl.Volts.Value) : "") +
                            " on lanmelio.com — check the part number before you buy.")
                            { Glyph = MoreGlyphs.Search };
                        var p = SiteLinks.P("wh", SiteLinks.Num(lbl.Wh.Value));
                        if (lbl.MakerHint != null) p["maker"] = lbl.MakerHint;
                        byWh.WithAction("Search lanmelio.com", Glyphs.Globe, () => Links.Open(this, SiteLinks.Go("battery", p)));
                        items.Add(byWh);
                    }
                    var guide2 = new Item(Tone.Neutral, "Where is the part number on a battery label?",
                        "A short guide to P/N, FRU, Model and Type numbers, Wh and mAh.") { Glyph = MoreGlyphs.Document };
                    guide2.WithAction("Read the guide", Glyphs.Globe,
                        () => Links.Open(this, SiteLinks.Go("guide", SiteLinks.P("topic", "battery-label"))));
                    items.Add(guide2);
                    break;
            }
            this.matches.SetItems(items);
        }

        /// <summary>
        /// Uses the site's own search URL from the response when it has one, otherwise a link built
        /// from the query and label specs.
        /// </summary>
        private Item SearchItem(string q, LookupResponse r)
        {
            var url = r != null && r.SearchUrl != null ? r.SearchUrl : this.BatteryLink(q);
            var item = new Item(Tone.Neutral, "Search lanmelio.com for " + q,
                "Full-text search across all batteries, part numbers and laptop models on the site.") { Glyph = MoreGlyphs.Search };
            item.WithAction("Search lanmelio.com", Glyphs.Globe, () => Links.Open(this, url));
            return item;
        }

        private Item BatteryItem(FoundBattery b, string matchedPn)
        {
            // Chips compare the battery with the label: a voltage difference over 0.6 V warns;
            // otherwise the relative energy difference decides between same, similar, more or less
            // capacity.
            var l = this.scan != null ? this.scan.Label : null;
            var item = new Item(Tone.Info, b.Title ?? b.PartNumber, null) { Glyph = Glyphs.Battery };
            if (l != null && l.Volts.HasValue && b.VoltageV.HasValue)
            {
                var dv = Math.Abs(b.VoltageV.Value - l.Volts.Value);
                double? dwh = null;
                if (l.Wh.HasValue && b.CapacityWh.HasValue)
                {
                    // Relative difference, e.g. a 51 Wh battery against a 50 Wh label gives +0.02,
                    // which is within 0.025 and counts as the same specs.
                    dwh = (b.CapacityWh.Value - l.Wh.Value) / l.Wh.Value;
                    // When the label also has a rated minimum, the smaller difference wins: a 48
                    // Wh battery against 50 Wh typical and 48 Wh rated gives -0.04 first, then 0
                    // against the rated value.
                    if (l.WhMin.HasValue && Math.Abs((b.CapacityWh.Value - l.WhMin.Value) / l.WhMin.Value) < Math.Abs(dwh.Value))
                        dwh = (b.CapacityWh.Value - l.WhMin.Value) / l.WhMin.Value;
                }
                // For example 11.1 V against 11.4 V is 0.3 V apart and passes, while 11.1 V
                // against 14.8 V gets the warning; without both Wh values no capacity chip is
                // added.
                if (dv > 0.6)
                { item.Chip("Different voltage — check", Tone.Warn); item.Tone = Tone.Warn; }
                else if (dwh != null && Math.Abs(dwh.Value) <= 0.025)
                { item.Chip("Same specs as your label", Tone.Good); item.Tone = Tone.Good; }
                else if (dwh != null && Math.Abs(dwh.Value) <= 0.08)
                    item.Chip("Similar capacity", Tone.Info);
                else if (dwh != null && dwh.Value > 0)
                    item.Chip("More capacity", Tone.Info);
                else if (dwh != null)
                    item.Chip("Less capacity", Tone.Neutral);
            }
            if (b.PartNumber != null)
                item.Chip(b.PartNumber, matchedPn != null && PartNumbers.Norm(b.PartNumber) == PartNumbers.Norm(matchedPn) ? Tone.Good : Tone.Neutral);
            if (b.Kind != null)
                item.Chip(char.ToUpperInvariant(b.Kind[0]) + b.Kind.Substring(1));
            if (b.VoltageV.HasValue) item.Chip(N.Volts(b.VoltageV.Value));
            if (b.CapacityWh.HasValue) item.Chip(N.Wh(b.CapacityWh.Value));
            if (b.CapacityMah.HasValue) item.Chip(N.Mah(b.CapacityMah.Value));
            if (b.Cells.HasValue) item.Chip(Fmt.Plural(b.Cells.Value, "cell", "cells"));
            if (b.Technology != null) item.Chip(b.Technology);
            item.Detail = FitsText(b);
            // Links fall back to a built search using the battery's part number, then the matched
            // number, then an empty one.
            var url = b.Url ?? this.BatteryLink(b.PartNumber ?? matchedPn ?? "");
            item.WithAction("See on lanmelio.com", Glyphs.Globe, () => Links.Open(this, url));
            return item;
        }

        /// <summary>Laptop models the battery fits — and whether there are more.</summary>
        private static string FitsText(FoundBattery b)
        {
            var names = new List<string>();
            foreach (var m in b.TopModels)
            {
                // Drop a trailing note in parentheses.
                var name = Regex.Replace(m, @"\s*\([^)]*\)\s*$", "").Trim();
                // Names that become empty or repeat after the trailing note is stripped are
                // skipped.
                if (name.Length > 0 && !names.Contains(name)) names.Add(name);
            }
            // Without any names, only the model count is stated, and nothing when that is missing
            // or zero.
            if (names.Count == 0)
                return b.ModelCount > 0 ? "Fits " + Fmt.Plural(b.ModelCount.Value, "laptop model", "laptop models") + "." : null;
            var text = "Fits " + string.Join(", ", names.Take(4).ToArray());
            // Remaining models are counted against the names shown. Example: ModelCount 10 with
            // 3 top models gives "Fits A, B, C and 7 more models."
            var more = b.ModelCount.HasValue ? b.ModelCount.Value - Math.Min(4, names.Count) : 0;
            if (more > 0) text += " and " + Fmt.Plural(more, "more model", "more models");
            return text + ".";
        }

        // -- Phone photo ---------------------------------------------------

        private void OpenPhone()
        {
            // Shows the phone card and, unless in demo mode or a server is still running, starts a
            // new server on the LAN address or on the --phone-bind address.
            this.phoneVisible = true;
            if (this.demoPhone)
                this.phoneCard.ShowCode(FakePhoneUrl, DateTime.UtcNow.AddMinutes(9).AddSeconds(12),
                    "Waiting for a photo…");
            else if (this.server == null || !this.server.Running)
            {
                // Clears any stopped server reference before a new one is started.
                this.StopServer();
                IPAddress address = null;
                string adapter = null;
                if (this.phoneBind != null)
                {
                    // An unparsable --phone-bind value becomes null and gets the no-network error,
                    // rather than falling back to address detection.
                    if (!IPAddress.TryParse(this.phoneBind, out address)) address = null;
                }
                else
                    address = PhoneServer.FindLanAddress(out adapter);
                if (address == null)
                    this.phoneCard.ShowError("This PC isn't connected to a home or office network (Wi-Fi or cable with a router), so your phone can't reach it. Connect the PC to the same Wi-Fi as your phone and click Try again — or send the photo to yourself and drop it into this window.");
                else
                {
                    try
                    {
                        this.server = PhoneServer.Start(address, AppInfo.SiteUrl("/apps/battery-label-scanner") + "&utm_campaign=phone");
                        // Each handler captures its own server so OnPhonePhoto and OnPhoneExpired
                        // can tell whether it is still the current one.
                        var served = this.server;
                        this.server.PhotoReceived += bytes => this.OnPhonePhoto(served, bytes);
                        this.server.Expired += () => this.OnPhoneExpired(served);
                        this.server.RequestHandled += what => this.Test("request " + what);
                        this.phoneCard.ShowCode(served.Url, served.ExpiresUtc,
                            "Waiting for a photo" + (adapter != null ? " on " + adapter : "") + "…");
                        this.Test("phone-url " + served.Url);
                    }
                    catch (System.Net.Sockets.SocketException ex)
                    {
                        this.server = null;
                        this.phoneCard.ShowError("The app couldn't open a network port (" + ex.SocketErrorCode +
                            "). A firewall or security app may block it. Send the photo to yourself and drop it into this window instead.");
                    }
                }
            }
            this.Rebuild(true);
            // Content is only reported ready from the start page; in other views the scan and
            // lookup paths report it.
            if (this.view == View.Start)
                this.ContentReady();
        }

        /// <summary>
        /// Raised by the phone server when a photo arrives. The work is moved to the UI thread with
        /// BeginInvoke and skipped there if this server is no longer the current one.
        /// </summary>
        private void OnPhonePhoto(PhoneServer s, byte[] bytes)
        {
            try
            {
                if (this.IsDisposed || !this.IsHandleCreated) return;
                MethodInvoker invoke = () =>
                {
                    if (!ReferenceEquals(s, this.server)) return;
                    this.Test("phone-photo bytes=" + bytes.Length);
                    this.phoneCard.SetStatus("Photo received at " + DateTime.Now.ToString("HH:mm", C) +
                        " — reading the label. Send another any time.", Tone.Good);
                    // Starts a scan straight away; if one is running, BeginScan's counter bump
                    // makes its result be discarded.
                    this.LoadBytes(bytes, "phone");
                };
                this.BeginInvoke(invoke);
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Raised when the phone link lifetime runs out; on the UI thread it clears the server, if
        /// still current, and leaves the card showing a stopped message.
        /// </summary>
        private void OnPhoneExpired(PhoneServer s)
        {
            try
            {
                if (this.IsDisposed || !this.IsHandleCreated) return;
                MethodInvoker invoke = () =>
                {
                    if (!ReferenceEquals(s, this.server)) return;
                    this.server = null;
                    this.Test("phone-expired");
                    this.phoneCard.Stopped("Stopped after 10 minutes to keep your PC private. Click Start again for a new code.");
                    this.Relayout();
                };
                this.BeginInvoke(invoke);
            }
            catch (InvalidOperationException) { }
        }

        private void ClosePhone()
        {
            this.StopServer();
            // The server is stopped before the card is hidden, so no further photos arrive for a
            // card no longer shown.
            this.phoneVisible = false;
            this.Rebuild(false);
        }

        /// <summary>
        /// Safe to call repeatedly: without a server it does nothing, and the reference is cleared
        /// after stopping.
        /// </summary>
        private void StopServer()
        {
            if (this.server != null)
            {
                this.server.Stop();
                this.Test("phone-stopped");
                this.server = null;
            }
        }

        // -- Drag and drop -------------------------------------------------

        private void EnableDrop(Control c)
        {
            // HashSet.Add returns false for a control already hooked, which ends the recursion for
            // it. New children are hooked as they are added, and disposed controls leave the set.
            if (!this.dropHooked.Add(c)) return;
            c.AllowDrop = true;
            c.DragEnter += this.OnDragEnter;
            // DragOver uses the same handler so the effect stays correct while the pointer moves.
            c.DragOver += this.OnDragEnter;
            c.DragLeave += delegate { this.start.Highlight = false; };
            c.DragDrop += this.OnDragDrop;
            c.ControlAdded += (sender, e) => this.EnableDrop(e.Control);
            c.Disposed += delegate { this.dropHooked.Remove(c); };
            foreach (Control child in c.Controls)
                this.EnableDrop(child);
        }

        /// <summary>
        /// Returns the first dropped file with an image extension, else the first file of any kind,
        /// and null when no file list is present. For example dropping notes.txt and label.jpg
        /// picks label.jpg.
        /// </summary>
        private static string DroppedFile(IDataObject data)
        {
            if (data == null || !data.GetDataPresent(DataFormats.FileDrop)) return null;
            var files = data.GetData(DataFormats.FileDrop) as string[];
            return files == null ? null : files.FirstOrDefault(IsImageFile) ?? files.FirstOrDefault();
        }

        /// <summary>
        /// Accepts a file list or a bitmap as a copy; the drop zone is highlighted only on the
        /// start page.
        /// </summary>
        private void OnDragEnter(object sender, DragEventArgs e)
        {
            var ok = DroppedFile(e.Data) != null || e.Data.GetDataPresent(DataFormats.Bitmap);
            e.Effect = ok ? DragDropEffects.Copy : DragDropEffects.None;
            if (ok && this.view == View.Start)
                this.start.Highlight = true;
        }

        private void OnDragDrop(object sender, DragEventArgs e)
        {
            this.start.Highlight = false;
            var path = DroppedFile(e.Data);
            if (path != null)
            {
                // The load is queued with BeginInvoke, so it runs after this drop handler has
                // returned.
                this.BeginInvoke(new MethodInvoker(() => this.LoadFile(path, "drop")));
            }
            else if (e.Data.GetDataPresent(DataFormats.Bitmap))
            {
                var image = e.Data.GetData(DataFormats.Bitmap) as Image;
                // A dropped bitmap is normalized and scanned directly, without a file.
                if (image != null) this.LoadBitmap(Imaging.Normalize(image), "drop", null);
            }
        }

        // -- Details -------------------------------------------------------

        private void CopyDetails()
        {
            // Does nothing before any scan or typed search. The text lists the part number in the
            // box, up to three other numbers, the spec rows and either the matched batteries or a
            // search link.
            if (this.scan == null) return;
            var l = this.scan.Label;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Battery label" + (this.scan.Sample != null ? " (sample)" : "") + " — read by " + AppInfo.ProductName);
            var pn = this.label.PartNumber;
            sb.AppendLine("Part number: " + (pn.Length > 0 ? pn : "not found"));
            // Unlike the label card, the other numbers here exclude the box's number by value
            // instead of skipping the first candidate, so a typed or corrected number isn't listed
            // twice.
            var others = l.Candidates
                .Where(c => PartNumbers.Norm(c.Text) != PartNumbers.Norm(pn) && (c.Source != null || c.KnownFormat))
                .Select(c => c.Text).Take(3).ToList();
            if (others.Count > 0) sb.AppendLine("Other numbers on the label: " + string.Join(", ", others.ToArray()));
            foreach (var row in SpecRows(l)) sb.AppendLine(row.Label + ": " + row.Value);
            // Matched or similar batteries are listed only when the response has some; otherwise,
            // as without any response, a search link is added when a part number is present.
            if (this.lookup != null && this.lookup.Response != null)
            {
                if ((this.lookup.Kind == MatchKind.Exact || this.lookup.Kind == MatchKind.Similar) && this.lookup.Response.Batteries.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine(this.lookup.Kind == MatchKind.Exact ? "Matching batteries on lanmelio.com:" : "Similar part numbers on lanmelio.com (not an exact match):");
                    foreach (var b in this.lookup.Response.Batteries)
                        sb.AppendLine("- " + (b.Title ?? b.PartNumber) + (b.Url != null ? "  " + b.Url : ""));
                }
                else if (pn.Length > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("Search on lanmelio.com: " + this.BatteryLink(pn));
                }
            }
            else if (pn.Length > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Search on lanmelio.com: " + this.BatteryLink(pn));
            }
            try
            {
                Clipboard.SetText(sb.ToString());
                this.SetSubtitle("Details copied to the clipboard");
                // The subtitle shows the copy confirmation for 2.5 seconds, then the normal
                // subtitle is rebuilt unless the window is gone.
                var t = new Timer { Interval = 2500 };
                t.Tick += (s, e) =>
                {
                    t.Stop();
                    t.Dispose();
                    if (!this.IsDisposed) this.SetSubtitle(this.Subtitle());
                };
                t.Start();
            }
            catch (ExternalException)
            {
                MessageBox.Show(this, "The clipboard is busy. Please try again.",
                    AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        // -- Card content ---------------------------------------------------

        private List<Item> TipItems()
        {
            // Fixed tips for the start and scanning views.
            return new List<Item>
            {
                new Item(Tone.Info, "Good light, no glare", "Daylight or a bright room. If the label shines, tilt the battery a little until the reflection is gone.") { Glyph = MoreGlyphs.Lightbulb },
                new Item(Tone.Info, "Fill the frame with the label", "Get close enough that the small print is sharp, and tap the screen to focus.") { Glyph = MoreGlyphs.Photo },
                new Item(Tone.Info, "Any angle works", "Sideways and upside-down photos are turned automatically; dark labels with white print are fine too.") { Glyph = Glyphs.Refresh },
                new Item(Tone.Info, "No cable needed", "From phone shows a QR code: scan it, take the photo, and it arrives here over your Wi-Fi.") { Glyph = MoreGlyphs.Phone },
            };
        }

        /// <summary>
        /// Fixed safety items; unlike the tip items, the first two have no glyph set.
        /// </summary>
        private List<Item> SafetyItems()
        {
            return new List<Item>
            {
                new Item(Tone.Bad, "Swollen, hot or damaged? Stop using it",
                    "A bulging case, a lifted touchpad or keyboard, a hot or hissing battery or a sweet chemical smell are danger signs. Shut the laptop down, unplug it and keep it away from anything that can burn."),
                new Item(Tone.Warn, "Don't puncture, bend or heat it",
                    "Never pry a swollen battery out with metal tools. If you're not sure, let a repair shop remove it."),
                new Item(Tone.Info, "Recycle it properly", "Take old batteries to a battery collection point or an electronics store. Tape over the contacts; never put them in household waste.") { Glyph = MoreGlyphs.Recycle },
                new Item(Tone.Good, "Match the replacement", "Same part number (or one listed as compatible), same voltage and the same connector. Capacity (Wh) may differ a little."),
            };
        }

        /// <summary>
        /// Three items for the "More for your battery" card; the first gets the primary action
        /// button.
        /// </summary>
        private List<Item> NextItems()
        {
            var analyzer = new Item(Tone.Good, "Check the health of the battery in this laptop", "Battery Analyzer, our free app, shows wear, cycle count and how long the battery really lasts.") { Glyph = MoreGlyphs.Health };
            analyzer.WithAction("Get Battery Analyzer", Glyphs.Download, () => Links.Open(this, AppInfo.StoreUrl(BatteryAnalyzerStoreId)));
            analyzer.ActionKind = ButtonKind.Primary;
            var guide = new Item(Tone.Info, "How to read a battery label", "What P/N, FRU, Wh, mAh and codes like 3ICP6/54/90 mean.") { Glyph = MoreGlyphs.Document };
            guide.WithAction("Read the guide", Glyphs.Globe, () => Links.Open(this, SiteLinks.Go("guide", SiteLinks.P("topic", "battery-label"))));
            var care = new Item(Tone.Info, "Make the new battery last longer", "Simple charging habits that slow down wear.") { Glyph = MoreGlyphs.Lightbulb };
            care.WithAction("Battery care tips", Glyphs.Globe, () => Links.Open(this, SiteLinks.Go("guide", SiteLinks.P("topic", "battery-life"))));
            return new List<Item> { analyzer, guide, care };
        }

        // -- Diagnostics ---------------------------------------------------

        private void Test(string line)
        {
            // Appends a timestamped line to the --test-out file and does nothing without that
            // option. I/O and access errors are swallowed so a failed write doesn't interrupt the
            // caller.
            if (this.testOut == null) return;
            lock (this.testLock)
            {
                try
                {
                    File.AppendAllText(this.testOut, DateTime.Now.ToString("HH:mm:ss.fff", C) + " " + line + Environment.NewLine);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
