/*
 * Builds the WPF pieces for the optimization and mode pages and routes apply and undo actions
 * through a single results dialog. Row asks StatusOf for an optimization's state, which is read
 * from App.State, and uses that state to pick the chip, the reason line and the right-hand
 * control. The control's callbacks call Apply or Undo. Each of those runs the engine work through
 * Busy.Run, then shows ShowResults and finally invokes the caller's changed action. The static
 * open set is shared across builds, so a row whose details were expanded stays expanded when it is
 * built again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Cyletix.Kit;
using NortaLor.Core;

namespace NortaLor.UI
{
    // Shared building blocks for the Optimizations and Cyletix Mode pages.
    public static class M
    {
        /// <summary>
        /// Tag and Banner make tinted variants by stripping the '#' and prefixing two hex digits as
        /// the alpha byte, so these values must stay in six-digit #RRGGBB form for those strings to
        /// parse.
        /// </summary>
        public const string Ink = "#F4F4F6", Soft = "#CFCFD5", Muted = "#9B9BA3", Dim = "#64646C",
            Cyletix = "#E0243C", Good = "#3CCB8A", Warn = "#D9A441", Line = "#242428";

        /// <summary>
        /// Line height is 1.5 times the font size, so the default 12.5 gives 18.75.
        /// </summary>
        public static TextBlock P(string text, double size = 12.5, string color = Muted)
        {
            var t = Ui.T(text, size, color); t.LineHeight = size * 1.5; return t;
        }
        public static TextBlock Strong(string text, double size = 14) => Ui.T(text, size, Ink, FontWeights.SemiBold);
        /// <summary>
        /// Only the top margin is replaced and the other three sides are kept; the element is
        /// returned so the call can be nested inside Stack, H or Children.Add.
        /// </summary>
        public static T Mt<T>(this T el, double top) where T : FrameworkElement { el.Margin = new Thickness(el.Margin.Left, top, el.Margin.Right, el.Margin.Bottom); return el; }
        /// <summary>
        /// Null items are skipped, so callers can pass conditional parts such as cond ? Tag(...) :
        /// null.
        /// </summary>
        public static StackPanel Stack(params UIElement[] items)
        { var s = new StackPanel(); foreach (var i in items) if (i != null) s.Children.Add(i); return s; }
        public static WrapPanel Wrap(params UIElement[] items)
        { var w = new WrapPanel(); foreach (var i in items) { if (i == null) continue;
                // Each child's existing margin is overwritten with a 6-unit right and bottom gap.
                if (i is FrameworkElement f) f.Margin = new Thickness(0, 0, 6, 6);
                w.Children.Add(i); } return w; }
        public static StackPanel H(params UIElement[] items)
        { var s = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var i in items) { if (i == null) continue;
                // The first child actually added keeps its margin, and a skipped null does not
                // count as first. Every later child gets a 10-unit left gap, keeps its top, and
                // loses its right and bottom margins.
                if (i is FrameworkElement f && s.Children.Count > 0) f.Margin = new Thickness(10, f.Margin.Top, 0, 0);
                s.Children.Add(i); } return s; }

        /// <summary>
        /// Dim tags use a fixed neutral border, a dark fill and Soft text. Any other colour is used
        /// for the border and the text, with a faint fill; for Warn the fill is "#14D9A441". The
        /// text is always upper-cased.
        /// </summary>
        public static Border Tag(string text, string color = Dim)
        {
            return new Border { CornerRadius = new CornerRadius(4), Padding = new Thickness(7, 2, 7, 2), BorderThickness = new Thickness(1),
                BorderBrush = Ui.B(color == Dim ? "#2E2E33" : color), Background = Ui.B(color == Dim ? "#16161A" : "#14" + color.TrimStart('#')),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = text.ToUpperInvariant(), FontSize = 9.5, FontFamily = Ui.Mono, FontWeight = FontWeights.SemiBold,
                    Foreground = Ui.B(color == Dim ? Soft : color) } };
        }

        /// <summary>
        /// Yields one label per set flag, always in this order. A combined value yields several
        /// labels, and a value with none of these flags yields nothing.
        /// </summary>
        public static IEnumerable<string> EffectNames(Effect e)
        {
            if (e.HasFlag(Effect.Fps)) yield return "FPS";
            if (e.HasFlag(Effect.Lows)) yield return "1% lows";
            if (e.HasFlag(Effect.Latency)) yield return "Latency";
            if (e.HasFlag(Effect.Stutter)) yield return "Stutter";
            if (e.HasFlag(Effect.Resources)) yield return "Background load";
            if (e.HasFlag(Effect.Network)) yield return "Network";
            if (e.HasFlag(Effect.Stability)) yield return "Stability";
            if (e.HasFlag(Effect.Appearance)) yield return "Appearance";
            if (e.HasFlag(Effect.Privacy)) yield return "Privacy";
            if (e.HasFlag(Effect.Disk)) yield return "Disk space";
        }

        /// <summary>
        /// Tags appear in this order: effect tags first, then medium risk, restart, one-time,
        /// guided, and last the plan name. Only Risk.Medium gets a risk tag; every other risk level
        /// shows none.
        /// </summary>
        public static WrapPanel Tags(Optimization o)
        {
            var w = new WrapPanel();
            foreach (var e in EffectNames(o.Effects)) { var t = Tag(e, Dim); t.Margin = new Thickness(0, 0, 5, 5); w.Children.Add(t); }
            if (o.Risk == Risk.Medium) { var t = Tag("Medium risk", Warn); t.Margin = new Thickness(0, 0, 5, 5); w.Children.Add(t); }
            if (o.Restart) { var t = Tag("Restart", Warn); t.Margin = new Thickness(0, 0, 5, 5); w.Children.Add(t); }
            if (o.IsOneTime) { var t = Tag("One-time", Dim); t.Margin = new Thickness(0, 0, 5, 5); w.Children.Add(t); }
            if (o.IsGuided) { var t = Tag("You do this", Dim); t.Margin = new Thickness(0, 0, 5, 5); w.Children.Add(t); }
            // Free items show no plan tag. Every higher plan is named.
            if (o.Plan != Plan.Free) { var t = Tag(Plans.Name(o.Plan), Dim); t.Margin = new Thickness(0, 0, 5, 5); w.Children.Add(t); }
            return w;
        }

        /// <summary>
        /// The 12-unit bottom margin spaces cards that are stacked in one panel. The background
        /// uses an eight-digit colour with its own alpha.
        /// </summary>
        public static Border Card(UIElement child, double pad = 18) => new Border
        {
            Background = Ui.B("#E6141416"), BorderBrush = Ui.B(Line), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(pad), Child = child, Margin = new Thickness(0, 0, 0, 12)
        };

        // ----------------------------------------------------------------
        // Banner: a one-line prompt that explains itself and offers its actions
        // ----------------------------------------------------------------
        public static FrameworkElement Banner(string title, string text, string color = Warn, params UIElement[] actions)
        {
            var dock = new DockPanel();
            var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Actions that are not FrameworkElements are added without the 8-unit gap.
            foreach (var a in actions) { if (a is FrameworkElement f) f.Margin = new Thickness(8, 0, 0, 0); right.Children.Add(a); }
            DockPanel.SetDock(right, Dock.Right);
            // The right panel must be added before the text because DockPanel fills its last child
            // into the remaining space. Reversing the order would let the text take the whole
            // width.
            dock.Children.Add(right);
            dock.Children.Add(Stack(Strong(title, 13.5), Mt(P(text, 12), 3)));
            return new Border
            {
                Background = Ui.B("#10" + color.TrimStart('#')), BorderBrush = Ui.B("#55" + color.TrimStart('#')),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16, 12, 14, 12), Margin = new Thickness(0, 0, 0, 12), Child = dock,
            };
        }

        // ----------------------------------------------------------------
        // An optimization row that explains itself. Plain English first,
        // evidence and exact steps on demand.
        // ----------------------------------------------------------------
        public enum Status { On, AlreadySet, Off, NotForPc, Locked, Guided, Unknown }

        // Ids of the rows that are showing details; static so it outlives a page rebuild.
        private static readonly HashSet<string> open = new HashSet<string>();

        /// <summary>
        /// The checks run in priority order. While a scan is running or no engine exists the status
        /// is Unknown. Next comes Locked, then NotForPc, then Guided, then On from the journal,
        /// then AlreadySet from the engine, and Off otherwise. As a result a locked item never
        /// reports On, even if the journal lists it. The why text is set only for Locked and
        /// NotForPc; in every other case it stays empty.
        /// </summary>
        public static Status StatusOf(Optimization o, out string why)
        {
            why = "";
            if (Pages.Scanning || App.State.Engine == null) return Status.Unknown;
            // This compares the Plan enum values, so an item whose plan ranks above the user's
            // plan is locked.
            if (o.Plan > App.State.Plan) { why = "Included in " + Plans.Name(o.Plan) + "."; return Status.Locked; }
            var nf = o.NotFor?.Invoke(App.State.Pc);
            if (nf != null) { why = nf; return Status.NotForPc; }
            if (o.IsGuided) return Status.Guided;
            if (App.State.Journal.IsApplied(o.Id)) return Status.On;
            // One-time items skip the in-place check, so they show Off until the journal records
            // them.
            if (!o.IsOneTime && App.State.Engine.IsInPlace(o, App.State.Pc)) return Status.AlreadySet;
            return Status.Off;
        }

        private static Border Chip(Status s) => s switch
        {
            Status.On => Tag("On", Good),
            Status.AlreadySet => Tag("Already set", Dim),
            Status.NotForPc => Tag("Not for this PC", Dim),
            Status.Locked => Tag("Locked", Dim),
            Status.Guided => Tag("Guided", Dim),
            Status.Unknown => Tag("Checking…", Dim),
            _ => Tag("Off", Dim),
        };

        /// One row: name, status, what it changes and its tags; the rest on demand.
        public static FrameworkElement Row(Optimization o, Action changed)
        {
            // The status is read once while the row is built. The chip, the reason line and the
            // control only change when Row is called again.
            var status = StatusOf(o, out var why);
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel();
            var nameLine = new WrapPanel();
            nameLine.Children.Add(new TextBlock { Text = o.Name, FontSize = 14, FontWeight = FontWeights.SemiBold,
                Foreground = Ui.B(status == Status.NotForPc || status == Status.Locked ? Muted : Ink), Margin = new Thickness(0, 0, 10, 4), VerticalAlignment = VerticalAlignment.Center });
            var chip = Chip(status); chip.Margin = new Thickness(0, 0, 0, 4); nameLine.Children.Add(chip);
            left.Children.Add(nameLine);

            left.Children.Add(Mt(P(o.Changes, 12.5, Soft), 2));
            // The reason line is muted for Locked and shown in Warn for NotForPc, because those
            // are the only states that set it.
            if (why != "") left.Children.Add(Mt(P(why, 12, status == Status.Locked ? Muted : Warn), 4));

            left.Children.Add(Mt(Tags(o), 8));

            // Details: shown only for rows the user has opened.
            var details = new StackPanel
            {
                Visibility = open.Contains(o.Id) ? Visibility.Visible : Visibility.Collapsed,
                Margin = new Thickness(0, 6, 0, 0),
            };
            // A null or empty text adds nothing, so fields the optimization leaves blank produce
            // no label. The label is followed by two spaces and the text.
            void D(string label, string text)
            {
                if (string.IsNullOrEmpty(text)) return;
                var p = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.5, LineHeight = 19, Margin = new Thickness(0, 4, 0, 0) };
                p.Inlines.Add(new Run(label + "  ") { Foreground = Ui.B(Dim), FontWeight = FontWeights.SemiBold });
                p.Inlines.Add(new Run(text) { Foreground = Ui.B(Soft) });
                details.Children.Add(p);
            }
            D("WHY", o.Why);
            D("FOR", o.For);
            D("TRADEOFF", o.Tradeoff);
            D("WHEN IT HELPS", o.Conditional);
            D("EVIDENCE", o.Evidence);

            if (o.Guide != null)
            {
                D("WHERE", o.Guide.Where);
                int n = 1;
                // The post-increment numbers the steps from one: the first step gets "1." and the
                // second gets "2.".
                foreach (var s in o.Guide.Steps) D((n++) + ".", s);
            }

            // Exact changes are computed against the current PC on every build. They are skipped
            // for guided items and while a scan is running.
            if (!o.IsGuided && !Pages.Scanning)
            {
                var exact = o.Steps(App.State.Pc);
                if (exact.Count > 0)
                {
                    // A single space passes D's empty check, so the heading prints with a blank
                    // body and the mono lines follow beneath it.
                    D("EXACT CHANGES", " ");
                    foreach (var s in exact)
                        details.Children.Add(Mt(new TextBlock { Text = "· " + s.Describe(), FontFamily = Ui.Mono, FontSize = 11,
                            Foreground = Ui.B(Muted), TextWrapping = TextWrapping.Wrap }, 2));
                }
            }
            left.Children.Add(details);

            // A row rebuilt with its id in the open set starts expanded, so the link must start as
            // "Less".
            var more = new TextBlock { Text = details.Visibility == Visibility.Visible ? "Less" : "Details", FontSize = 12, Foreground = Ui.B(Muted),
                Cursor = System.Windows.Input.Cursors.Hand, Margin = new Thickness(0, 6, 0, 0), TextDecorations = TextDecorations.Underline };
            void ToggleDetails(object s, System.Windows.Input.MouseButtonEventArgs e)
            {
                var show = details.Visibility != Visibility.Visible;
                details.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                more.Text = show ? "Less" : "Details";
                // Storing the id in the static set is what keeps the details expanded when the
                // page rebuilds after changed. Rows that share an id share one entry in the set.
                if (show) open.Add(o.Id); else open.Remove(o.Id);
            }
            more.MouseLeftButtonUp += ToggleDetails;
            left.Children.Add(more);

            row.Children.Add(left);

            // Right: an unlock button, a switch or a run button, depending on the status.
            UIElement control = null;
            // The control depends on the status. Locked gets an unlock button that goes to
            // "license", On for a repeatable item gets a switch that undoes, Off for a one-time
            // item gets RUN, and Off otherwise gets a switch that applies. Every other case gets
            // no control.
            if (status == Status.Locked)
            {
                control = Ui.Btn("UNLOCK", "Ghost", () => Shell.Current.Go("license"));
            }
            else if (status == Status.On && !o.IsOneTime)
            {
                control = Ui.Switch(true, v => { if (!v) Undo(o.Id, changed); });
            }
            else if (status == Status.Off && o.IsOneTime)
            {
                control = Ui.Btn("RUN", "Ghost", () => Apply(new[] { o }, changed), "play");
            }
            else if (status == Status.Off)
            {
                control = Ui.Switch(false, v => { if (v) Apply(new[] { o }, changed); });
            }
            // A null control fails the pattern check, so rows with no control get no second column
            // content.
            if (control is FrameworkElement fe) { fe.VerticalAlignment = VerticalAlignment.Top; fe.Margin = new Thickness(18, 2, 0, 0); Grid.SetColumn(fe, 1); row.Children.Add(fe); }

            // Only a top border is drawn, so consecutive rows are separated by single lines.
            return new Border { Child = row, Padding = new Thickness(0, 14, 0, 14), BorderBrush = Ui.B("#1C1C1F"), BorderThickness = new Thickness(0, 1, 0, 0) };
        }

        /// <summary>
        /// Rows are added in the order the items are given, all inside one card with 20-unit
        /// padding.
        /// </summary>
        public static FrameworkElement Group(string title, string sub, IEnumerable<Optimization> items, Action changed)
        {
            var panel = new StackPanel();
            panel.Children.Add(Ui.SectionTitle("bolt", title, sub));
            foreach (var o in items) panel.Children.Add(Row(o, changed));
            return Card(panel, 20);
        }

        // ----------------------------------------------------------------
        // Applying and undoing, with one place that reports the outcome.
        // ----------------------------------------------------------------
        public static void Apply(IEnumerable<Optimization> opts, Action changed, string mode = null)
        {
            // The sequence is copied to a list once, so the checks and the work delegate all see
            // the same items.
            var list = opts.ToList();
            // With no engine nothing is applied, and the user only gets a toast.
            if (App.State.Engine == null) { Host.Toast("Still reading your PC: one moment.", true); return; }
            // Only when one of the settings is the kind Fortnite rewrites on exit.
            if (list.Any(o => o.FortniteClosed) && Win.Detect.FortniteRunning())
            { Dialogs.Confirm("Close Fortnite first", "Fortnite rewrites its settings file when it exits, which would undo the change. Close it, then try again.", "OK", false, () => { }); return; }

            // The first delegate calls Engine.Apply once per item and reports each name as
            // progress, passing the same mode to every call. The second delegate receives the
            // results in list order.
            Busy.Run("Applying", progress =>
            {
                var res = new List<Result>();
                foreach (var o in list) { progress(o.Name + "..."); res.Add(App.State.Engine.Apply(o, App.State.Pc, App.State.Plan, mode)); }
                return res;
            }, res =>
            {
                ShowResults("Applied", res);
                // changed runs after the results dialog is opened, so the caller's rebuild happens
                // behind the dialog.
                changed?.Invoke();
            });
        }

        public static void Undo(string id, Action changed)
        {
            // The single result is wrapped in a list so undo reuses the same report as apply.
            Busy.Run("Restoring", progress => App.State.Engine.Restore(id, App.State.Pc), r =>
            {
                ShowResults("Restored", new List<Result> { r });
                changed?.Invoke();
            });
        }

        public static void ShowResults(string title, IList<Result> res)
        {
            // Guided, NotForThisPc and Locked are not Ok but are not counted as problems. Any
            // other outcome that is not Ok adds " with problems" to the title.
            var problems = res.Where(r => !r.Ok && r.Outcome != Outcome.Guided && r.Outcome != Outcome.NotForThisPc && r.Outcome != Outcome.Locked).ToList();
            var body = new StackPanel();
            body.Children.Add(Ui.Title(problems.Count == 0 ? title : title + " with problems", 17));

            // For results Applied, AlreadySet and a Failed one that is not Ok, done is 1, already
            // is 1 and problems is 1. The summary then reads "1 changed and checked, 1 already
            // set, 1 failed.".
            int done = res.Count(r => r.Outcome == Outcome.Applied || r.Outcome == Outcome.Done || r.Outcome == Outcome.Restored);
            int already = res.Count(r => r.Outcome == Outcome.AlreadySet || r.Outcome == Outcome.NothingToRestore);
            body.Children.Add(Mt(P(done + " changed and checked" + (already > 0 ? ", " + already + " already set" : "") +
                (problems.Count > 0 ? ", " + problems.Count + " failed" : "") + ".", 13, Soft), 8));

            var list = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            foreach (var r in res)
            {
                // Ok results are muted when nothing changed and green otherwise. Failed results
                // are cyletix, and every other non-Ok outcome is amber.
                var col = r.Ok ? (r.Outcome == Outcome.AlreadySet || r.Outcome == Outcome.NothingToRestore ? Muted : Good)
                    : r.Outcome == Outcome.Failed ? Cyletix : Warn;
                // Outcomes without a mapped label fall back to the enum member's name.
                var label = r.Outcome switch
                {
                    Outcome.Applied => "Changed",
                    Outcome.Done => "Done",
                    Outcome.Restored => "Put back",
                    Outcome.AlreadySet => "Already set",
                    Outcome.NothingToRestore => "Nothing to undo",
                    Outcome.CloseFortnite => "Close Fortnite",
                    Outcome.NeedsAdmin => "Needs admin",
                    _ => r.Outcome.ToString()
                };
                // A result with no optimization shows only its label, with an empty name beside
                // it.
                list.Children.Add(Mt(H(Tag(label, col), Strong(r.Opt?.Name ?? "", 12.5)), 6));
                // Detail is preferred when it is not empty; otherwise at most the first six Lines
                // are joined with newlines. If both are empty, no detail block is added.
                var detail = r.Detail != "" ? r.Detail : string.Join("\n", r.Lines.Take(6));
                if (detail != "") list.Children.Add(Mt(new TextBlock { Text = detail, FontSize = 11, FontFamily = Ui.Mono,
                    Foreground = Ui.B(Muted), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) }, 3));
            }
            // The list is capped at 380 units high and scrolls beyond that, so long batches keep
            // the OK button on screen.
            body.Children.Add(new ScrollViewer { Content = list, MaxHeight = 380, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            // Some changes only take effect after Windows restarts.
            var restart = res.Where(r => (r.Outcome == Outcome.Applied || r.Outcome == Outcome.Done || r.Outcome == Outcome.Restored) && r.Opt != null && r.Opt.Restart).ToList();
            if (restart.Count > 0)
                body.Children.Add(Mt(P("Restart Windows to finish: " + string.Join(", ", restart.Select(r => r.Opt.Name)) + ".", 12.5, Warn), 12));

            // Game settings are read by Fortnite at startup, so they take effect on the next launch.
            if (res.Any(r => r.Opt != null && r.Opt.Area == Area.Fortnite && r.Outcome == Outcome.Applied))
                body.Children.Add(Mt(P("Start Fortnite to use the new settings. If you change graphics in Fortnite later, Fortnite's own values win.", 12), 8));

            // The button only closes the dialog; the caller's refresh has already been triggered
            // by Apply or Undo.
            var ok = Ui.Btn("OK", "Primary", () => Shell.Current.CloseDialog());
            ok.HorizontalAlignment = HorizontalAlignment.Right;
            ok.Margin = new Thickness(0, 18, 0, 0);
            body.Children.Add(ok);
            Shell.Current.ShowDialog(body, 560, true);
        }

        // ----------------------------------------------------------------
        // Cyletix Mode plan list: what changes, what waits, what is already set.
        // ----------------------------------------------------------------
        public static FrameworkElement PlanList(ModePlan plan, HashSet<string> optionalOn, Action changed)
        {
            // Sections appear in a fixed order and an empty section adds nothing. Items whose
            // state matches none of the filters below are not shown.
            var panel = new StackPanel();

            void Section(string title, IEnumerable<PlanItem> items, Func<PlanItem, UIElement> right = null)
            {
                var list = items.ToList();
                if (list.Count == 0) return;
                // A header reads like "WILL BE APPLIED  ·  3". The first header gets no top gap
                // and later headers get 18.
                panel.Children.Add(Mt(new TextBlock { Text = title.ToUpperInvariant() + "  ·  " + list.Count,
                    FontFamily = Ui.Mono, FontSize = 10.5, Foreground = Ui.B(Dim), Margin = new Thickness(0, 0, 0, 4) }, panel.Children.Count == 0 ? 0 : 18));
                foreach (var it in list)
                {
                    var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
                    var ctrl = right?.Invoke(it);
                    // The optional control is docked right and added before the text, so the text
                    // fills the rest of the row.
                    if (ctrl != null) { DockPanel.SetDock(ctrl, Dock.Right); row.Children.Add(ctrl); }
                    // WillApply and Optional items always show the change text. Other states show
                    // the item's reason when it has one and fall back to the change text
                    // otherwise. The null restart tag is dropped by H.
                    var stack = Stack(
                        H(Strong(it.Opt.Name, 13), it.Opt.Restart ? Tag("Restart", Warn) : null),
                        Mt(P(it.State == PlanState.WillApply || it.State == PlanState.Optional ? it.Opt.Changes
                            : (it.Reason != "" ? it.Reason : it.Opt.Changes), 12), 2));
                    // Guided items list their steps numbered from 1 under the description.
                    if (it.State == PlanState.Guided && it.Opt.Guide != null)
                    {
                        int n = 1;
                        foreach (var s in it.Opt.Guide.Steps) stack.Children.Add(Mt(P((n++) + ". " + s, 12, Soft), 2));
                    }
                    row.Children.Add(stack);
                    panel.Children.Add(row);
                }
            }

            Section("Will be applied", plan.Items.Where(i => i.State == PlanState.WillApply));
            // The switch edits optionalOn in place and calls changed, so the caller can refresh its counts and
            // apply button; the caller reads the set when it runs the plan.
            Section("Optional (measure it)", plan.Items.Where(i => i.State == PlanState.Optional), it => Ui.Switch(optionalOn.Contains(it.Opt.Id),
                v => { if (v) optionalOn.Add(it.Opt.Id); else optionalOn.Remove(it.Opt.Id); changed?.Invoke(); }));
            Section("You do this (Cyletix cannot)", plan.Items.Where(i => i.State == PlanState.Guided));
            Section("Already set on this PC", plan.Items.Where(i => i.State == PlanState.AlreadySet));
            Section("Close Fortnite first", plan.Items.Where(i => i.State == PlanState.CloseFortnite));
            // Locked items show the name of the plan that includes them on the right.
            Section("Needs a higher plan", plan.Items.Where(i => i.State == PlanState.Locked),
                it => Tag(Plans.Name(it.Opt.Plan), Dim));
            // NotForThisPc and NeedsAdmin items share one section, each showing its own reason.
            Section("Not applied on this PC", plan.Items.Where(i => i.State == PlanState.NotForThisPc || i.State == PlanState.NeedsAdmin));
            return panel;
        }
    }
}
