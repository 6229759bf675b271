/*
 * Builds the Pro Tools page as a stack of cards: an A/B test that records benchmark runs before
 * and after applying one optimization, a list of apps closed during a game session, a hardware
 * report, saved Fortnite settings profiles, startup apps and network measurements. Most handlers
 * change State, save it and call Refresh, which rebuilds the page so every card is drawn again
 * from State and from the static fields. Those static fields keep slow results (hardware findings,
 * pings, bufferbloat grade, startup list) across rebuilds until a handler overwrites them. Slow
 * work runs through Busy.Run, whose result callback stores the value and then refreshes. Non-Pro
 * users still see every card, but the pro flag disables its controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Cyletix.Kit;
using NortaLor.Core;
using NortaLor.App;

namespace NortaLor.UI
{
    /// <summary>Pro Tools: the A/B test, hardware check, Fortnite profiles, startup apps and network tests.</summary>
    public static class ProPage
    {
        /// <summary>
        /// Hardware findings, computed on the first Hardware() call and never cleared here, so
        /// later rebuilds reuse the same list.
        /// </summary>
        static List<HardwareCheck.Finding> hw;
        /// <summary>
        /// Results of the last region ping run; while null the card shows no region list.
        /// </summary>
        static List<PingStats> regions;
        /// <summary>
        /// Grade and text of the last bufferbloat test; the nullable tuple is null until a test has
        /// finished.
        /// </summary>
        static (string grade, string text)? bloat;
        /// <summary>
        /// Startup entries; while null the card shows only the list button. The list is set by that
        /// button and read again after each switch change.
        /// </summary>
        static List<StartupEntry> startup;

        /// <summary>
        /// Rebuilds the current page so every card reads State and the cached fields again; each
        /// handler here calls it after saving its change.
        /// </summary>
        static void Refresh() { Pages.Chrome(null); Shell.Current.Reload(); }

        public static FrameworkElement Build(Shell s)
        {
            var root = new StackPanel();
            root.Children.Add(Ui.Header("Pro", "Pro Tools",
                "Ultimate optimizes; Pro proves what works on your PC and manages what runs next to Fortnite."));

            // Non-Pro users get an unlock banner, but the cards below are still built so they can
            // see what the tools do.
            if (!State.Has(Plan.Pro))
            {
                root.Children.Add(M.Banner("NortaLor Pro",
                    "These tools are included in NortaLor Pro (the Pro or Ascendant key / role). " +
                    "Everything below shows what they do; using them needs Pro.", M.Cyletix,
                    Ui.Btn("UNLOCK", "Ghost", () => s.Go("license"))));
            }

            // While a scan is running, only the header, any banner and a loading element are
            // shown, and no card is built.
            if (Pages.Scanning) { root.Children.Add(Pages.Loading()); return root; }

            // The plan check is done once and passed to each card that has actions; Hardware takes
            // no flag because it only displays findings.
            bool pro = State.Has(Plan.Pro);
            root.Children.Add(AbTest(pro));
            root.Children.Add(Session(pro));
            root.Children.Add(Hardware());
            root.Children.Add(Profiles(pro));
            root.Children.Add(Startup(pro));
            root.Children.Add(Network(pro));
            return root;
        }

        // ---------------- A/B test ----------------
        static FrameworkElement AbTest(bool pro)
        {
            var box = new StackPanel();
            box.Children.Add(Ui.SectionTitle("chart", "A/B optimization test",
                "Measure ONE change: runs before, Cyletix applies it, runs after, then keep or undo. " +
                "Answers \"does this help on my PC?\" with numbers."));

            // The most recent test whose status is not "done" is the active one, so only one open
            // test is shown, and the start button appears only when there is none.
            var t = State.Bench.Tests.LastOrDefault(x => x.Status != "done");
            if (t == null)
            {
                // A change can be tested only if it is not guided or one-time, is outside the
                // Privacy and Maintenance areas, NotFor gives no reason against this PC, it is not
                // already applied, and its plan is within the user's plan.
                var candidates = Catalog.All.Concat(Potato.Levels).Where(o =>
                    !o.IsGuided && !o.IsOneTime && o.Area != Area.Privacy && o.Area != Area.Maintenance &&
                    o.NotFor(State.Pc) == null && !State.Journal.IsApplied(o.Id) && o.Plan <= State.Plan)
                    .ToList();
                var start = Ui.Btn("START A TEST", "Primary", () =>
                    Dialogs.Choose("Which change?", "Pick one optimization. Record 3 runs before and 3 after in the same scene.",
                        candidates, o => o.Name, "START", o =>
                        {
                            // The test id is the first 8 of the 32 hex digits a "N"-formatted Guid
                            // produces; Status is not set here, so the test starts in whatever
                            // state the type gives it.
                            State.Bench.Tests.Add(new AbTest { Id = Guid.NewGuid().ToString("N").Substring(0, 8), OptId = o.Id, Started = DateTime.UtcNow });
                            State.SaveBench(); Refresh();
                        }), "play");
                // Disabled for non-Pro users and when no change passes the filter, since the
                // dialog would then offer nothing.
                start.IsEnabled = pro && candidates.Count > 0;
                start.HorizontalAlignment = HorizontalAlignment.Left;
                box.Children.Add(start);
                // The last finished test's result stays visible; if Engine.Find no longer knows
                // the optimization, its raw id is shown instead.
                var last = State.Bench.Tests.LastOrDefault(x => x.Status == "done");
                if (last != null)
                    box.Children.Add(M.Mt(M.P("Last test, " + (Engine.Find(last.OptId)?.Name ?? last.OptId) + ": " + last.Result, 12.5, M.Soft), 12));
                return M.Card(box, 20);
            }

            var opt = Engine.Find(t.OptId);
            // group id "ab-<testid>"
            var grp = "ab-" + t.Id;
            // Runs belong to this test through the group string and label, and only usable runs
            // count; for test "3fa9c012" these are runs in group "ab-3fa9c012" labelled "Before"
            // or "After".
            var before = State.Bench.Runs.Where(r => r.Group == grp && r.Label == "Before" && r.Usable).ToList();
            var after = State.Bench.Runs.Where(r => r.Group == grp && r.Label == "After" && r.Usable).ToList();

            box.Children.Add(M.Strong("Testing: " + opt?.Name, 14));
            // The 3-run target is only shown as guidance; the buttons below check for at least one
            // run, not three.
            box.Children.Add(M.Mt(M.P("Step 1: " + before.Count + " / 3 runs before.  Step 2: apply.  Step 3: " + after.Count + " / 3 runs after.", 12.5, M.Soft), 6));

            var row = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            // Any status other than "before" is treated as the after phase.
            if (t.Status == "before")
            {
                row.Children.Add(Ui.Btn("RECORD BEFORE RUN", "Primary", () =>
                    BenchPage.Record("Before", grp, _ => { }), "play"));
                var apply = Ui.Btn("APPLY IT NOW", "Ghost", () =>
                    Busy.Run("Applying", _ => State.Engine.Apply(opt, State.Pc, State.Plan, null), r =>
                    {
                        // The test moves to the after phase only when the outcome is Applied;
                        // otherwise it stays in the before phase and the results dialog still
                        // shows why.
                        if (r.Outcome == Outcome.Applied) { t.Status = "after"; t.AppliedByTest = true; State.SaveBench(); }
                        M.ShowResults("Applied for the test", new List<Result> { r });
                        ProPage.Refresh();   // re-inserts the "record after run" step
                    }));
                // Applying needs at least one before run, so there is always a baseline to compare
                // against.
                apply.IsEnabled = before.Count >= 1;
                apply.Margin = new Thickness(8, 0, 0, 0);
                row.Children.Add(apply);
            }
            else
            {
                row.Children.Add(Ui.Btn("RECORD AFTER RUN", "Primary", () =>
                    BenchPage.Record("After", grp, _ => { }), "play"));
                // The comparison and the Keep/Undo choice appear only once at least one after run
                // exists.
                if (after.Count >= 1)
                {
                    var cmp = Bench.Compare(before, after);
                    // A summary that Compare marks as not comparable is shown in the warning
                    // colour.
                    box.Children.Add(M.Mt(M.P(cmp.Summary, 13, cmp.Comparable ?M.Ink : M.Warn), 10));
                    var keep = Ui.Btn("KEEP IT", "Ghost", () =>
                    {
                        // Keeping leaves the change applied and closes the test, storing the
                        // summary with a "kept." prefix for the "Last test" line.
                        t.Status = "done"; t.Result = "kept. " + cmp.Summary;
                        State.SaveBench(); ProPage.Refresh();
                    });
                    var undo = Ui.Btn("UNDO IT", "Ghost", () =>
                        Busy.Run("Restoring", _ => State.Engine.Restore(t.OptId, State.Pc), r =>
                        {
                            // Like the apply step, the test closes only when the restore succeeded.
                            if (r.Ok) { t.Status = "done"; t.Result = "undone. " + cmp.Summary; State.SaveBench(); }
                            M.ShowResults("Undone", new List<Result> { r });
                            ProPage.Refresh();
                        }));
                    keep.Margin = undo.Margin = new Thickness(8, 0, 0, 0);
                    row.Children.Add(keep); row.Children.Add(undo);
                }
            }
            // Cancelling only deletes the test record; a change already applied in the after phase
            // stays applied.
            var cancel = Ui.Btn("CANCEL TEST", "Ghost", () => { State.Bench.Tests.Remove(t); State.SaveBench(); ProPage.Refresh(); });
            cancel.Margin = new Thickness(8, 0, 0, 0);
            row.Children.Add(cancel);
            box.Children.Add(row);
            return M.Card(box, 20);
        }

        // ---------------- Game session ----------------
        static FrameworkElement Session(bool pro)
        {
            var box = new StackPanel();
            // The switch saves the setting and rebuilds the page; for non-Pro users it is
            // disabled.
            var toggle = Ui.Switch(State.Settings.SessionOn, v =>
            { State.Settings.SessionOn = v; State.SaveSettings(); Refresh(); });
            toggle.IsEnabled = pro;
            var head = new DockPanel();
            DockPanel.SetDock(toggle, Dock.Right);
            head.Children.Add(toggle);
            head.Children.Add(Ui.SectionTitle("play", "Game Session",
                "When Fortnite starts, the apps you pick are closed; when it ends they open again. " +
                "Works while NortaLor is running. Status: " + GameSession.Status + "."));
            box.Children.Add(head);

            // Loops over a copy of the list; each row's remove handler takes its own app out of
            // the saved list and rebuilds the page.
            foreach (var app in State.Settings.SessionApps.ToList())
            {
                var line = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
                var del = Ui.IconBtn("trash", "Remove", () =>
                { State.Settings.SessionApps.Remove(app); State.SaveSettings(); Refresh(); }, true);
                DockPanel.SetDock(del, Dock.Right);
                line.Children.Add(del);
                // The checkbox saves straight into the app entry without a rebuild, since nothing
                // else on the card depends on it.
                var re = Ui.Check("Reopen after", app.Reopen, v => { app.Reopen = v; State.SaveSettings(); });
                DockPanel.SetDock(re, Dock.Right);
                re.Margin = new Thickness(0, 0, 12, 0);
                line.Children.Add(re);
                line.Children.Add(M.Strong(app.Process, 13));
                box.Children.Add(line);
            }
            var add = Ui.Btn("ADD A RUNNING APP", "Ghost", () =>
            {
                // Running apps already in the list are left out by matching process name; if none
                // remain, a toast asks the user to open the app first.
                var open = GameSession.Candidates().Where(x =>
                    !State.Settings.SessionApps.Any(a => a.Process == x.process)).ToList();
                if (open.Count == 0) { Host.Toast("Open the app first, then add it.", false); return; }
                // Each choice is labelled with the process name, plus the window title only when
                // the title is not empty.
                Dialogs.Choose("Close this app while Fortnite runs?",
                    "Only apps with a window are listed. Do not pick voice chat you use in game.",
                    open, x => x.process + (x.title != "" ? "  ·  " + x.title : ""), "ADD", x =>
                    {
                        State.Settings.SessionApps.Add(new SessionApp { Process = x.process, Path = x.path });
                        State.SaveSettings();
                        Refresh();
                    });
            }, "plus");
            add.IsEnabled = pro;
            add.HorizontalAlignment = HorizontalAlignment.Left;
            add.Margin = new Thickness(0, 10, 0, 0);
            box.Children.Add(add);
            return M.Card(box, 20);
        }

        // ---------------- Hardware check ----------------
        static FrameworkElement Hardware()
        {
            // The hardware check runs only once per process; later rebuilds reuse the cached
            // findings.
            hw = hw ?? HardwareCheck.Run(State.Pc);
            var box = new StackPanel();
            box.Children.Add(Ui.SectionTitle("chip", "Hardware check",
                "Facts that matter for Fortnite and that no setting can change, read from this PC."));
            foreach (var f in hw)
            {
                // Fix findings get the warning colour and a "Fix" tag, Good gets the good colour,
                // and any other level is shown as "Info" in the dim colour.
                var col = f.Level == HardwareCheck.Level.Fix ? M.Warn : f.Level == HardwareCheck.Level.Good ? M.Good : M.Dim;
                box.Children.Add(M.Mt(M.Stack(
                    M.H(M.Tag(f.Level == HardwareCheck.Level.Fix ? "Fix" : f.Level == HardwareCheck.Level.Good ? "Good" : "Info", col), M.Strong(f.Title, 13)),
                    M.Mt(M.P(f.Text, 12, M.Muted), 3)), 10));
            }
            return M.Card(box, 20);
        }

        // ---------------- Fortnite profiles ----------------
        static FrameworkElement Profiles(bool pro)
        {
            var box = new StackPanel();
            box.Children.Add(Ui.SectionTitle("profiles", "Fortnite profiles",
                "Named copies of your Fortnite settings file: one for competitive, one for streaming, one for looks. " +
                "Loading one first saves the current settings."));

            var save = Ui.Btn("SAVE CURRENT SETTINGS", "Ghost", () =>
                Dialogs.Prompt("Save Fortnite settings", "Profile name", "Competitive", "SAVE", name =>
                {
                    // A failed save shows its message as an error toast, and the page is rebuilt
                    // only after a successful save.
                    try { FortniteProfiles.Save(name); Host.Toast("Saved \"" + name + "\".", false); Refresh(); }
                    catch (Exception e) { Host.Toast(e.Message, true); }
                }), "save");
            // Saving needs Pro and a Fortnite install that FortniteMissing reports no problem with
            // (a null result).
            save.IsEnabled = pro && Catalog.FortniteMissing(State.Pc) == null;
            save.HorizontalAlignment = HorizontalAlignment.Left;
            box.Children.Add(save);

            foreach (var p in FortniteProfiles.List())
            {
                var row = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
                var btns = M.H(
                    Ui.Btn("LOAD", "Ghost", () =>
                    {
                        // As with saving, any exception from loading becomes an error toast and
                        // the page is not rebuilt.
                        try { FortniteProfiles.Load(p.name); Host.Toast("Loaded \"" + p.name + "\". Start Fortnite to use it.", false); Refresh(); }
                        catch (Exception e) { Host.Toast(e.Message, true); }
                    }),
                    Ui.IconBtn("trash", "Delete", () => { FortniteProfiles.Delete(p.name); Refresh(); }, true));
                DockPanel.SetDock(btns, Dock.Right);
                row.Children.Add(btns);
                // Each profile shows its save time as "d MMM HH:mm", followed by at most the first
                // five changed settings as "setting value" pairs.
                row.Children.Add(M.Stack(M.Strong(p.name, 13), M.Mt(M.P(p.saved.ToString("d MMM HH:mm") + " · " +
                    string.Join(" · ", p.changed.Take(5).Select(c => c.setting + " " + c.value)), 11.5, M.Muted), 2)));
                box.Children.Add(row);
            }
            return M.Card(box, 20);
        }

        // ---------------- Startup apps ----------------
        static FrameworkElement Startup(bool pro)
        {
            var box = new StackPanel();
            box.Children.Add(Ui.SectionTitle("power", "Startup apps",
                "Programs that start with Windows. Switching one off uses Windows' own Startup Apps switch " +
                "(the same as Task Manager), saved in Changes & Restore."));
            if (startup == null)
            {
                // Startup entries are read only when the user asks; the result is then cached in
                // the static field.
                var list = Ui.Btn("LIST STARTUP APPS", "Ghost", () => { startup = StartupApps.List(); Refresh(); }, "list");
                list.HorizontalAlignment = HorizontalAlignment.Left;
                box.Children.Add(list);
                return M.Card(box, 20);
            }
            foreach (var e in startup)
            {
                var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
                var t = Ui.Switch(e.On, v =>
                {
                    // Flipping a switch turns the entry into an optimization for the new value and
                    // applies it through the same engine as other changes. The list is read again
                    // after every attempt, so the switch shows the real state even when the change
                    // fails.
                    var opt = e.AsOptimization(v);
                    Busy.Run("Changing",
                        _ => State.Engine.Apply(opt, State.Pc, State.Plan, null),
                        r => { M.ShowResults(v ? "Starts with Windows" : "No longer starts with Windows", new List<Result> { r });
                            startup = StartupApps.List(); Refresh(); });
                });
                t.IsEnabled = pro;
                DockPanel.SetDock(t, Dock.Right);
                row.Children.Add(t);
                // The publisher tag is left out when the publisher is empty.
                row.Children.Add(M.Stack(
                    M.H(M.Strong(e.Name, 13), e.Publisher != "" ? M.Tag(e.Publisher, M.Dim) : null),
                    M.Mt(new TextBlock { Text = e.Command, FontFamily = Ui.Mono, FontSize = 10.5, Foreground = Ui.B(M.Dim),
                        TextTrimming = TextTrimming.CharacterEllipsis }, 2)));
                box.Children.Add(row);
            }
            return M.Card(box, 20);
        }

        // ---------------- Network tests ----------------
        static FrameworkElement Network(bool pro)
        {
            var box = new StackPanel();
            box.Children.Add(Ui.SectionTitle("wifi", "Connection check",
                "Ping, jitter and loss to Fortnite's own region servers, and how much your ping rises when the " +
                "connection is busy (bufferbloat). Measures only; changes nothing."));

            // Regions are pinged one after another, 8 pings each, and the progress text names the
            // current region.
            var go = Ui.Btn("PING FORTNITE REGIONS", "Ghost", () =>
                Busy.Run("Pinging regions", p =>
                    Regions.Fortnite.Select(r => { p(r.name + "..."); return PingStats.Of(r.name, Pings(r.host, 8)); }).ToList(),
                    r => { regions = r; Refresh(); }), "wifi");
            var bl = Ui.Btn("BUFFERBLOAT TEST", "Ghost", () =>
                Busy.Run("Bufferbloat test", p => Bloat(p), r => { bloat = r; Refresh(); }), "chart");
            // Both network tests are disabled for non-Pro users.
            go.IsEnabled = bl.IsEnabled = pro;
            bl.Margin = new Thickness(8, 0, 0, 0);
            box.Children.Add(M.H(go, bl));

            if (regions != null)
            {
                // Unreachable regions sort last by using 9999 as their key; reachable ones sort by
                // average ping, lowest first.
                foreach (var s in regions.OrderBy(x => x.Reachable ? x.Avg : 9999))
                    box.Children.Add(M.Mt(M.P(s.Name.PadRight(12) +
                        (s.Reachable ? s.Avg.ToString("0") + " ms · jitter " + s.Jitter.ToString("0.0") + " ms · loss " + s.LossPct.ToString("0") + "%" : "no reply"),
                        12, M.Soft), 4));
            }
            if (bloat != null)
            {
                // Only grades starting with "A" get the good colour; every other grade, "?"
                // included, gets the warning colour.
                box.Children.Add(M.Mt(M.Stack(
                    M.H(M.Tag("Grade " + bloat.Value.grade, bloat.Value.grade.StartsWith("A") ? M.Good : M.Warn)),
                    M.Mt(M.P(bloat.Value.text, 12.5, M.Soft), 4)), 10));
            }
            return M.Card(box, 20);
        }

        /// <summary>
        /// Sends n pings in a row with a 1500 ms timeout and a 150 ms pause after each. The list
        /// always has n entries, with null for each lost ping, so 8 pings to a dead host take about
        /// 8 × 1.65 s ≈ 13 s.
        /// </summary>
        static List<double?> Pings(string host, int n)
        {
            var rtt = new List<double?>();
            using (var png = new Ping())
                for (int i = 0; i < n; i++)
                {
                    // A non-success reply and an exception thrown by Send are both stored as a
                    // null entry and count as lost.
                    try { var r = png.Send(host, 1500); rtt.Add(r.Status == IPStatus.Success ? (double?)r.RoundtripTime : null); }
                    catch { rtt.Add(null); }
                    Thread.Sleep(150);
                }
            return rtt;
        }

        /// <summary>
        /// Measures idle latency with 12 pings, then starts a background download, waits 2 s and
        /// takes 20 more pings while it runs. The download is cancelled afterwards and the two sets
        /// are graded, unless the download failed or had already finished without raising the ping.
        /// </summary>
        static (string grade, string text) Bloat(Action<string> progress)
        {
            progress("Ping while idle...");
            var idle = PingStats.Of("idle", Pings("1.1.1.1", 12));
            // Load the line with a large download and ping again.
            progress("Ping while downloading (about 15 seconds, up to 100 MB)...");
            var cts = new CancellationTokenSource();
            Exception failed = null;
            var task = Task.Run(() =>
            {
                try
                {
                    // The |= adds TLS 1.2 to the allowed protocols and keeps the ones already
                    // enabled.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    var req = (HttpWebRequest)WebRequest.Create("https://speed.cloudflare.com/__down?bytes=100000000");
                    using (var resp = req.GetResponse())
                    using (var s = resp.GetResponseStream())
                    {
                        var buf = new byte[65536];
                        // Reads and discards the body; the loop exists only to keep bytes flowing.
                        // It ends on cancel, on end of stream, or when an exception is kept by
                        // the catch below.
                        while (!cts.IsCancellationRequested && s.Read(buf, 0, buf.Length) > 0) { }
                    }
                }
                catch (Exception e) { failed = e; }
            });
            // The 2 s head start lets the download reach speed before the loaded pings begin.
            Thread.Sleep(2000);
            var loaded = PingStats.Of("loaded", Pings("1.1.1.1", 20));
            // Cancelling only sets the flag the read loop checks; the method does not wait for the
            // task to end.
            cts.Cancel();
            // A failure is reported only if the task had already ended when checked; one that
            // happens after this check is not seen.
            if (task.IsCompleted && failed != null)
                return ("?", "The test download failed (" + failed.Message + "), so the line was not loaded and no grade is given.");
            // If the download was already finished when loaded pings ran (a fast
            // line), nothing was actually loading the connection: don't call it clean.
            if (task.IsCompleted && loaded.Avg < idle.Avg + 2)
                return ("?", "The download finished too quickly to load the line, so the result would not mean " +
                             "anything. Your connection is fast; bufferbloat is unlikely.");
            // In every other case the grade comes from comparing the idle and loaded ping
            // statistics.
            return Bufferbloat.Grade(idle, loaded);
        }
    }
}
