/*
 * Runs a small borderless, always-on-top WinForms card that mirrors a status string read from the
 * file given by -StateFile, drawn as three bulbs, a label and short animations. Two sources feed
 * the single OnTick path: a one-second timer and a FileSystemWatcher. OnTick reads the file,
 * decides whether the card should expand or tuck against a screen edge, updates the tooltip and
 * redraws, and starts or stops a 33 ms animation timer that repaints through RenderFrame.
 * RenderFrame and RenderSnapshot both draw through PaintCard on top of a static layer built by
 * NewBackground; that layer is cached by pixel size and must be dropped through RefreshBackground
 * whenever the background image changes. Window position, log, click requests and the background
 * copy live in one folder under local application data.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

internal static class Program {
    // Logical size of the always-on-top card: one row, small and quiet.
    // A click (press and release without movement) opens DeepSeek Harness;
    // idle seconds push it against the nearest screen edge, leaving a
    // 22px tab visible. Hovering or any activity expands it again.
    private const int ExpandedWidth = 150;
    private const int CollapsedWidth = 22;
    private const int WindowHeight = 42;
    /// <summary>
    /// Milliseconds, compared against Unix-millisecond differences in OnTick; because OnTick polls
    /// every second, an idle card whose idle period starts at t collapses on the tick at t+3000,
    /// the first one past 2500.
    /// </summary>
    private const int IdleCollapseDelay = 2500;
    private const double WindowOpacity = 0.92;
    /// <summary>
    /// Manhattan distance in pixels: a press and release whose cursor ever strays 3 right and 2
    /// down (5 &gt; 4) counts as a drag, not a click.
    /// </summary>
    private const int ClickSlop = 4;

    private static Color cardTop = Color.FromArgb(255, 30, 35, 48);
    private static Color cardBottom = Color.FromArgb(255, 13, 16, 23);
    private static Color textColor = Color.FromArgb(245, 232, 236, 245);
    private static Color edgeColor = Color.FromArgb(26, 255, 255, 255);
    private static Color dimEdge = Color.FromArgb(46, 255, 255, 255);
    private static Color shineColor = Color.FromArgb(140, 255, 255, 255);
    /// <summary>
    /// Alpha of the top gloss in NewBackground; 0 skips the gloss entirely.
    /// </summary>
    private static int highlightAlpha = 16;
    /// <summary>
    /// Peak alpha at the centre of the moving sweep band in PaintCard.
    /// </summary>
    private static int sweepAlpha = 60;
    /// <summary>
    /// Alpha of an unlit bulb when no background image is loaded; with an image, DrawLight uses 96
    /// instead.
    /// </summary>
    private static int dimLightAlpha = 58;

    private static readonly Color Red = Color.FromArgb(255, 77, 79);
    private static readonly Color Amber = Color.FromArgb(255, 176, 32);
    private static readonly Color Green = Color.FromArgb(34, 197, 94);
    private static readonly Color IdleColor = Color.FromArgb(122, 128, 144);

    /// <summary>
    /// Decoded background image owned by this class; LoadBackground disposes and replaces it, and
    /// null means the plain gradient card.
    /// </summary>
    private static Bitmap background;
    private static string backgroundFile;

    private static Form form;
    private static BufferedPicture picture;
    private static ToolTip tooltip;
    private static Timer animTimer;
    private static Timer tickTimer;
    /// <summary>
    /// Path from -StateFile; without it and without -Snapshot, Main exits before any window exists.
    /// </summary>
    private static string stateFile;
    private static string positionFile;
    private static string logPath;
    /// <summary>
    /// Stays 0 when -ParentPid is absent or unparsable, which disables the parent liveness check.
    /// </summary>
    private static int parentPid;
    /// <summary>
    /// Any value other than running, waiting or done is drawn and labelled as idle.
    /// </summary>
    private static string current = "idle";
    /// <summary>
    /// Unix milliseconds until which the done flash animates; derived from the file's timestamp
    /// plus 8000.
    /// </summary>
    private static long flashUntil;
    private static bool dragging;
    private static bool moved;
    private static bool hover;
    private static bool collapsed;
    private static Point dragOrigin;
    private static int dragOffsetX;
    private static int dragOffsetY;
    /// <summary>
    /// Expanded position remembered while the card is tucked; int.MinValue means not yet known.
    /// </summary>
    private static int homeX = int.MinValue;
    private static int homeY = int.MinValue;
    private static int ticks;
    /// <summary>
    /// 0 while work is active; otherwise the Unix millisecond time the current idle stretch began.
    /// </summary>
    private static long idleSince;
    /// <summary>
    /// Animation position in [0, 1), advanced by animTimer and read by PaintCard.
    /// </summary>
    private static double animPhase;
    private static int runs;
    private static int waits;
    private static FileSystemWatcher watcher;
    /// <summary>
    /// 0 or 1, changed only through Interlocked because watcher events arrive on pool threads.
    /// </summary>
    private static int watchPending;

    /// <summary>
    /// bgCache holds the static layer; frame is the bitmap shown by picture and repainted in full
    /// on every RenderFrame.
    /// </summary>
    private static Bitmap bgCache;
    private static Bitmap frame;
    /// <summary>
    /// Rounded outline built by NewBackground and reused by PaintCard to clip the sweep and the
    /// flash wash.
    /// </summary>
    private static GraphicsPath cardPath;
    /// <summary>
    /// Dedup keys; setting lastVisual to empty forces the next UpdateVisual to redraw.
    /// </summary>
    private static string lastVisual = string.Empty;
    private static string lastTip = string.Empty;
    private static string bgKey = string.Empty;
    /// <summary>
    /// Set only for PNG snapshots, where PaintCard uses greyscale anti-aliasing for text instead of
    /// ClearType.
    /// </summary>
    private static bool snapshotMode;

    [STAThread]
    private static void Main(string[] args) {
        // Extra switches: "-Snapshot <file> [-State x] [-Phase p]" renders
        // one card frame as PNG and exits, and "-Collapsed" starts tucked
        // against the screen edge.
        string snapshotPath = null;
        string snapshotState = "running";
        double snapshotPhase = 0.15;
        // The bound stops one short of the end so every matched switch has a value; a valued
        // switch given last is ignored.
        for (int j = 0; j < args.Length - 1; j++) {
            if (args[j] == "-StateFile") {
                stateFile = args[j + 1];
            }
            else if (args[j] == "-ParentPid") {
                // On a failed parse TryParse writes 0, so the card runs without a parent check.
                int.TryParse(args[j + 1], out parentPid);
            }
            else if (args[j] == "-Snapshot") {
                snapshotPath = args[j + 1];
            }
            else if (args[j] == "-State") {
                snapshotState = args[j + 1];
            }
            else if (args[j] == "-Phase") {
                // Invariant culture makes "0.5" parse the same under any locale; a failed parse
                // leaves the phase at 0.
                double.TryParse(
                    args[j + 1],
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out snapshotPhase);
            }
        }
        // -Collapsed takes no value, so it is searched across the whole array rather than in the
        // loop.
        if (Array.IndexOf(args, "-Collapsed") >= 0) {
            collapsed = true;
        }
        // Any exception from the native call is swallowed and start-up continues.
        try {
            Native.SetProcessDPIAware();
        }
        catch {
        }
        // The background is loaded before the snapshot branch so snapshots include the chosen
        // image.
        backgroundFile = BackgroundFile();
        LoadBackground();
        // Snapshot mode never creates a window; with scale 3 an expanded card (150x42) becomes a
        // 450x126 PNG, a collapsed one 66x126.
        if (!string.IsNullOrEmpty(snapshotPath)) {
            current = snapshotState;
            animPhase = snapshotPhase;
            RenderSnapshot(snapshotPath, 3);
            return;
        }
        if (string.IsNullOrEmpty(stateFile)) {
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        BuildUi();
        // Records whether a parent process is watched and whether a background image loaded.
        Log("start pid=" +
            Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) +
            " state=" + current +
            " backend=" + (parentPid > 0 ? "host" : "standalone") +
            " background=" + (background != null ? "yes" : "no"));
        // Blocks until the form closes, either from the menu or when OnTick finds the parent
        // process gone.
        Application.Run(form);
        Log("exit");
    }

    /// <summary>
    /// Parsed state file: State label, At timestamp (Unix ms, 0 if absent), and the running and
    /// waiting counts.
    /// </summary>
    private struct LightState {
        public string State;
        public long At;
        public int Runs;
        public int Waits;
    }

    private static void BuildUi() {
        // Order matters here: position is restored and clamped before the home is recorded, and
        // the picture must exist before SetCollapsed renders.
        positionFile = PositionFile();
        form = new Form();
        form.FormBorderStyle = FormBorderStyle.None;
        form.StartPosition = FormStartPosition.Manual;
        form.TopMost = true;
        form.ShowInTaskbar = false;
        form.BackColor = cardBottom;
        form.Opacity = WindowOpacity;
        form.Width = ExpandedWidth;
        form.Height = WindowHeight;
        int savedX;
        int savedY;
        // A saved position is used only if IsOnScreen accepts it; otherwise the card sits at the
        // primary working area's bottom-right, 24 px above the bottom, e.g. Left 1770, Top 974 for
        // a 1920x1040 area.
        if (LoadPosition(out savedX, out savedY)) {
            form.Left = savedX;
            form.Top = savedY;
        }
        else {
            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            form.Left = work.Right - ExpandedWidth;
            form.Top = work.Bottom - WindowHeight - 24;
        }
        KeepOnScreen();
        // From here on homeX is never int.MinValue, so SavePosition always writes the home rather
        // than the live position.
        homeX = form.Left;
        homeY = form.Top;

        picture = new BufferedPicture();
        picture.Dock = DockStyle.Fill;
        picture.BackColor = cardBottom;
        picture.SizeMode = PictureBoxSizeMode.Normal;
        form.Controls.Add(picture);
        tooltip = new ToolTip();
        tooltip.InitialDelay = 600;
        tooltip.ReshowDelay = 200;
        tooltip.AutoPopDelay = 8000;
        tooltip.ShowAlways = true;
        UpdateRegion();
        // -Collapsed only set the flag, so the tab is laid out here once the picture exists.
        if (collapsed) {
            // Reset first because SetCollapsed returns early when the flag already matches.
            collapsed = false;
            SetCollapsed(true);
        }

        picture.MouseDown += delegate(object s, MouseEventArgs e) {
            if (e.Button != MouseButtons.Left) {
                return;
            }
            dragging = true;
            moved = false;
            dragOrigin = Cursor.Position;
            // Offsets are in screen coordinates, so the window tracks the cursor directly even
            // though the picture itself moves under it.
            dragOffsetX = form.Left - dragOrigin.X;
            dragOffsetY = form.Top - dragOrigin.Y;
            // Capture keeps MouseMove arriving when a fast drag leaves the small card.
            picture.Capture = true;
            Log("mouse down " + e.X + "," + e.Y);
        };
        picture.MouseMove += delegate(object s, MouseEventArgs e) {
            if (!dragging) {
                return;
            }
            Point now = Cursor.Position;
            if (Math.Abs(now.X - dragOrigin.X) + Math.Abs(now.Y - dragOrigin.Y) > ClickSlop) {
                // Once set, moved stays true for this press even if the cursor comes back to the
                // start.
                moved = true;
            }
            // The window follows the cursor even inside the slop, so a jittery click shifts it
            // slightly without that position being saved.
            form.Left = now.X + dragOffsetX;
            form.Top = now.Y + dragOffsetY;
        };
        picture.MouseUp += delegate(object s, MouseEventArgs e) {
            if (e.Button != MouseButtons.Left) {
                return;
            }
            if (!dragging) {
                return;
            }
            dragging = false;
            picture.Capture = false;
            Log("mouse up " + e.X + "," + e.Y + " moved=" + moved);
            // A click neither clamps nor saves the position; it only opens the host window.
            if (!moved) {
                ActivateApp();
                return;
            }
            KeepOnScreen();
            // Dragging the tucked tab does not change the home, so SavePosition keeps writing the
            // last expanded position.
            if (!collapsed) {
                homeX = form.Left;
                homeY = form.Top;
            }
            SavePosition();
        };
        // Hovering always restores the card (and keeps it expanded); it
        // never opens anything -- a click does that.
        picture.MouseEnter += delegate(object s, EventArgs e) {
            // hover also blocks the idle collapse in OnTick until MouseLeave clears it.
            hover = true;
            if (collapsed) {
                SetCollapsed(false);
            }
        };
        picture.MouseLeave += delegate(object s, EventArgs e) {
            hover = false;
        };
        picture.DoubleClick += delegate(object s, EventArgs e) {
            // Runs in addition to the ActivateApp call each unmoved MouseUp makes.
            ActivateApp();
        };

        // Items in order: open the host window, choose a background, clear it, re-show the window,
        // reset position, and close the card.
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("回到 DeepSeek Harness", null, delegate(object s, EventArgs e) {
            ActivateApp();
        });
        menu.Items.Add("选择背景图…", null, delegate(object s, EventArgs e) {
            ChooseBackground();
        });
        menu.Items.Add("清除背景图", null, delegate(object s, EventArgs e) {
            ClearBackground();
        });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("重新显示", null, delegate(object s, EventArgs e) {
            Reload();
        });
        menu.Items.Add("重置位置", null, delegate(object s, EventArgs e) {
            ResetPosition();
        });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("关闭红绿灯", null, delegate(object s, EventArgs e) {
            form.Close();
        });
        picture.ContextMenuStrip = menu;
        // Attached to both controls so a right click works wherever it lands.
        form.ContextMenuStrip = menu;

        animTimer = new Timer();
        // About 30 frames per second; each tick adds 66/3200 = 0.020625 to the phase, so one full
        // cycle takes about 48.5 ticks, roughly 1.6 s. OnTick starts and stops this timer.
        animTimer.Interval = 33;
        animTimer.Tick += delegate(object s, EventArgs e) {
            animPhase = (animPhase + 66.0 / 3200.0) % 1.0;
            RenderFrame();
        };

        tickTimer = new Timer();
        // The once-a-second poll keeps the card updating even when the watcher could not be
        // created.
        tickTimer.Interval = 1000;
        tickTimer.Tick += delegate(object s, EventArgs e) {
            OnTick();
        };
        tickTimer.Start();

        StartWatcher();

        form.Shown += delegate(object s, EventArgs e) {
            // Extended styles need the real handle, which exists once the form is shown; the
            // region is set again at the final size.
            HideFromSwitcher();
            UpdateRegion();
            UpdateVisual();
        };
        form.FormClosed += delegate(object s, FormClosedEventArgs e) {
            // Timers stop before the bitmaps are disposed so no further tick paints into a
            // disposed frame.
            tickTimer.Stop();
            animTimer.Stop();
            if (watcher != null) {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
                watcher = null;
            }
            if (bgCache != null) bgCache.Dispose();
            if (frame != null) frame.Dispose();
            if (cardPath != null) cardPath.Dispose();
        };
    }

    private static void StartWatcher() {
        try
        {
            // Watches only this one file name in its directory; any failure leaves watcher null
            // and relies on polling alone.
            string dir = Path.GetDirectoryName(Path.GetFullPath(stateFile));
            string name = Path.GetFileName(stateFile);
            watcher = new FileSystemWatcher(dir, name);
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
            watcher.Changed += OnStateFileChanged;
            watcher.Created += OnStateFileChanged;
            watcher.Renamed += OnStateFileChanged;
            watcher.EnableRaisingEvents = true;
        }
        catch
        {
            watcher = null;
        }
    }

    private static void OnStateFileChanged(object sender, FileSystemEventArgs e) {
        // Coalesce bursts of events into a single refresh, marshalled
        // onto the UI thread.
        if (Interlocked.Exchange(ref watchPending, 1) == 1) {
            return;
        }
        try {
            form.BeginInvoke(new Action(delegate {
                // Cleared before OnTick, so a write during that tick schedules one more refresh
                // instead of being lost.
                Interlocked.Exchange(ref watchPending, 0);
                if (!form.IsDisposed) {
                    OnTick();
                }
            }));
        }
        catch {
            // BeginInvoke throws when the form has no handle; resetting the flag lets a later
            // event try again.
            Interlocked.Exchange(ref watchPending, 0);
        }
    }

    private static void OnTick() {
        ticks++;
        // Runs every 10th call, about every 10 s, sooner when watcher events add calls;
        // GetProcessById throws when the process no longer exists, which closes the card.
        if (parentPid > 0 && ticks % 10 == 0) {
            try {
                Process.GetProcessById(parentPid);
            }
            catch {
                form.Close();
                return;
            }
        }
        // The file is the only input; runs and waits are overwritten on every call.
        LightState file = ReadState();
        if (file.State != current) {
            current = file.State;
        }
        runs = file.Runs;
        waits = file.Waits;
        // flashUntil only moves forward: a done written at At = 5000 gives 13000, and rereading
        // the same file keeps it. A done file more than 8 s old gives no flash.
        if (file.State == "done" && file.At > 0 && file.At + 8000 > flashUntil) {
            flashUntil = file.At + 8000;
        }
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        bool active = current == "running" || current == "waiting";
        // Any live work expands the card; otherwise it tucks itself away
        // once there has been nothing to watch for a while.
        if (active) {
            idleSince = 0;
            SetCollapsed(false);
        }
        else {
            if (idleSince == 0) {
                idleSince = now;
            }
            // Hover and an already tucked card both skip the collapse; idleSince stays set, so the
            // collapse follows on the first tick after the mouse leaves.
            if (!hover && !collapsed && now - idleSince > IdleCollapseDelay) {
                SetCollapsed(true);
            }
        }
        UpdateTooltip();
        UpdateVisual();
        RepairRegionIfEmpty();
        // Animation runs while work is active or the done flash is live.
        bool animate = active || now < flashUntil;
        if (animate) {
            if (!animTimer.Enabled) animTimer.Start();
        } else if (animTimer.Enabled) {
            animTimer.Stop();
            // After stopping, one last redraw replaces the mid-animation frame with a static one.
            UpdateVisual();
            RenderFrame();
        }
    }

    private static void UpdateTooltip() {
        string tip;
        if (current == "running") {
            // Counts appear only when above zero; otherwise a generic running or waiting text is
            // shown.
            tip = runs > 0 ? "深求：" + runs + " 个会话运行中" : "深求：运行中";
        }
        else if (current == "waiting") {
            tip = waits > 0 ? "深求：" + waits + " 个会话等待你处理" : "深求：等待你处理";
        }
        else if (current == "done") {
            tip = "深求：已全部完成";
        }
        else {
            tip = "深求：空闲";
        }
        tip += "\n单击回到 DeepSeek Harness";
        // Skipping an unchanged tip avoids calling SetToolTip every second.
        if (tip == lastTip) {
            return;
        }
        lastTip = tip;
        if (tooltip != null && picture != null) {
            tooltip.SetToolTip(picture, tip);
        }
    }

    // Redraw only when something visual changed.
    private static void UpdateVisual() {
        bool flashing = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < flashUntil;
        // The key holds only state, flash and collapse; phase changes are painted by animTimer,
        // not here.
        string visual = current + "|" + flashing + "|" + collapsed;
        if (visual == lastVisual) {
            return;
        }
        lastVisual = visual;
        Log("visual " + visual + " at " + form.Left + "," + form.Top + " " + form.Width + "x" + form.Height);
        RenderFrame();
    }

    private static void SetCollapsed(bool value) {
        // Setting the current value is a no-op, which BuildUi relies on when it resets the flag
        // first.
        if (collapsed == value) {
            return;
        }
        Screen screen = Screen.FromControl(form);
        Rectangle work = screen.WorkingArea;
        if (value) {
            if (homeX == int.MinValue) {
                homeX = form.Left;
                homeY = form.Top;
            }
            // The nearer edge is chosen by comparing centres: a card at Left 1770 with width 150
            // has centre 1845, right of 960 on a 1920-wide area, so it tucks to x 1898.
            bool left = form.Left + form.Width / 2 < work.Left + work.Width / 2;
            int cy = form.Top;
            if (cy < work.Top) cy = work.Top;
            // Only the vertical position is clamped, keeping the full 42 px tab inside the working
            // area.
            if (cy + WindowHeight > work.Bottom) cy = work.Bottom - WindowHeight;
            collapsed = true;
            form.SetBounds(left ? work.Left : work.Right - CollapsedWidth, cy, CollapsedWidth, WindowHeight);
        }
        else {
            // Expanding returns to the home, clamped to the current screen's working area, or to
            // the default bottom-right spot when no home is known.
            int cx = homeX == int.MinValue ? work.Right - ExpandedWidth : homeX;
            int cy = homeY == int.MinValue ? work.Bottom - WindowHeight - 24 : homeY;
            if (cx < work.Left) cx = work.Left;
            if (cx + ExpandedWidth > work.Right) cx = work.Right - ExpandedWidth;
            if (cy < work.Top) cy = work.Top;
            if (cy + WindowHeight > work.Bottom) cy = work.Bottom - WindowHeight;
            collapsed = false;
            form.SetBounds(cx, cy, ExpandedWidth, WindowHeight);
        }
        // The new size needs a new region, and lastVisual is cleared so the card is redrawn at
        // that size.
        UpdateRegion();
        lastVisual = string.Empty;
        UpdateVisual();
    }

    // Plain rounded window region: the window shape follows the card.
    private static void UpdateRegion() {
        int w = form.Width;
        int h = form.Height;
        if (w < 8 || h < 8) {
            return;
        }
        // r is the arc's bounding box, so corners have radius r/2: 7 px on the 150x42 card, 5.5 px
        // on the 22x42 tab where r is 11.
        int r = Math.Min(14, Math.Min(w / 2, h / 2));
        if (r < 2) {
            r = 2;
        }
        using (GraphicsPath path = new GraphicsPath()) {
            path.AddArc(0, 0, r, r, 180, 90);
            path.AddArc(w - r, 0, r, r, 270, 90);
            path.AddArc(w - r, h - r, r, r, 0, 90);
            path.AddArc(0, h - r, r, r, 90, 90);
            path.CloseFigure();
            form.Region = new Region(path);
        }
    }
    private static void RepairRegionIfEmpty() {
        // Rebuild the window region if it has become empty or degenerate.
        try {
            // A scratch region for GetWindowRgn to copy into; it is deleted below whichever branch
            // runs.
            IntPtr rgn = Native.CreateRectRgn(0, 0, 0, 0);
            int kind = Native.GetWindowRgn(form.Handle, rgn);
            bool broken;
            if (kind == Native.NULLREGION) {
                broken = true;
            }
            else if (kind == Native.SIMPLEREGION || kind == Native.COMPLEXREGION) {
                Native.RECT box;
                broken = Native.GetRgnBox(rgn, out box) == 0 ||
                         box.Right - box.Left < 8 || box.Bottom - box.Top < 8;
            }
            else {
                // Any other result, including an error when no window region is set, also triggers
                // a rebuild.
                broken = true;
            }
            Native.DeleteObject(rgn);
            if (broken) {
                Log("region was empty; rebuilt at " + form.Width + "x" + form.Height);
                UpdateRegion();
                form.Invalidate();
            }
        }
        catch {
        }
    }

    private static void Reload() {
        // Re-show the window on request and force a fresh redraw.
        try {
            form.Hide();
            // Blocks the UI thread for 80 ms between hide and show.
            Thread.Sleep(80);
            form.Show();
            // TopMost is set again after the show.
            form.TopMost = true;
            UpdateRegion();
            lastVisual = string.Empty;
            UpdateVisual();
        }
        catch {
        }
    }

    private static void HideFromSwitcher() {
        try {
            int style = Native.GetWindowLong(form.Handle, Native.GWL_EXSTYLE);
            // Dropping WS_EX_APPWINDOW and adding WS_EX_TOOLWINDOW keeps the card out of the
            // taskbar and Alt+Tab list.
            style = (style & ~Native.WS_EX_APPWINDOW) | Native.WS_EX_TOOLWINDOW;
            Native.SetWindowLong(form.Handle, Native.GWL_EXSTYLE, style);
        }
        catch {
        }
    }

    private static void Log(string message) {
        // A small local log file, emptied once it grows past 64 KB.
        try {
            // The folder is created and the path cached on the first call; later calls reuse
            // logPath.
            if (logPath == null) {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dsh-completion-traffic-light");
                Directory.CreateDirectory(dir);
                logPath = Path.Combine(dir, "window.log");
            }
            FileInfo info = new FileInfo(logPath);
            // The check runs before each append, so the file is cleared once it passes 65536 bytes
            // and starts over.
            if (info.Exists && info.Length > 65536) {
                File.WriteAllText(logPath, string.Empty);
            }
            File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine);
        }
        catch {
        }
    }

    // A single click on the card opens DeepSeek Harness: it leaves an
    // open request file and brings the running instance's main window
    // to the front.
    private static void ActivateApp() {
        // The request file is written first, whether or not a matching process is found.
        WriteOpenRequest();
        try {
            // Only the first process with a non-zero main window is raised; processes without a
            // visible main window are skipped.
            foreach (Process process in Process.GetProcessesByName("DeepSeek Harness")) {
                IntPtr handle = process.MainWindowHandle;
                if (handle == IntPtr.Zero) {
                    continue;
                }
                // A minimised window is restored before being brought forward.
                if (Native.IsIconic(handle)) {
                    Native.ShowWindow(handle, Native.SW_RESTORE);
                }
                Native.SetForegroundWindow(handle);
                return;
            }
        }
        catch {
        }
    }

    // Signal "the user clicked the traffic light"; the file is rewritten
    // wholesale on every click.
    private static void WriteOpenRequest() {
        try {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "dsh-completion-traffic-light"
            );
            Directory.CreateDirectory(dir);
            // The file holds only the click time in Unix milliseconds.
            File.WriteAllText(
                Path.Combine(dir, "open-request.txt"),
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture)
            );
            Log("click -> open request");
        }
        catch {
        }
    }

    /// <summary>
    /// Returns null when the folder cannot be created; LoadPosition and SavePosition then do
    /// nothing.
    /// </summary>
    private static string PositionFile() {
        try {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dsh-completion-traffic-light");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "window-pos.txt");
        }
        catch {
            return null;
        }
    }

    private static bool LoadPosition(out int x, out int y) {
        x = 0;
        y = 0;
        try {
            if (positionFile == null || !File.Exists(positionFile)) {
                return false;
            }
            // Expects exactly "x,y" with integers; any other shape returns false and the default
            // position is used.
            string[] parts = File.ReadAllText(positionFile).Trim().Split(new char[] { ',' });
            if (parts.Length != 2) {
                return false;
            }
            if (!int.TryParse(parts[0], out x)) {
                return false;
            }
            if (!int.TryParse(parts[1], out y)) {
                return false;
            }
            return IsOnScreen(x, y);
        }
        catch {
            return false;
        }
    }

    private static void SavePosition() {
        try {
            if (positionFile == null) {
                return;
            }
            // Saves the home rather than the live position, so the tucked tab's edge position is
            // never persisted.
            int x = homeX == int.MinValue ? form.Left : homeX;
            int y = homeY == int.MinValue ? form.Top : homeY;
            File.WriteAllText(positionFile, x.ToString() + "," + y.ToString());
        }
        catch {
        }
    }

    private static void ResetPosition() {
        try {
            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            homeX = work.Right - ExpandedWidth;
            homeY = work.Bottom - WindowHeight - 24;
            // A tucked card stays at the right edge at the new home height until it expands.
            if (collapsed) {
                form.SetBounds(work.Right - CollapsedWidth, homeY, CollapsedWidth, WindowHeight);
            }
            else {
                form.SetBounds(homeX, homeY, ExpandedWidth, WindowHeight);
            }
            KeepOnScreen();
            UpdateRegion();
            SavePosition();
            lastVisual = string.Empty;
            UpdateVisual();
        }
        catch {
        }
    }

    // A saved position counts only if more than half of the card lands
    // inside some screen's working area.
    private static bool IsOnScreen(int x, int y) {
        // The test always uses the expanded size: at x 1850 on a 1920-wide screen the overlap is
        // 70 px, not above 75, so that position is rejected.
        Rectangle card = new Rectangle(x, y, ExpandedWidth, WindowHeight);
        foreach (Screen screen in Screen.AllScreens) {
            Rectangle overlap = Rectangle.Intersect(screen.WorkingArea, card);
            if (overlap.Width > card.Width / 2 && overlap.Height > card.Height / 2) {
                return true;
            }
        }
        return false;
    }

    private static void KeepOnScreen() {
        try {
            Screen screen = Screen.FromRectangle(new Rectangle(form.Left, form.Top, form.Width, form.Height));
            Rectangle work = screen.WorkingArea;
            // Each test lets the card hang off an edge while at least 24 px stay inside; at width
            // 150, Left -130 leaves 20 px and snaps to work.Left, Left -120 leaves 30 and is kept.
            if (form.Left < work.Left - form.Width + 24) {
                form.Left = work.Left;
            }
            if (form.Top < work.Top - form.Height + 24) {
                form.Top = work.Top;
            }
            if (form.Left > work.Right - 24) {
                form.Left = work.Right - form.Width;
            }
            if (form.Top > work.Bottom - 24) {
                form.Top = work.Bottom - form.Height;
            }
        }
        catch {
        }
    }

    // An optional background image is drawn behind the card body, under a
    // translucent wash that follows its average brightness so the lights
    // stay readable, and the label gets a soft shadow.
    private static string BackgroundFile() {
        try {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dsh-completion-traffic-light");
            Directory.CreateDirectory(dir);
            // One fixed file name for any format; Bitmap detects the format from the content.
            return Path.Combine(dir, "background.img");
        }
        catch {
            return null;
        }
    }

    private static void LoadBackground() {
        if (background != null) {
            background.Dispose();
            background = null;
        }
        try {
            if (backgroundFile == null || !File.Exists(backgroundFile)) {
                return;
            }
            // Reading into memory and copying into a new Bitmap releases both file and stream,
            // which a stream-based GDI+ Bitmap would otherwise need kept open; the copy can then
            // be overwritten or deleted.
            byte[] bytes = File.ReadAllBytes(backgroundFile);
            using (MemoryStream stream = new MemoryStream(bytes)) {
                using (Bitmap loaded = new Bitmap(stream)) {
                    background = new Bitmap(loaded);
                }
            }
        }
        catch {
            background = null;
        }
    }

    private static void ChooseBackground() {
        try {
            using (OpenFileDialog dialog = new OpenFileDialog()) {
                dialog.Title = "选择背景图";
                dialog.Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp;*.gif";
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog() != DialogResult.OK) {
                    return;
                }
                // The copy overwrites any previous background; the old image is disposed inside
                // LoadBackground.
                File.Copy(dialog.FileName, backgroundFile, true);
                LoadBackground();
                RefreshBackground();
            }
        }
        catch {
        }
    }

    private static void ClearBackground() {
        try {
            if (backgroundFile != null && File.Exists(backgroundFile)) {
                File.Delete(backgroundFile);
            }
        }
        catch {
        }
        // Runs even if the delete failed, so the card shows whatever file is still there.
        LoadBackground();
        RefreshBackground();
    }

    private static void RefreshBackground() {
        // Dropping bgCache makes the next RenderFrame rebuild both layers; clearing lastVisual
        // makes UpdateVisual actually draw.
        if (bgCache != null) {
            bgCache.Dispose();
            bgCache = null;
        }
        bgKey = string.Empty;
        lastVisual = string.Empty;
        UpdateVisual();
    }

    private static LightState ReadState() {
        LightState state;
        state.State = "idle";
        state.At = 0;
        state.Runs = 0;
        state.Waits = 0;
        try {
            if (!File.Exists(stateFile)) {
                return state;
            }
            // Format is "state|runs|waits:timestamp": "done|0|0:5000" gives done, 0, 0 and At
            // 5000. A missing or empty file means idle.
            string raw = File.ReadAllText(stateFile).Trim();
            if (raw.Length == 0) {
                return state;
            }
            int colon = raw.IndexOf(':');
            string label = colon < 0 ? raw : raw.Substring(0, colon);
            long parsedAt;
            // Only the first colon splits; a timestamp that does not parse leaves At at 0, which
            // means no flash.
            if (colon >= 0 && long.TryParse(raw.Substring(colon + 1), out parsedAt)) {
                state.At = parsedAt;
            }
            string[] parts = label.Split(new char[] { '|' });
            if (parts.Length > 0) state.State = parts[0];
            if (parts.Length > 1) int.TryParse(parts[1], out state.Runs);
            if (parts.Length > 2) int.TryParse(parts[2], out state.Waits);
        }
        catch {
            // A read error keeps the shown state instead of dropping to idle, and At 0 avoids a
            // new flash.
            state.State = current;
            state.At = 0;
        }
        return state;
    }

    private static Color StateColor(string state) {
        if (state == "running") return Red;
        if (state == "waiting") return Amber;
        if (state == "done") return Green;
        // Unknown states share the idle colour, as they share the idle label below.
        return IdleColor;
    }

    private static string StateLabel(string state) {
        if (state == "running") return "运行中";
        if (state == "waiting") return "待处理";
        if (state == "done") return "已完成";
        return "待命";
    }

    private static double AverageLuma(Bitmap bmp, int w, int h) {
        long sum = 0;
        int count = 0;
        // Samples every second pixel, skipping a 2 px border; a 150x42 card gives 73 by 19 = 1387
        // samples.
        for (int y = 2; y < h - 2; y += 2) {
            for (int x = 2; x < w - 2; x += 2) {
                Color c = bmp.GetPixel(x, y);
                // Integer Rec. 601 luma weights scaled by 1000, giving 0..255 per sample.
                sum += (c.R * 299 + c.G * 587 + c.B * 114) / 1000;
                count++;
            }
        }
        // Returns 0..1, or 0.5 when the bitmap is too small to sample.
        return count == 0 ? 0.5 : (double)sum / count / 255.0;
    }

    // Static part of the card: the background image (scaled to COVER the
    // expanded card) under the brightness wash, or without one the card's
    // own dark gradient; then the top gloss and the soft edge.
    private static Bitmap NewBackground(int w, int h) {
        Bitmap bmp = new Bitmap(w, h);
        using (Graphics g = Graphics.FromImage(bmp)) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Same rounded geometry as UpdateRegion, so the painted card matches the window shape.
            int r = Math.Min(14, Math.Min(w / 2, h / 2));
            if (r < 2) {
                r = 2;
            }
            if (cardPath != null) cardPath.Dispose();
            cardPath = new GraphicsPath();
            cardPath.AddArc(0, 0, r, r, 180, 90);
            cardPath.AddArc(w - r, 0, r, r, 270, 90);
            cardPath.AddArc(w - r, h - r, r, r, 0, 90);
            cardPath.AddArc(0, h - r, r, r, 90, 90);
            cardPath.CloseFigure();
            g.SetClip(cardPath);
            if (background != null) {
                // The image always covers the expanded width; when collapsed it is shifted left by
                // ExpandedWidth - w, so the tab shows the right-hand strip of the same picture.
                double expandedWidth = collapsed ? ExpandedWidth : w;
                // Cover scaling: a 300x100 image takes max(0.5, 0.42) = 0.5, drawn 150x50 at x 0,
                // y -4, so it spills evenly top and bottom.
                double scale = Math.Max(expandedWidth / background.Width, h / (double)background.Height);
                int drawW = (int)Math.Ceiling(background.Width * scale);
                int drawH = (int)Math.Ceiling(background.Height * scale);
                int drawX = (int)((expandedWidth - drawW) / 2.0) - (collapsed ? ExpandedWidth - w : 0);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(background, new Rectangle(drawX, (h - drawH) / 2, drawW, drawH));
                // Measured after the image is drawn and before the wash, so the wash strength
                // follows the image itself.
                double luma = AverageLuma(bmp, w, h);
                // Brighter images get a heavier wash: luma 0..1 maps to 150..235 at one end and
                // 92..174 at the other; the 0-degree brush runs left to right.
                int topWash = 150 + (int)(luma * 85);
                int bottomWash = 92 + (int)(luma * 82);
                if (collapsed) {
                    // The narrow tab gets an even wash.
                    topWash = bottomWash;
                }
                using (LinearGradientBrush wash = new LinearGradientBrush(
                        new Rectangle(0, 0, Math.Max(2, w), Math.Max(2, h)),
                        Color.FromArgb(topWash, 8, 11, 18),
                        Color.FromArgb(bottomWash, 8, 11, 18), 0f)) {
                    g.FillRectangle(wash, 0, 0, w, h);
                }
            } else {
                using (LinearGradientBrush fill = new LinearGradientBrush(
                        new Rectangle(0, 0, w, h), cardTop, cardBottom, 90f)) {
                    g.FillRectangle(fill, 0, 0, w, h);
                }
            }
            // The gloss covers the top half, fading from highlightAlpha to transparent.
            int gloss = Math.Max(2, h / 2);
            if (highlightAlpha > 0) {
                using (LinearGradientBrush shine = new LinearGradientBrush(
                        new Rectangle(0, 0, w, gloss),
                        Color.FromArgb(highlightAlpha, 255, 255, 255),
                        Color.FromArgb(0, 255, 255, 255), 90f)) {
                    g.FillRectangle(shine, 0, 0, w, gloss);
                }
            }
            // The edge is stroked after the clip is removed so its outer half is not cut off.
            g.ResetClip();
            using (Pen edge = new Pen(edgeColor, 1f)) {
                g.DrawPath(edge, cardPath);
            }
        }
        return bmp;
    }

    // A traffic-light bulb: a coloured disc with a soft outer glow and a
    // small bright spot for the lit state, a faint disc otherwise.
    private static void DrawLight(Graphics g, int cx, int cy, Color color,
            bool active, double glow, int radius = 7) {
        if (!active) {
            // Unlit bulbs are drawn more opaque over a background image so they stay visible
            // through it.
            int darkAlpha = background != null ? 96 : dimLightAlpha;
            int darkEdgeAlpha = background != null ? 112 : dimEdge.A;
            using (SolidBrush dark = new SolidBrush(Color.FromArgb(darkAlpha, color))) {
                g.FillEllipse(dark, cx - radius, cy - radius, radius * 2, radius * 2);
            }
            using (Pen edge = new Pen(Color.FromArgb(darkEdgeAlpha, dimEdge))) {
                g.DrawEllipse(edge, cx - radius, cy - radius, radius * 2 - 1, radius * 2 - 1);
            }
            return;
        }
        double k = radius / 7.0;      // glow scales with bulb size
        // At radius 7 the halos reach 20, 15 and 11 px; the collapsed radius 5 gives 14, 10 and 7.
        int[] reach = new int[] { (int)(20 * k), (int)(15 * k), (int)(11 * k) };
        int[] alpha = new int[] { 18, 38, 58 };
        for (int i = 0; i < reach.Length; i++) {
            // Halo alphas scale with glow: glow 0.5 turns 18, 38, 58 into 9, 19, 29.
            int a = Math.Min(255, (int)(alpha[i] * glow));
            if (a <= 0) {
                continue;
            }
            using (SolidBrush halo = new SolidBrush(Color.FromArgb(a, color))) {
                g.FillEllipse(halo, cx - reach[i], cy - reach[i], reach[i] * 2, reach[i] * 2);
            }
        }
        using (SolidBrush core = new SolidBrush(color)) {
            g.FillEllipse(core, cx - radius, cy - radius, radius * 2, radius * 2);
        }
        using (SolidBrush spot = new SolidBrush(shineColor)) {
            // Highlight spot one radius wide and 4 px tall near the bulb's top-left.
            g.FillEllipse(spot, cx - radius + 2, cy - radius + 1, radius, 4);
        }
    }

    // Paint the live card at the window's current size into a cached back
    // buffer, then refresh the picture exactly once.
    private static void RenderFrame() {
        if (picture == null) {
            return;
        }
        int w = picture.ClientSize.Width;
        int h = picture.ClientSize.Height;
        // Skips paints before layout gives the picture a real size.
        if (w <= 2 || h <= 2) {
            return;
        }
        string key = w.ToString() + "x" + h.ToString();
        // Both bitmaps are rebuilt only when the size changes, and frame is handed to the picture
        // again.
        if (bgCache == null || bgKey != key) {
            if (bgCache != null) bgCache.Dispose();
            if (frame != null) frame.Dispose();
            bgCache = NewBackground(w, h);
            frame = new Bitmap(w, h);
            bgKey = key;
            picture.Image = frame;
        }
        // picture shows 'frame': paint into it, then refresh once
        using (Graphics g = Graphics.FromImage(frame)) {
            PaintCard(g, w, h);
        }
        picture.Refresh();
    }

    // Render one card into a PNG at 'scale' times the card size.
    private static void RenderSnapshot(string path, int scale) {
        int w = collapsed ? CollapsedWidth : ExpandedWidth;
        int h = WindowHeight;
        snapshotMode = true;
        // The static layer is built at card size and scaled up with the rest, so the image is
        // interpolated while shapes and text are drawn at full resolution.
        bgCache = NewBackground(w, h);
        using (Bitmap image = new Bitmap(w * scale, h * scale)) {
            using (Graphics g = Graphics.FromImage(image)) {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.ScaleTransform(scale, scale);
                PaintCard(g, w, h);
            }
            image.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }
    }

    // One whole card: the cached background, three bulbs, a traffic-light
    // sweep for running/waiting, a done burst and colour-coded state text.
    private static void PaintCard(Graphics g, int w, int h) {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = snapshotMode ? TextRenderingHint.AntiAliasGridFit : TextRenderingHint.ClearTypeGridFit;
        g.DrawImageUnscaled(bgCache, 0, 0);
        string st = current;
        double p = animPhase;
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        bool flash = now < flashUntil;
        // The inner term runs 0..1, so pulse runs 0.5..1: phase 0.25 gives 1.0, phase 0.75 gives
        // 0.5.
        double pulse = 0.5 + 0.5 * (0.5 + 0.5 * Math.Sin(p * Math.PI * 2.0));

        Color stateColor = StateColor(st);
        if (collapsed) {
            // The tab shows one radius-5 bulb; glow swings 0.35..0.7 while active and stays at
            // 0.595 otherwise, and idle draws it unlit. Returning here skips all text and effects.
            double collapsedPulse = (st == "running" || st == "waiting") ? pulse : 0.85;
            DrawLight(g, w / 2, h / 2, stateColor, st != "idle", collapsedPulse * 0.7, 5);
            return;
        }

        // light sweep for active states: a moving highlight on a clip of
        // the card's rounded outline
        if ((st == "running" || st == "waiting") && cardPath != null) {
            double leftProgress = p % 1.0;
            int band = 52;
            // The band travels from x -52 at phase 0 to w + 52 at phase 1; on a 150 px card at
            // phase 0.5 it starts at 75.
            int start = (int)(-band + leftProgress * (w + band * 2));
            Rectangle sweep = new Rectangle(start, 0, band, h);
            Color sweepTransparent = Color.FromArgb(0, stateColor.R, stateColor.G, stateColor.B);
            Color sweepColor = Color.FromArgb(sweepAlpha, stateColor.R, stateColor.G, stateColor.B);
            using (LinearGradientBrush glint = new LinearGradientBrush(sweep,
                    sweepTransparent, sweepTransparent, 0f)) {
                ColorBlend blend = new ColorBlend(3);
                blend.Colors = new Color[] { sweepTransparent, sweepColor, sweepTransparent };
                // Transparent, colour, transparent: the band peaks at sweepAlpha in its middle.
                blend.Positions = new float[] { 0f, 0.5f, 1f };
                glint.InterpolationColors = blend;
                g.SetClip(cardPath);
                g.FillRectangle(glint, sweep);
                g.ResetClip();
            }
        }

        // A glow of 1.0 only matters for lit bulbs; unlit ones ignore it.
        double redGlow = st == "running" ? pulse : 1.0;
        double amberGlow = st == "waiting" ? pulse : 1.0;
        // Bulb centres are 26 px apart at y 21, which the spinner, burst and label positions below
        // depend on.
        DrawLight(g, 20, 21, Red, st == "running", redGlow);
        DrawLight(g, 46, 21, Amber, st == "waiting", amberGlow);
        DrawLight(g, 72, 21, Green, st == "done", 1.0);
        // sweeping spinner on the red bulb while running: an arc that
        // actually rotates, with a fading trail behind it
        if (st == "running") {
            float drawAngle = (float)(p * 360.0 % 360.0);
            int[] arcOffsets = new int[] { 8, 16, 24 };
            foreach (int offset in arcOffsets) {
                // Trail segments of 10 degrees sit 8, 16 and 24 degrees behind the head's start,
                // with alphas 98, 66 and 34.
                int a = 130 - offset * 4;
                using (Pen trail = new Pen(Color.FromArgb(a, Red), 2f)) {
                    // 22x22 arc centred on the 20,21 bulb (x 9..31, y 10..32)
                    g.DrawArc(trail, 9, 10, 22, 22, drawAngle - offset, 10f);
                }
            }
            using (Pen head = new Pen(Color.FromArgb(210, Red), 2f)) {
                g.DrawArc(head, 9, 10, 22, 22, drawAngle, 100f);
            }
        }

        // burst of light from the green bulb while a 'done' signal is fresh
        if (flash) {
            for (int burst = 0; burst < 2; burst++) {
                // Two rings half a cycle apart, running 1.5 times the phase speed; at phase 0 one
                // has reach 6 and alpha 140, the other reach 10 and alpha 70.
                double t = (p * 1.5 + burst * 0.5) % 1.0;
                int reach = (int)(6 + t * 8);
                int a = (int)((1.0 - t) * 140);
                if (a <= 0) {
                    continue;
                }
                using (Pen ring = new Pen(Color.FromArgb(a, Green), 1.6f)) {
                    g.DrawEllipse(ring, 72 - reach, 21 - reach, reach * 2, reach * 2);
                }
            }
        }

        // accent bar and label, colour-coded per state
        using (SolidBrush barBrush = new SolidBrush(Color.FromArgb(200, stateColor))) {
            g.FillRectangle(barBrush, 87, 16, 2, 10);
        }
        int labelAlpha = 245;
        // Once the flash is over, a done label drops to alpha 150.
        if (st == "done" && now > flashUntil) {
            // done-idle: the label is a calm whisper
            labelAlpha = 150;
        }
        using (Font labelFont = new Font("Microsoft YaHei UI", 9f))
        using (SolidBrush inkBrush = new SolidBrush(Color.FromArgb(labelAlpha, textColor)))
        using (SolidBrush shadowBrush = new SolidBrush(Color.FromArgb(labelAlpha, 0, 0, 0))) {
            // The shadow is the same text offset 1 px down and right, drawn first so the ink sits
            // on top.
            g.DrawString(StateLabel(st), labelFont, shadowBrush, 95, 13);
            g.DrawString(StateLabel(st), labelFont, inkBrush, 94, 12);
        }
        if (flash && cardPath != null) {
            // Since flashUntil is At + 8000, elapsed is the time since the done timestamp; at 250
            // ms the green wash has alpha 39, fading to 0 at 1000.
            long elapsed = 8000 - (flashUntil - now);
            if (elapsed < 1000) {
                int a = (int)(52 * (1 - elapsed / 1000.0));
                if (a > 0) {
                    using (SolidBrush flashWash = new SolidBrush(Color.FromArgb(a, Green))) {
                        // Drawn last, the wash tints everything on the card, label included.
                        g.SetClip(cardPath);
                        g.FillRectangle(flashWash, 0, 0, w, h);
                        g.ResetClip();
                    }
                }
            }
        }
    }
}
