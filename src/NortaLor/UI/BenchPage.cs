/*
 * Records the game's frame times as Before or After runs, stores them in the shared App.State and
 * compares the two sides of the current series. Build reads settings and runs from App.State to
 * lay out the setup controls, the comparison card and a list of recent runs. Record first checks
 * battery and whether Fortnite is running, then shows a modal dialog and records on a background
 * task. Back on the UI thread it analyzes the frames, saves the run and reloads the shell, so
 * Build runs again and shows the new result. Side picks which runs feed Bench.Compare, and Table
 * and RunRow render the comparison and each run.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Cyletix.Kit;
using NortaLor.App;
using NortaLor.Core;
using NortaLor.Win;

namespace NortaLor.UI
{
    // Benchmark: measures the game's REAL frame times (PresentMon) instead of GPU load. Runs can be grouped into
    // series by giving them the same label: Pro compares series to series.
    public static class BenchPage
    {
        /// <summary>
        /// Keeps only usable runs of the current series (Settings.BenchSet) with this label, sorted
        /// oldest first so that the last element is the newest. Unusable runs never reach the
        /// comparison but still appear in the run list.
        /// </summary>
        static List<BenchRun> Set(string label)
            => App.State.Bench.Runs.Where(r => r.Group == App.State.Settings.BenchSet && r.Label == label && r.Usable).OrderBy(r => r.At).ToList();

        // The comparison sides. Free uses the most recent run of each side; Pro uses every run in the series (pooled).
        public static List<BenchRun> Side(string label)
        {
            var rows = Set(label);
            // Without Pro only the last, newest run is kept. Math.Max stops the skip count going
            // negative: 3 runs give Skip(2), leaving one run, and 0 runs give Skip(0), leaving an
            // empty list.
            if (!App.State.Has(Plan.Pro)) rows = rows.Skip(Math.Max(0, rows.Count - 1)).ToList();
            return rows;
        }

        public static FrameworkElement Build(Shell s)
        {
            var page = new StackPanel();

            // The labels passed here must match the strings Build later passes to Side, or
            // recorded runs will never show up in the comparison.
            var before = Ui.Btn("RECORD BEFORE", "Ghost", () => Record("Before"), "play");
            var after = Ui.Btn("RECORD AFTER", "Primary", () => Record("After"), "play");
            page.Children.Add(Ui.Header("Measured in Fortnite", "Benchmark", "Records Fortnite's real frame times (PresentMon) while you play. Record before a change, change it, record after, and compare.", before, after));

            var setup = new StackPanel();
            setup.Children.Add(Ui.SectionTitle("info", "How to get a fair result", null));
            foreach (var tip in new[] {
                "Use the same scene every time: the same Creative map and route, or the same replay moment. Lobby numbers say little about matches.",
                "Start Fortnite, press Record, switch to the game and play for the recording time. The first 3 seconds are not counted.",
                "Laptops: plugged in both times. Keep the same resolution, frame cap and background apps.",
                "Record 2-3 runs per side (Pro): the result then knows how much your runs vary on their own."
            }) setup.Children.Add(M.Mt(M.P("· " + tip, 12.5, Ui.Muted), 4));
            var scene = new TextBox { Text = App.State.Settings.Scene, Width = 320, HorizontalAlignment = HorizontalAlignment.Left };
            // The trimmed scene is saved only when the box loses focus, and Record later copies
            // Settings.Scene into each run's Conditions.
            scene.LostFocus += (sender, e) => { App.State.Settings.Scene = scene.Text.Trim(); App.State.SaveSettings(); };
            setup.Children.Add(M.Mt(Ui.Field("Scene (written on each run)", scene, "e.g. \"Creative 1v1 map, same route\""), 12));
            setup.Children.Add(Ui.Number("Recording time", App.State.Settings.BenchSeconds, 30, 180, "seconds",
                v => { App.State.Settings.BenchSeconds = v; App.State.SaveSettings(); }));
            page.Children.Add(M.Card(setup));

            // Comparison
            var a = Side("Before"); var b = Side("After");
            // Runs from earlier series stay stored but are ignored here, because Side filters on
            // the current BenchSet.
            var card = new StackPanel();
            card.Children.Add(M.H(
                Ui.SectionTitle("chart", "Before / after", "Series " + App.State.Settings.BenchSet + (App.State.Has(Plan.Pro) ? " · every run counts" : " · the latest run of each side")),
                Ui.Btn("NEW COMPARISON", "Ghost", () =>
                {
                    // Moves to a new series by incrementing a numeric label, so "4" becomes "5". A
                    // non-numeric or missing label restarts at "1". Older runs keep their group,
                    // so the comparison starts empty after the reload.
                    int n; App.State.Settings.BenchSet = (int.TryParse(App.State.Settings.BenchSet, out n) ? n + 1 : 1).ToString();
                    App.State.SaveSettings(); Shell.Current.Reload();
                })));
            // A comparison needs at least one run on each side. A missing Before run is reported
            // first, even when After is also missing.
            if (a.Count == 0 || b.Count == 0) card.Children.Add(M.P(a.Count == 0 ? "Record a Before run first." : "Now make your change (a mode, an optimization, a Fortnite setting) and record an After run.", 12.5, Ui.Muted));
            else
            {
                // The delta table is only shown when the comparison is comparable. Otherwise only
                // the summary appears, in the warning color.
                var c = Bench.Compare(a, b);
                card.Children.Add(M.P(c.Summary, 13, c.Comparable ? Ui.Text : Ui.Warn));
                if (c.Comparable) card.Children.Add(M.Mt(Table(c), 12));
                card.Children.Add(M.Mt(M.P("A change counts only when it is larger than the noise: twice the variation between your own runs, at least 3% for averages and 6% for 1% lows. Smaller differences are reported as no measurable difference.", 11.5, Ui.Faint), 10));
            }
            page.Children.Add(M.Card(card));

            // This list is not filtered by series or usability: it shows the 30 newest runs of all
            // groups, including unusable ones, so they can be deleted.
            var recent = App.State.Bench.Runs.OrderByDescending(r => r.At).Take(30).ToList();
            var list = new StackPanel();
            list.Children.Add(Ui.SectionTitle("list", "Runs", recent.Count == 0 ? "None yet." : "Newest first."));
            foreach (var r in recent) list.Children.Add(RunRow(r));
            page.Children.Add(M.Card(list));
            return page;
        }

        // ---------- Recording ----------
        public static void Record(string label, string group = null, Action<BenchRun> done = null)
        {
            // Each guard shows an information dialog and returns before anything is recorded.
            if (App.State.Pc.Laptop && App.State.Pc.OnBattery)
            { Dialogs.Confirm("Plug in first", "Laptops slow down on battery, so the run would not be comparable.", "OK", false, () => { }); return; }
            if (!Detect.FortniteRunning())
            { Dialogs.Confirm("Start Fortnite first", "Open Fortnite and go to the scene you test in, then press Record again.", "OK", false, () => { }); return; }

            // The STOP button and the recording task share this token. Cancelling it ends the run
            // without saving anything.
            var cts = new CancellationTokenSource();
            var status = M.P("Switch to Fortnite now and play your scene. Recording " + App.State.Settings.BenchSeconds + " seconds...", 13, Ui.Muted);
            var panel = M.Stack(
                Ui.Title("Recording " + label, 17),
                M.Mt(status, 10),
                M.Mt(Ui.Btn("STOP", "Ghost", () => cts.Cancel()), 16));
            Shell.Current.ShowDialog(panel, 470, false);

            // The PresentMon executable is passed as a callback that reads an embedded resource,
            // rather than being resolved here.
            var rec = new Recorder(App.State.ToolDir, Path.Combine(App.State.Dir, "bench"),
                () => Program.Resource("Cyletix.Tools.presentmon.exe"));
            // Recording time is copied now, so the progress text and the recording both keep this
            // value even if the setting changes mid-run.
            int secs = App.State.Settings.BenchSeconds;
            var cond = new Conditions { DisplayHz = Native.Display().Hz, OnBattery = App.State.Pc.OnBattery, Scene = App.State.Settings.Scene, PowerMode = App.State.Pc.PowerOverlay };
            try
            {
                // Resolution and frame cap come from the Fortnite user config. Missing keys give
                // "?" parts, such as "1920x?", and an empty cap. Any read or parse failure is
                // swallowed, leaving these condition fields unset.
                var cfg = IniFile.Parse(File.ReadAllBytes(App.State.Pc.FortniteConfig));
                cond.Resolution = (cfg.Get(Fn.User, "ResolutionSizeX") ?? "?") + "x" + (cfg.Get(Fn.User, "ResolutionSizeY") ?? "?");
                cond.FrameCap = cfg.Get(Fn.User, "FrameRateLimit") ?? "";
            }
            catch { }
            double cp;
            // The cap is parsed with the invariant culture and counts only when it is positive, so
            // "144" gives 144 while "0", empty or unparsable text give null.
            double? cap = double.TryParse(cond.FrameCap, NumberStyles.Float, CultureInfo.InvariantCulture, out cp) && cp > 0 ? (double?)cp : null;

            // Progress ticks arrive on the background task and are marshalled through Host.OnUi,
            // because status is a UI element. The continuation also runs its work on the UI
            // thread.
            Task.Run(() => rec.Record(secs, n => Host.OnUi(() => status.Text = "Recording: " + n + " / " + secs + " s. Keep playing your scene."), cts.Token))
                .ContinueWith(t => Host.OnUi(() =>
                {
                    // The recording dialog is closed first on every outcome, including failure and
                    // cancellation.
                    Shell.Current.CloseDialog();
                    if (t.IsFaulted || t.IsCanceled)
                    {
                        var err = t.Exception?.InnerException;
                        // A STOP press ends silently, whether the task itself is cancelled or
                        // faults with an OperationCanceledException. Any other error is shown,
                        // with a fallback text when no message exists.
                        if (!(err is OperationCanceledException) && !t.IsCanceled)
                            Dialogs.Confirm("The run was not recorded", err?.Message ?? "Unknown error.", "OK", false, () => { });
                        return;
                    }
                    var (frames, usage) = t.Result;
                    var run = Bench.Analyze(frames, cond, usage, label, cap);
                    // An explicit group from the caller overrides the current series.
                    run.Group = group ?? App.State.Settings.BenchSet;
                    App.State.Bench.Runs.Add(run);
                    App.State.SaveBench();
                    // Only usable runs with a known limit replace LastVerdict, so an inconclusive
                    // run never overwrites an earlier verdict.
                    if (run.Usable && run.Verdict.Limit != Limit.Unknown) { App.State.Settings.LastVerdict = run.Verdict; App.State.SaveSettings(); }
                    Host.Toast(run.Usable ? label + ": " + run.AvgFps.ToString("0") + " FPS average, 1% low " + run.Low1.ToString("0") + "." : "Run saved but not usable: " + string.Join(" ", run.Problems), !run.Usable);
                    // The callback receives the run after it has been saved and before the page
                    // reloads.
                    done?.Invoke(run);
                    Shell.Current.Reload();
                }));
        }

        // ---------- Pieces ----------
        struct GridCursor { public int row; public Grid g; }
        /// <summary>
        /// Places one text cell at the cursor's current row in the given column. The cursor is
        /// passed by ref, so Table's row changes are what position each cell.
        /// </summary>
        static void AddCell(string text, int col, string color, bool bold, bool mono, ref GridCursor a)
        {
            var b = new TextBlock { Text = text, FontSize = 12.5, Foreground = Ui.B(color), FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, FontFamily = mono ? Ui.Mono : Ui.Body, Margin = new Thickness(0, 5, 8, 5) };
            Grid.SetRow(b, a.row); Grid.SetColumn(b, col); a.g.Children.Add(b);
        }
        static FrameworkElement Table(Bench.Comparison c)
        {
            var a=new GridCursor{g=new Grid()};
            // Five proportional columns: the metric name gets 2.2 shares and the result text 1.6
            // shares.
            foreach (var wd in new[] { 2.2, 1.0, 1.0, 1.0, 1.6 }) a.g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(wd, GridUnitType.Star) });
            a.row = 0;
            a.g.RowDefinitions.Add(new RowDefinition());
            AddCell("METRIC", 0, Ui.Faint, false, false, ref a);
            AddCell("BEFORE", 1, Ui.Faint, false, false, ref a);
            AddCell("AFTER", 2, Ui.Faint, false, false, ref a);
            AddCell("CHANGE", 3, Ui.Faint, false, false, ref a);
            AddCell("RESULT", 4, Ui.Faint, false, false, ref a);
            foreach (var d in c.Deltas)
            {
                // The header occupies row 0. The cursor is advanced first, so each delta lands one
                // row below the header, and the new RowDefinition exists before the cells use it.
                a.row++;
                a.g.RowDefinitions.Add(new RowDefinition());
                AddCell(d.Metric, 0, Ui.Text, true, false, ref a);
                AddCell(d.Before.ToString("0.0"), 1, Ui.Muted, false, true, ref a);
                AddCell(d.After.ToString("0.0"), 2, Ui.Muted, false, true, ref a);
                // Only non-negative changes need an explicit "+", because negative values already
                // carry "-". For example, 4.26 shows as "+4.3%" and -2.04 as "-2.0%".
                AddCell((d.ChangePct >= 0 ? "+" : "") + d.ChangePct.ToString("0.0") + "%", 3, Ui.Muted, false, true, ref a);
                // The color depends on the exact verdict strings "Better" and "Worse". Any other
                // verdict is drawn in the faint color.
                AddCell(d.Verdict + " (noise ±" + d.NoisePct.ToString("0") + "%)", 4,
                   d.Verdict == "Better" ? Ui.Good : d.Verdict == "Worse" ? Ui.Bad : Ui.Faint2, false, false, ref a);
            }
            return a.g;
        }

        static FrameworkElement RunRow(BenchRun r)
        {
            var dock = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            // Deletion removes this exact run object from the shared list, saves it and reloads,
            // so the comparison is also rebuilt without that run.
            var delete = Ui.IconBtn("trash", "Delete this run", () => { App.State.Bench.Runs.Remove(r); App.State.SaveBench(); Shell.Current.Reload(); }, true);
            DockPanel.SetDock(delete, Dock.Right);
            dock.Children.Add(delete);
            var u = r.Usage;
            string main = r.Usable
                ? r.AvgFps.ToString("0") + " FPS avg · 1% low " + r.Low1.ToString("0") + " · 0.1% low " + r.Low01.ToString("0") + " · variation " + r.StdevMs.ToString("0.00") + " ms · " + r.Spikes + " spikes"
                : string.Join(" ", r.Problems);
            // A negative CPU or GPU average means that reading is missing, and a zero RAM total or
            // VRAM value does the same. Each part is appended only when its value is present.
            string res = u == null ? "" : (u.CpuAvg >= 0 ? "CPU " + u.CpuAvg.ToString("0") + "% (busiest thread " + u.CpuMaxThread.ToString("0") + "%)" : "")
                 + (u.GpuAvg >= 0 ? " · GPU " + u.GpuAvg.ToString("0") + "%" : "")
                 + (u.RamTotalGB > 0 ? " · RAM " + u.RamUsedGB.ToString("0.0") + "/" + u.RamTotalGB.ToString("0") + " GB" : "")
                 + (u.VramUsedGB > 0 ? " · VRAM " + u.VramUsedGB.ToString("0.0") + " GB" : "");
            // The series tag appears only for runs that have a group, and the verdict line only
            // for usable runs.
            dock.Children.Add(M.Stack(
                M.H(M.Tag(r.Label, r.Label == "After" ? Ui.Acc : Ui.Faint),
                    M.Strong(r.At.ToLocalTime().ToString("d MMM HH:mm") + " · " + r.Seconds.ToString("0") + " s · " + r.Frames + " frames" + (r.Conditions.Scene != "" ? " · " + r.Conditions.Scene : ""), 12.5),
                    r.Group != null ? M.Tag("Series " + r.Group, Ui.Faint) : null),
                M.Mt(M.P(main, 12, r.Usable ? Ui.Muted : Ui.Warn), 3),
                res != "" ? M.Mt(M.P(res, 11.5, Ui.Faint), 2) : null,
                r.Usable ? M.Mt(M.P(r.Verdict.Text, 11.5, Ui.Faint2), 2) : null));
            return dock;
        }
    }
}
