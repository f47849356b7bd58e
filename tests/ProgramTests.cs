/*
 * Black-box tests that drive the card process from outside. Each test prepares a temporary data
 * home, launches the program with command-line switches, and moves the pointer or presses keys
 * through xdotool. It then checks window.log, the data files the program writes, or PNG snapshots.
 * WaitFor polls every 100 ms for up to 20 s. WaitForLog builds on it to find a matching line past
 * a given index, so a test can demand a newer line instead of matching an old one again. Dispose
 * kills every process a test started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// Each test starts the built Program.exe under mono, as the host app does, on the Xvfb
// display that xvfb-run gives, with its own data folder. One class, so they run one
// after another and never share the pointer.
public class ProgramTests : IDisposable {
    /// <summary>
    /// Resolved next to the test assembly, so the build must put Program.exe in the test output
    /// folder.
    /// </summary>
    private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Program.exe");
    // The X server resets whenever its last client leaves, as when a test ends its card, and
    // refuses connections for a moment; this process stays a client so that never happens.
    private static readonly IntPtr Display = XOpenDisplay(null);
    private readonly List<Process> started = new List<Process>();
    private readonly int screenW;
    private readonly int screenH;

    [DllImport("libX11.so.6")]
    private static extern IntPtr XOpenDisplay(string name);

    public ProgramTests() {
        // Every test fails at once if no X display could be opened.
        Assert.NotEqual(IntPtr.Zero, Display);
        // xdotool prints the width and the height separated by a space; all the expected spots
        // below are derived from these two numbers.
        string[] size = Xdo("getdisplaygeometry").Split(' ');
        screenW = int.Parse(size[0]);
        screenH = int.Parse(size[1]);
        // Parks the pointer in the top-left corner, far from the card, which sits bottom-right and
        // reacts to hover.
        Xdo("mousemove 0 0");
    }

    public void Dispose() {
        foreach (Process process in started) {
            // Processes that already ended are skipped, since Kill on them can throw.
            if (!process.HasExited) {
                process.Kill();
            }
        }
    }

    // The card's default spot: the working area's bottom-right, 24 px up.
    private string DefaultSpot {
        // On a 1920x1080 screen this gives 1770,1014, the spot for a 150x42 card whose bottom edge
        // ends at 1056.
        get { return (screenW - 150) + "," + (screenH - 66); }
    }

    private static string NewHome() {
        // A GUID name gives each test its own folder, so no files carry over between runs.
        string home = Path.Combine(Path.GetTempPath(), "card-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(home, "dsh-completion-traffic-light"));
        return home;
    }

    private static string Data(string home, string file) {
        return Path.Combine(home, "dsh-completion-traffic-light", file);
    }

    private static long NowMs() {
        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    private static string Xdo(string args) {
        ProcessStartInfo info = new ProcessStartInfo("xdotool", args);
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        using (Process process = Process.Start(info)) {
            // Output is read to the end before WaitForExit, so a full pipe cannot stall the child.
            string output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            return output;
        }
    }

    private Process Start(string home, string args) {
        // The path is quoted because the base directory may contain spaces.
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args);
        info.UseShellExecute = false;
        info.EnvironmentVariables["XDG_DATA_HOME"] = home;
        Process process = Process.Start(info);
        // Recorded so that Dispose can kill it if the test fails before ending it.
        started.Add(process);
        return process;
    }

    // Starts the live card on a fresh state file.
    private Process StartCard(string home, string state, string args = "") {
        // The state is written before launch, so the program's first read already sees it.
        File.WriteAllText(Path.Combine(home, "state.txt"), state);
        return Start(home, "-StateFile \"" + Path.Combine(home, "state.txt") + "\" " + args);
    }

    private static void WaitFor(Func<bool> done, Func<string> what) {
        Stopwatch watch = Stopwatch.StartNew();
        while (!done()) {
            // what() runs only when the wait times out, so the failure message shows the log as it
            // was at that moment.
            Assert.True(watch.ElapsedMilliseconds < 20000, "timed out waiting for " + what());
            Thread.Sleep(100);
        }
    }

    private static string[] LogLines(string home) {
        string log = Data(home, "window.log");
        // A missing log counts as no lines, so a wait can begin before the program has created it.
        return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
    }

    // Waits for a window.log line at or past index 'after' that matches, and returns its index.
    private static int WaitForLog(string home, string pattern, int after = 0) {
        int found = -1;
        WaitFor(delegate {
            string[] lines = LogLines(home);
            // Scanning starts at 'after' and stops at the first match; found is kept outside the
            // delegate so the index survives the polling.
            for (int i = after; i < lines.Length && found < 0; i++) {
                if (Regex.IsMatch(lines[i], pattern)) {
                    found = i;
                }
            }
            return found >= 0;
        }, () => "'" + pattern + "' in window.log:\n" + string.Join("\n", LogLines(home)));
        return found;
    }

    private static string Visual(string state, string at, string size) {
        // Escaping makes the pipes and dots match literally; unescaped, each pipe would act as
        // regex alternation. A resulting line looks like "visual running|False|False at 1770,1014
        // 150x42".
        return Regex.Escape("visual " + state + " at " + at + " " + size);
    }

    private Bitmap Snapshot(string home, string args) {
        string png = Path.Combine(home, "snap-" + Guid.NewGuid().ToString("N") + ".png");
        // The snapshot run renders to the PNG and exits; the 20 s limit catches a hang.
        Assert.True(Start(home, "-Snapshot \"" + png + "\" " + args).WaitForExit(20000));
        return new Bitmap(png);
    }

    [Fact]
    public void SnapshotLightsTheBulbOfEachState() {
        string home = NewHome();
        Color[] lit = { Color.FromArgb(255, 77, 79), Color.FromArgb(255, 176, 32), Color.FromArgb(34, 197, 94) };
        string[] states = { "running", "waiting", "done", "idle" };
        for (int s = 0; s < states.Length; s++) {
            using (Bitmap image = Snapshot(home, "-State " + states[s])) {
                // 450x126 is three times the 150x42 card, so card coordinates are multiplied by 3
                // when sampling below.
                Assert.Equal(new Size(450, 126), image.Size);
                for (int bulb = 0; bulb < 3; bulb++) {
                    // Bulb centres lie at x = 20, 46 and 72 and y = 21 in card pixels; bulb 1, for
                    // example, is sampled at (138, 63).
                    Color pixel = image.GetPixel((20 + 26 * bulb) * 3, 21 * 3);
                    // Only the bulb whose index equals the state's index may show its lit colour,
                    // so idle, at index 3, lights none.
                    Assert.True((pixel.ToArgb() == lit[bulb].ToArgb()) == (bulb == s), states[s] + " bulb " + bulb + " is " + pixel);
                }
            }
        }
        using (Bitmap tab = Snapshot(home, "-State running -Collapsed")) {
            // 66x126 is the 22x42 tab at the same threefold scale.
            Assert.Equal(new Size(66, 126), tab.Size);
        }
    }

    [Fact]
    public void LiveCardFollowsTheStateFile() {
        string home = NewHome();
        StartCard(home, "running|2|0");
        WaitForLog(home, Visual("running|False|False", DefaultSpot, "150x42"));
        File.WriteAllText(Path.Combine(home, "state.txt"), "waiting|0|1");
        WaitForLog(home, Visual("waiting|False|False", DefaultSpot, "150x42"));
        // The third field now carries a millisecond timestamp, and the expected line flips the
        // middle flag to True.
        File.WriteAllText(Path.Combine(home, "state.txt"), "done|0|0:" + NowMs());
        WaitForLog(home, Visual("done|True|False", DefaultSpot, "150x42"));

        // Without -StateFile there is nothing to show: it exits at once and opens no window.
        string bare = NewHome();
        Assert.True(Start(bare, "").WaitForExit(20000));
        Assert.Empty(LogLines(bare));
    }

    [Fact]
    public void IdleCardTucksIntoATabAndHoverExpandsIt() {
        string home = NewHome();
        // The tab is 22 px wide and flush with the right edge; on 1920x1080 that gives 1898,1014.
        string tabSpot = (screenW - 22) + "," + (screenH - 66);
        Process card = StartCard(home, "idle");
        int tucked = WaitForLog(home, Visual("idle|False|True", tabSpot, "22x42"));
        string[] lines = LogLines(home);
        // The time from the start line to the tuck must be a few seconds: neither immediate nor
        // missing.
        TimeSpan delay = Stamp(lines[tucked]) - Stamp(lines[WaitForLog(home, "start ")]);
        Assert.InRange(delay.TotalSeconds, 2.5, 8);

        // Moves onto the tab itself, 11 px in from the right edge and 45 px up from the bottom.
        Xdo("mousemove " + (screenW - 11) + " " + (screenH - 45));
        // Searching from 'tucked' requires a line newer than the tuck.
        WaitForLog(home, Visual("idle|False|False", DefaultSpot, "150x42"), tucked);
        Xdo("mousemove 0 0");
        card.Kill();

        // -Collapsed starts as the tab.
        string other = NewHome();
        StartCard(other, "idle", "-Collapsed");
        int tab = WaitForLog(other, Visual("idle|False|True", tabSpot, "22x42"));
        // The first visual line must already be the tab, so the full card was never shown.
        Assert.Equal(WaitForLog(other, "visual "), tab);
    }

    private static DateTime Stamp(string line) {
        // Each log line starts with a 23-character timestamp with milliseconds, in invariant
        // format.
        return DateTime.ParseExact(line.Substring(0, 23), "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
    }

    [Fact]
    public void ClickWritesAnOpenRequest() {
        string home = NewHome();
        StartCard(home, "running|1|0");
        WaitForLog(home, "visual running");
        // before and the later NowMs() call bound the millisecond value the program writes to
        // open-request.txt.
        long before = NowMs();
        // A point 100 px in from the right and 45 px up lies inside the default 150x42 card.
        Xdo("mousemove " + (screenW - 100) + " " + (screenH - 45) + " click 1");
        WaitForLog(home, Regex.Escape("click -> open request"));
        Assert.InRange(long.Parse(File.ReadAllText(Data(home, "open-request.txt"))), before, NowMs());
    }

    [Fact]
    public void DragMovesTheCardAndTheNextStartOpensThere() {
        string home = NewHome();
        Process card = StartCard(home, "running|1|0");
        WaitForLog(home, "visual running");
        int x = screenW - 100;
        int y = screenH - 45;
        string steps = "";
        // Ten steps of 20 px up and to the left, with pauses between them, so the drag arrives as
        // motion totalling 200 px each way.
        for (int i = 1; i <= 10; i++) {
            steps += " mousemove " + (x - 20 * i) + " " + (y - 20 * i) + " sleep 0.05";
        }
        Xdo("mousemove " + x + " " + y + " mousedown 1 sleep 0.3" + steps + " mouseup 1");
        // The card moves by the same 200 px, so its offsets from the edges grow from 150,66 to
        // 350,266.
        string moved = (screenW - 350) + "," + (screenH - 266);
        string saved = Data(home, "window-pos.txt");
        WaitFor(() => File.Exists(saved) && File.ReadAllText(saved) == moved, () => "window-pos.txt to hold " + moved);
        card.Kill();
        Xdo("mousemove 0 0");

        // Only log lines past this count can belong to the next start.
        int from = LogLines(home).Length;
        card = StartCard(home, "running|1|0");
        WaitForLog(home, Visual("running|False|False", moved, "150x42"), from);
        card.Kill();

        // A saved spot off every screen is ignored.
        File.WriteAllText(Data(home, "window-pos.txt"), "-5000,-5000");
        from = LogLines(home).Length;
        StartCard(home, "running|1|0");
        WaitForLog(home, Visual("running|False|False", DefaultSpot, "150x42"), from);
    }

    [Fact]
    public void BackgroundAndTheMenuItems() {
        string home = NewHome();
        string backgroundFile = Data(home, "background.img");
        Color plain;
        using (Bitmap image = Snapshot(home, "-State idle")) {
            // (390, 100) in the snapshot is (130, 33) on the card, in its body away from the
            // bulbs.
            plain = image.GetPixel(390, 100);
        }
        using (Bitmap white = new Bitmap(150, 42)) {
            using (Graphics g = Graphics.FromImage(white)) {
                g.Clear(Color.White);
            }
            white.Save(backgroundFile, System.Drawing.Imaging.ImageFormat.Png);
        }
        using (Bitmap image = Snapshot(home, "-State idle")) {
            Assert.NotEqual(plain, image.GetPixel(390, 100));
        }

        // A known spot makes the menu clicks land predictably; 150,121 is 50,21 inside the card.
        File.WriteAllText(Data(home, "window-pos.txt"), "100,100");
        Process card = StartCard(home, "running|1|0");
        WaitForLog(home, "start .* background=yes");
        int shown = WaitForLog(home, Visual("running|False|False", "100,100", "150x42"));

        // The menu's items, by keyboard: clear background, re-show, reset position, and close.
        Xdo("mousemove 150 121 click 3 sleep 1 key Down Down Down Return");
        WaitFor(() => !File.Exists(backgroundFile), () => "background.img to be removed");
        // Each redraw must be newer than the previous one, hence shown + 1.
        shown = WaitForLog(home, Visual("running|False|False", "100,100", "150x42"), shown + 1);
        Xdo("mousemove 150 121 click 3 sleep 1 key Down Down Down Down Return");
        shown = WaitForLog(home, Visual("running|False|False", "100,100", "150x42"), shown + 1);
        Xdo("mousemove 150 121 click 3 sleep 1 key Down Down Down Down Down Return");
        // Resetting the position moves the card back to the default spot and rewrites
        // window-pos.txt to match.
        WaitForLog(home, Visual("running|False|False", DefaultSpot, "150x42"), shown + 1);
        Assert.Equal(DefaultSpot, File.ReadAllText(Data(home, "window-pos.txt")));
        // The card is now at the default spot, so the last menu is opened there.
        Xdo("mousemove " + (screenW - 100) + " " + (screenH - 45) + " click 3 sleep 1 key Up Return");
        // The program's closing log line ends in exit.
        WaitForLog(home, "exit$");
        Assert.True(card.WaitForExit(20000));
    }

    [Fact]
    public void CardExitsWhenTheHostEnds() {
        string home = NewHome();
        // The card gets this process's pid through -ParentPid and is expected to end once it ends.
        Process host = Process.Start("sleep", "120");
        started.Add(host);
        Process card = StartCard(home, "running|1|0", "-ParentPid " + host.Id);
        // The host is killed only after the start line reports backend=host.
        WaitForLog(home, "start .* backend=host");
        host.Kill();
        host.WaitForExit();
        // The card has 15 s to notice that the host is gone and exit.
        Assert.True(card.WaitForExit(15000));
        WaitForLog(home, "exit$");
    }
}
