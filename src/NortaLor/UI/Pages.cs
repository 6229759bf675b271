/*
 * Builds the navigation shell and the home page from shared static state. MakeShell lists the
 * pages, locking some by the current plan, then creates the shell on the stored window and calls
 * Chrome to fill the status line. Rebuild remakes the whole shell on the page the user is on, so
 * plan, scan or update changes appear only after it runs. Home reads Update, Scanning and the app
 * state. While Scanning is true, Home stops after its banners and shows the loading card.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NortaLor.Core;
using Cyletix.Kit;

namespace NortaLor.UI
{
    public static class Pages
    {
        /// <summary>
        /// When set, the home page shows a banner with its version and the first line of its notes.
        /// Null hides the banner.
        /// </summary>
        public static NortaLor.App.UpdManifest Update;
        /// <summary>
        /// Starts true, so the home page shows the loading card until a caller sets this false and
        /// rebuilds. It also holds back the legacy-changes banner.
        /// </summary>
        public static bool Scanning = true;
        /// <summary>
        /// Kept by MakeShell so Rebuild can replace the window's content without the caller passing
        /// the window again.
        /// </summary>
        static Window window;

        public static Shell MakeShell(Window w, string start = null)
        {
            // A null argument keeps the window stored by an earlier call instead of clearing it.
            window = w ?? window;
            // Lock flags are read once per build, so a plan change shows in the menu only after
            // MakeShell runs again.
            bool pro = App.State.Has(Plan.Pro), ult = App.State.Has(Plan.Ultimate);
            // Locked pages are still listed and still built. Only their Locked flag differs.
            var pages = new List<PageDef>
            {
                new PageDef("home", "Home", "home", s => Home(s)),
                new PageDef("zero", "0 Delay", "bolt", s => ModePages.ZeroDelay(s)) { Section = "Modes", Locked = !ult },
                new PageDef("maxfps", "Max FPS", "flame", s => ModePages.MaxFps(s)) { Locked = !ult },
                new PageDef("potato", "Potato Builds", "tiles", s => ModePages.Potato(s)) { Locked = !App.State.Has(Plan.Premium) },
                new PageDef("advanced", "Advanced Performance", "chip", s => ModePages.Advanced(s)) { Locked = !pro },

                new PageDef("game", "Game Mode", "play", s => GamePage.Build(s)) { Locked = !App.State.Has(Plan.Premium) },

                new PageDef("fortnite", "Fortnite", "target", s => OptPages.Fortnite(s)) { Section = "Optimize" },
                new PageDef("opts", "Optimizations", "settings", s => OptPages.All(s)),
                new PageDef("bench", "Benchmark", "chart", s => BenchPage.Build(s)),
                new PageDef("look", "Windows Customization", "eye", s => OptPages.Customization(s)) { Section = "Windows" },
                new PageDef("changes", "Changes & Restore", "restore", s => ChangesPage.Build(s)),

                new PageDef("pro", "Pro Tools", "chip", s => ProPage.Build(s)) { Section = "Pro", Locked = !pro },

                new PageDef("license", "License & Settings", "key", s => SettingsPage.Build(s)) { Section = "App" },
            };

            Shell.CompactNav = true;
            // Rebuild passes the current page id here, so the user stays on the same page.
            var shell = new Shell(w, "TWEAKS", pages, start ?? "home");
            // Clicking the status line, which Chrome fills with the plan name, opens the license
            // page.
            shell.StatusClick = () => shell.Go("license");
            Chrome(shell);
            return shell;
        }

        public static void Chrome(Shell shell = null)
        {
            // Falls back to the current shell and returns quietly if none exists, so callers can
            // use it after any state change.
            shell = shell ?? Shell.Current;
            if (shell == null) return;
            // In render mode the status is a fixed label, and no journal or license data is read.
            if (Host.RenderMode)
            {
                shell.SetStatus("SAMPLE DATA · SCREENSHOT MODE", M.Muted);
                return;
            }
            // For example, a plan named Pro with one pending restart gives "PRO · RESTART NEEDED".
            // The Free plan is drawn in the muted colour.
            var pending = App.State.Journal.PendingRestart.Count > 0;
            shell.SetStatus((Plans.Name(App.State.Plan) + (pending ? " · RESTART NEEDED" : "")).ToUpperInvariant(),
                App.State.Plan == Plan.Free ? M.Muted : M.Cyletix,
                App.LicenseService.Describe());
        }

        public static void Rebuild()
        {
            // Falls back to "home" when there is no shell yet or it has no current page.
            var cur = Shell.Current?.Page ?? "home";
            // Does nothing until MakeShell has stored a window.
            if (window != null) window.Content = MakeShell(window, cur);
        }

        public static FrameworkElement Loading() => M.Card(M.Stack(
            M.Strong("Reading your PC…", 14),
            M.Mt(M.P("Windows, CPU, GPU, memory, display and Fortnite. This takes a few seconds the first time; nothing is changed.", 12.5, M.Muted), 6)), 18);

        static FrameworkElement Home(Shell s)
        {
            var page = new StackPanel();
            page.Children.Add(Ui.Header("NortaLor 11.0.1",
                "Fortnite performance",
                "Every change is explained, checked after it is made, and can be undone. Measure the effect yourself with the benchmark."));

            // Null notes become an empty string, and only the text before the first newline is
            // shown.
            if (Update != null)
                page.Children.Add(M.Banner("Update available: " + Update.Version, (Update.Notes ?? "").Split('\n').FirstOrDefault() ?? "",
                    M.Cyletix, Ui.Btn("SEE UPDATE", "Primary", () => s.Go("license"))));

            // Shown only after scanning ends, when old settings were found and the LegacyChecked
            // setting is still false.
            if (!Scanning && App.State.Legacy.Count > 0 && !App.State.Settings.LegacyChecked)
                page.Children.Add(M.Banner("Changes from NortaLor 8 / 9 found",
                    App.State.Legacy.Count + " settings changed by the old version are still on this PC (some of them, like Memory Integrity off, are no longer offered). You can put them all back.",
                    M.Warn, Ui.Btn("REVIEW", "Ghost", () => s.Go("changes"))));

            // Each pending id is shown by its engine name when Engine.Find finds it, otherwise as
            // the raw id.
            if (App.State.Journal.PendingRestart.Count > 0)
                page.Children.Add(M.Banner("Restart needed", "Restart Windows to finish: " +
                    string.Join(", ", App.State.Journal.PendingRestart.Select(id => Engine.Find(id)?.Name ?? id)) + ".", M.Warn));

            // Returns early so no fact reads partial scan results.
            if (Scanning) { page.Children.Add(Loading()); return page; }

            var pc = App.State.Pc;
            var facts = Ui.Columns(12, 1, 1, 1);
            // An empty CPU name shows "Unknown". For example, 8 cores and 16 threads on a hybrid
            // CPU give "8 cores / 16 threads · hybrid (P + E cores)".
            Ui.At(facts, Fact("cpu", "CPU", pc.CpuName == "" ? "Unknown" : pc.CpuName,
                pc.Cores + " cores / " + pc.Threads + " threads" + (pc.CpuHybrid ? " · hybrid (P + E cores)" : "") + (pc.CpuX3dDualCcd ? " · X3D, two CCDs" : "")), 0);
            // VRAM in MB is divided by 1024 with one optional decimal, so 7680 gives "7.5 GB". A
            // zero size drops the size part, and with no main GPU the sub-line is empty.
            Ui.At(facts, Fact("gpu", "Graphics", pc.MainGpu?.Name ?? "Unknown",
                pc.MainGpu == null ? "" : (pc.MainGpu.VramMB > 0 ? (pc.MainGpu.VramMB / 1024d).ToString("0.#") + " GB" : "") +
                (pc.MainGpu.DriverDate.HasValue ? " · driver " + pc.MainGpu.DriverDate.Value.ToString("yyyy-MM-dd") : "") +
                (pc.HybridGraphics ? " · + integrated GPU" : "")), 1);
            // Zero RAM shows "Unknown". Otherwise the size is rounded to whole GB; for example, 2
            // sticks at 3200 give "2 sticks · 3200 MT/s".
            Ui.At(facts, Fact("chip", "Memory", pc.RamGB > 0 ? pc.RamGB.ToString("0") + " GB" : "Unknown",
                (pc.RamSticks > 0 ? pc.RamSticks + (pc.RamSticks == 1 ? " stick" : " sticks") : "") + (pc.RamMHz > 0 ? " · " + pc.RamMHz + " MT/s" : "")), 2);
            page.Children.Add(facts);

            var facts2 = Ui.Columns(12, 1, 1, 1); facts2.Margin = new Thickness(0, 12, 0, 0);
            // The resolution line is empty when the width is unknown. The higher rate is mentioned
            // only when it exceeds the current one.
            Ui.At(facts2, Fact("eye", "Display", pc.DisplayHz > 0 ? pc.DisplayHz + " Hz" : "Unknown",
                pc.Width > 0 ? pc.Width + " × " + pc.Height + (pc.DisplayMaxHz > pc.DisplayHz ? " · can do " + pc.DisplayMaxHz + " Hz" : "") : ""), 0);
            // Two fixed overlay ids get their own labels. Any other overlay falls back to the
            // power scheme's name from PowerIds.
            Ui.At(facts2, Fact("settings", "Windows", pc.WindowsName,
                (pc.Laptop ? "Laptop" + (pc.OnBattery ? " · on battery" : " · plugged in") : "Desktop") + " · power: " +
                (pc.PowerOverlay == "ded574b5-45a0-4f42-8737-46345c09c238" ? "Best performance" :
                 pc.PowerOverlay == "3af9b8d9-7c97-431d-ad78-34a8bfea439f" ? "Better performance" :
                 Core.PowerIds.SchemeName(pc.PowerScheme))), 1);
            // The nested conditions give three states: running, installed or not found. The config
            // summary is read only when the settings file was found.
            Ui.At(facts2, Fact("target", "Fortnite",
                pc.FortniteInstalled ? pc.FortniteRunning ? "Running" : "Installed" : "Not found",
                pc.FortniteInstalled ? pc.FortniteConfigFound ? FortniteMode() : "Start it once to create its settings" : "Install it with the Epic Games Launcher"), 2);
            page.Children.Add(facts2);

            var advice = new List<string>();
            // Advice fills the list. Each entry becomes a paragraph below the benchmark line.
            Core.Modes.Advice(pc, advice);
            var verdict = App.State.Settings.LastVerdict;
            var scan = new StackPanel();
            scan.Children.Add(Ui.SectionTitle("scan", "What Cyletix found", "Measured on this PC. Hardware facts settings cannot change are shown as advice."));
            scan.Children.Add(M.Mt(M.P(verdict != null ? "Last benchmark: " + verdict.Text : "No benchmark yet. Run one to see whether your CPU or your GPU limits Fortnite: the modes use the answer.", 12.5, M.Soft), 0));
            // Repeats the refresh-rate gap from the Display card as a warning in the scan summary.
            if (pc.DisplayMaxHz > pc.DisplayHz) scan.Children.Add(M.Mt(M.P("Your monitor runs at " + pc.DisplayHz + " Hz but supports " + pc.DisplayMaxHz + " Hz.", 12.5, M.Warn), 6));
            foreach (var a in advice) scan.Children.Add(M.Mt(M.P(a, 12.5, M.Soft), 6));
            page.Children.Add(M.Mt(M.Card(scan, 20), 12));

            var modes = Ui.Columns(12, 1, 1, 1);
            // The last argument must match the mode names recorded in the journal, or the card
            // never shows as active.
            Ui.At(modes, ModeCard("0 DELAY", "The lowest input latency settings can give: no V-Sync queue, one queued frame, full refresh rate, power and USB saving off.", "zero", Plan.Ultimate, "zero-delay"), 0);
            Ui.At(modes, ModeCard("MAX FPS", "The most frames for this PC, planned from your benchmark: GPU-limited and CPU-limited PCs get different changes.", "maxfps", Plan.Ultimate, "max-fps"), 1);
            Ui.At(modes, ModeCard("POTATO BUILDS", "Fortnite's real lowest settings in three levels, with what you give up explained. Undo gives back your own settings.", "potato", Plan.Premium, "potato"), 2);
            page.Children.Add(modes);

            var n = App.State.Journal.Applied.Count;
            // Pluralises the count, so 1 gives "1 change" and 3 gives "3 changes".
            page.Children.Add(M.Mt(M.P(n == 0 ? "Cyletix has not changed anything on this PC yet." :
                n + " change" + (n == 1 ? "" : "s") + " by Cyletix are active. See them, with the value before each one, in Changes & Restore.", 12.5, M.Muted), 4));
            return page;
        }

        /// <summary>
        /// Parses the game's settings file and keeps three summary entries in the order the summary
        /// lists them, joined by dots. A failed read or parse gives generic text instead of an
        /// exception. If no entry matches, the result is an empty string.
        /// </summary>
        static string FortniteMode()
        {
            try
            {
                var f = Core.FortniteProfile.Summary(Core.IniFile.Parse(File.ReadAllBytes(App.State.Pc.FortniteConfig)));
                return string.Join(" · ", f.Where(x => x.Item1 == "Rendering mode" || x.Item1 == "Frame cap" || x.Item1 == "Window mode").Select(x => x.Item2));
            }
            catch { return "Settings file found"; }
        }

        /// <summary>
        /// Draws one hardware card. Long values are trimmed with an ellipsis and shown in full in
        /// the tooltip. Margin is zero and the height is at least 96, whatever the sub-line holds.
        /// </summary>
        static FrameworkElement Fact(string icon, string label, string value, string sub)
        {
            var s = new StackPanel();
            s.Children.Add(M.H(Ui.Icon(icon, 14, M.Dim), new TextBlock
            { Text = label.ToUpperInvariant(), FontFamily = Ui.Mono, FontSize = 10, Foreground = Ui.B(M.Dim), VerticalAlignment = VerticalAlignment.Center }));
            s.Children.Add(M.Mt(new TextBlock { Text = value, FontSize = 14.5, FontWeight = FontWeights.SemiBold, Foreground = Ui.B(M.Ink), TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = value }, 8));
            s.Children.Add(M.Mt(M.P(sub, 11.5, M.Muted), 3));
            var c = M.Card(s, 16);
            c.Margin = new Thickness(0);
            c.MinHeight = 96;
            return c;
        }

        /// <summary>
        /// A mode counts as active when the journal has a record for it. Potato also counts as
        /// active when any of its levels is applied as a single change.
        /// </summary>
        static FrameworkElement ModeCard(string title, string text, string page, Plan need, string mode)
        {
            var s = new StackPanel();
            bool active = App.State.Journal.Modes.Any(m => m.Mode == mode) ||
                (mode == "potato" && Core.Potato.Levels.Any(l => App.State.Journal.IsApplied(l.Id)));
            s.Children.Add(M.H(new TextBlock { Text = title, FontFamily = Ui.Display, FontSize = 15, FontWeight = FontWeights.Bold, Foreground = Ui.B(M.Ink) },
                active ? M.Tag("Active", M.Good) : (App.State.Plan < need ? M.Tag(Plans.Name(need), M.Dim) : null)));
            s.Children.Add(M.Mt(M.P(text, 12.5, M.Muted), 8));
            // Both button variants open the page, so a locked plan can still view it. The
            // comparison depends on the order of the Plan values.
            var b = Ui.Btn(App.State.Plan < need ? "SEE WHAT IT DOES" : "OPEN", App.State.Plan < need ? "Ghost" : "Primary", () => Shell.Current.Go(page));
            b.HorizontalAlignment = HorizontalAlignment.Left;
            b.Margin = new Thickness(0, 14, 0, 0);
            s.Children.Add(b);
            var c = M.Card(s, 18);
            c.Margin = new Thickness(0);
            // Only active cards get the highlighted border.
            if (active) c.BorderBrush = Ui.B("#5E1D26");
            return c;
        }
    }
}
