/*
 * Builds the WPF pages for the 0 Delay, Max FPS and Advanced Performance modes, plus the Potato
 * Builds page, from the current app state. Each mode page returns a loading view while a scan
 * runs. Otherwise it asks Modes for a plan and hands it to Mode, which lays out the header,
 * banners, counts, plan list and notes. Enable and Restore run engine work through Busy.Run, then
 * show the results, refresh Pages.Chrome and reload the current page, so every page is rebuilt
 * from fresh state. Ticked optional items live in a static dictionary keyed by mode, so they
 * survive those reloads.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Cyletix.Kit;
using NortaLor.Core;
using NortaLor.Win;

namespace NortaLor.UI
{
    // --- The mode pages ------------------------------------------------------
    //
    // Every control on a mode page is derived from the plan for this PC.
    // Restarts the plan needs are counted before the user can press anything,
    // and the restore banner only shows when there is something to restore.
    public static class ModePages
    {
        // Which optional items the user has ticked, per mode.
        static readonly Dictionary<string, HashSet<string>> optional = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// Shared layout for a mode page; need is the licence plan the mode requires, and the
        /// caller's plan decides every count and button state shown.
        /// </summary>
        static FrameworkElement Mode(Shell s, string title, string kicker, ModePlan plan, Plan need)
        {
            var stack = new StackPanel();
            // Gets or creates the tick set for this mode; the assignment expression stores the new
            // set and returns it, so PlanList, Enable and later rebuilds all share one set.
            var opt = optional.TryGetValue(plan.Mode, out var t) ? t : (optional[plan.Mode] = new HashSet<string>());
            // Null when the journal has no entry for this mode. That switches the button label,
            // enables Restore and adds the "is on" banner.
            var run = App.State.Journal.Modes.FirstOrDefault(m => m.Mode == plan.Mode);

            var apply = Ui.Btn(run != null ? "APPLY AGAIN" : "ENABLE " + title, "Primary", () => Enable(plan, opt), "bolt");
            var back = Ui.Btn("RESTORE PREVIOUS", "Ghost", () => Restore(plan.Mode), "restore");
            // Enabling depends on the Plan comparison and on having work: a plan with nothing in
            // ToApply but one ticked optional item still enables the button.
            apply.IsEnabled = App.State.Plan >= need && (plan.ToApply.Any() || opt.Count > 0);
            back.IsEnabled = run != null;

            stack.Children.Add(Ui.Header(kicker, title, plan.Summary, back, apply));

            if (App.State.Plan < need)
                stack.Children.Add(M.Banner("Included in " + Plans.Name(need), "This is the plan for your PC. Unlock " + Plans.Name(need) + " to apply it.", M.Cyletix, Ui.Btn("UNLOCK", "Ghost", () => s.Go("license"))));

            if (run != null)
                stack.Children.Add(M.Banner(title + " is on", "Since " + run.At.ToLocalTime().ToString("d MMM HH:mm") + ": " + run.Applied.Count + " change(s) made by this mode. Restore previous puts back exactly those; settings that were already on before stay.", M.Good, Ui.Btn("VIEW CHANGES", "Ghost", () => s.Go("changes"))));

            // Materialised once because the count is read twice below.
            var reboots = plan.NeedRestart.ToList();
            // Guided items are left out of "not applied" because they already appear as "for you
            // to do"; when no restart is needed, null is passed in place of the restart tag.
            var counts = M.Wrap(
                M.Tag(plan.ToApply.Count() + " will change", M.Cyletix),
                M.Tag(plan.Items.Count(i => i.State == PlanState.AlreadySet) + " already set", M.Dim),
                M.Tag(plan.Items.Count(i => i.State == PlanState.Guided) + " for you to do", M.Dim),
                M.Tag(plan.NotApplied.Count(i => i.State != PlanState.Guided) + " not applied", M.Dim),
                reboots.Count > 0 ? M.Tag(reboots.Count + " need a restart", M.Warn) : null);
            stack.Children.Add(counts);

            // Ticking an item in the list reloads the page, which runs Mode again with the same
            // tick set.
            stack.Children.Add(M.Card(M.PlanList(plan, opt, () => Shell.Current.Reload()), 20).Mt(8));

            if (plan.Notes.Count > 0)
            {
                var notes = new StackPanel();
                notes.Children.Add(Ui.SectionTitle("info", "For this PC", "Advice that is not a setting."));
                foreach (var n in plan.Notes)
                    notes.Children.Add(M.P("· " + n, 12.5, M.Soft).Mt(4));
                stack.Children.Add(M.Card(notes, 20));
            }

            stack.Children.Add(M.P("Measure it: run the benchmark before and after (Benchmark page). If a change does nothing on your PC, the result says \"no measurable difference\".", 12, M.Dim).Mt(4));
            return stack;
        }

        /// <summary>
        /// Refuses to start, with an OK-only dialog, if any item is in the CloseFortnite state, or
        /// if an item to apply needs Fortnite closed while it is running. The early return leaves
        /// the ticked items unpromoted.
        /// </summary>
        static void Enable(ModePlan plan, HashSet<string> opt)
        {
            // Stop once if Fortnite is open when users enable a mode.
            if (plan.Items.Any(i => i.State == PlanState.CloseFortnite) ||
                (plan.ToApply.Any(i => i.Opt.FortniteClosed) && Detect.FortniteRunning()))
            {
                Dialogs.Confirm("Close Fortnite first", "Fortnite rewrites its settings file when it exits. Close it, then enable the mode.", "OK", false, () => { });
                return;
            }
            // Optional items the user ticked become active now.
            foreach (var i in plan.Items.Where(i => i.State == PlanState.Optional && opt.Contains(i.Opt.Id)))
                i.State = PlanState.WillApply;

            // Before this runs, ticked optional items have been switched to WillApply on the same
            // plan object that ApplyMode receives.
            Busy.Run("Applying " + plan.Title,
                p =>
                {
                    p(plan.ToApply.Count() + " changes, each checked after it is written...");
                    // The engine gets the plan together with the scanned PC and the current
                    // licence plan.
                    return App.State.Engine.ApplyMode(plan, App.State.Pc, App.State.Plan);
                },
                res =>
                {
                    // On completion the results are shown first, then the chrome and current page
                    // are rebuilt so the journal entry and button states update.
                    M.ShowResults(plan.Title, res);
                    Pages.Chrome();
                    Shell.Current.Reload();
                });
        }

        /// <summary>
        /// Asks for confirmation first; only the RESTORE action starts RestoreMode for the mode id,
        /// with the same results-and-reload sequence as Enable.
        /// </summary>
        static void Restore(string mode)
        {
            Dialogs.Confirm("Restore previous settings?", "Puts back every setting this mode changed, with the value it had before. Settings that were already set before the mode stay.", "RESTORE", false,
                () => Busy.Run("Restoring", p => App.State.Engine.RestoreMode(mode, App.State.Pc),
                    res => { M.ShowResults("Restored", res); Pages.Chrome(); Shell.Current.Reload(); }));
        }

        // --- 0 Delay ----------------------------------------------------------
        public static FrameworkElement ZeroDelay(Shell s)
        {
            // While a scan is running there is no PC data to plan from, so only the header and a
            // loading view are returned.
            if (Pages.Scanning) return M.Stack(Ui.Header("Latency", "0 Delay"), Pages.Loading());
            var plan = Modes.PlanZeroDelay(App.State.Pc, App.State.Plan, App.State.Engine);
            return Mode(s, "0 DELAY", "Lowest input latency", plan, Plan.Ultimate);
        }

        // --- Max FPS ----------------------------------------------------------
        public static FrameworkElement MaxFps(Shell s)
        {
            if (Pages.Scanning) return M.Stack(Ui.Header("Frames", "Max FPS"), Pages.Loading());
            var plan = Modes.PlanMaxFps(App.State.Pc, App.State.Plan, App.State.Engine, App.State.Settings.LastVerdict);
            // Mode returns a StackPanel whose first child is the header, so inserting the
            // benchmark banner at index 1 places it directly under the header.
            var page = Mode(s, "MAX FPS", "Most frames for this PC", plan, Plan.Ultimate);

            // If there is no benchmark, the plan above is a guess from hardware
            // alone. Say so, and offer the benchmark.
            if (App.State.Settings.LastVerdict == null && page is StackPanel sp)
                sp.Children.Insert(1, M.Banner("Benchmark first for the best plan",
                    "Without a benchmark Cyletix can only guess from your hardware whether the CPU or the GPU limits Fortnite.", M.Warn,
                    Ui.Btn("BENCHMARK", "Ghost", () => s.Go("bench"))));
            return page;
        }

        // --- Advanced Performance ----------------------------------------------
        public static FrameworkElement Advanced(Shell s)
        {
            if (Pages.Scanning) return M.Stack(Ui.Header("Pro", "Advanced Performance"), Pages.Loading());
            var plan = Modes.PlanAdvanced(App.State.Pc, App.State.Plan, App.State.Engine);
            // Unlike the other two modes, this page is gated on Plan.Pro rather than
            // Plan.Ultimate.
            return Mode(s, "ADVANCED PERFORMANCE", "Pro: options for experienced players", plan, Plan.Pro);
        }

        // --- Potato Builds -----------------------------------------------------
        public static FrameworkElement Potato(Shell s)
        {
            // This page does not use Mode: each Potato level gets its own card, and its header is
            // shown even during a scan.
            var stack = new StackPanel();
            stack.Children.Add(Ui.Header("Fortnite settings file", "Potato Builds",
                "Fortnite's own lowest settings, in three levels. Only Fortnite's settings file changes; undo gives back your own settings exactly."));

            if (Pages.Scanning) { stack.Children.Add(Pages.Loading()); return stack; }

            // Null when Fortnite is found; otherwise the returned text is shown as a warning
            // banner.
            var miss = Catalog.FortniteMissing(App.State.Pc);
            if (miss != null) stack.Children.Add(M.Banner("Fortnite", miss, M.Warn));

            // An id compared with each level's Id to mark one card "Suggested".
            var suggest = Core.Potato.Suggest(App.State.Pc, App.State.Settings.LastVerdict);
            var grid = Ui.Columns(12, 1, 1, 1);
            int col = 0;
            foreach (var lvl in Core.Potato.Levels)
            {
                // Gives the level's status plus a reason text, shown further down.
                M.Status st = M.StatusOf(lvl, out var why);
                var p = new StackPanel();
                p.Children.Add(M.H(
                    new TextBlock { Text = lvl.Name.ToUpperInvariant(), FontFamily = Ui.Display, FontSize = 15, FontWeight = FontWeights.Bold, Foreground = Ui.B(M.Ink) },
                    st == M.Status.On ? M.Tag("On", M.Good) : lvl.Id == suggest ? M.Tag("Suggested", M.Dim) : null));
                p.Children.Add(M.P(lvl.Changes, 12.5, M.Soft).Mt(8));
                p.Children.Add(M.P("Helps: " + lvl.Why, 12, M.Muted).Mt(8));
                p.Children.Add(M.P("You give up: " + lvl.Tradeoff, 12, M.Warn).Mt(8));
                p.Children.Add(M.P("For: " + lvl.For, 12, M.Muted).Mt(8));

                Button act;
                // Locked leads to the licence page and On offers undo. In any other status a USE
                // button is built, but it is enabled only for Off or AlreadySet.
                if (st == M.Status.Locked) act = Ui.Btn("NEEDS " + Plans.Name(lvl.Plan).ToUpperInvariant(), "Ghost", () => s.Go("license"));
                else if (st == M.Status.On) act = Ui.Btn("UNDO (YOUR SETTINGS BACK)", "Ghost", () => M.Undo(lvl.Id, () => Shell.Current.Reload()), "restore");
                else
                {
                    act = Ui.Btn("USE " + lvl.Name.ToUpperInvariant(), "Primary", () => M.Apply(new[] { lvl }, () => Shell.Current.Reload()));
                    act.IsEnabled = st == M.Status.Off || st == M.Status.AlreadySet;
                }
                act.HorizontalAlignment = HorizontalAlignment.Left;
                act.Margin = new Thickness(0, 14, 0, 0);
                p.Children.Add(act);
                // The reason is skipped for locked levels, since their button already names the
                // plan needed.
                if (why != "" && st != M.Status.Locked) p.Children.Add(M.P(why, 11.5, M.Warn).Mt(6));
                var card = M.Card(p, 18);
                // Margin is cleared so spacing comes from the grid; the active level is marked
                // with a distinct border.
                card.Margin = new Thickness(0);
                if (st == M.Status.On) card.BorderBrush = Ui.B("#5E1D26");
                Ui.At(grid, card, col++);
            }
            stack.Children.Add(grid);

            var show = new StackPanel();
            show.Children.Add(Ui.SectionTitle("list", "Exactly what changes", "GameUserSettings.ini keys, the same ones Fortnite writes from its Video menu."));
            // Only the steps of the "potato-max" level are listed, each rendered as "[path] name =
            // value" for this PC.
            foreach (var step in Core.Potato.Get("potato-max").Steps(App.State.Pc))
                show.Children.Add(new TextBlock { Text = "[" + step.Path + "] " + step.Name + " = " + step.Value, FontFamily = Ui.Mono, FontSize = 11, Foreground = Ui.B(M.Muted) }.Mt(2));
            show.Children.Add(M.P("Potato Clear keeps 3D resolution at 100% and textures as they are; Potato Ultra uses 50% and view distance Near. A copy of your settings file is saved before the first change.", 12, M.Muted).Mt(8));
            stack.Children.Add(M.Card(show, 20).Mt(12));
            return stack;
        }
    }
}
