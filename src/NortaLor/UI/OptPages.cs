/*
 * Builds three WPF pages of the optimization UI: Fortnite's own settings, the Windows and driver
 * items grouped by area, and the appearance presets. Each page begins with a header and, while
 * Pages.Scanning is true, adds only a loading element and returns. The item lists come from
 * Catalog.All or Core.Customization and are checked against App.State.Pc. Every group and action
 * button gets Refresh as its callback, so after applying or restoring, the page is rebuilt from
 * the updated state. The Fortnite page also reads the game's config file directly to show its
 * current values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Cyletix.Kit;
using NortaLor.Core;

namespace NortaLor.UI
{
    /// <summary>Fortnite first, then everything else.</summary>
    public static class OptPages
    {
        /// <summary>
        /// Redraws the shared chrome first, then reloads the current shell view, so any page built
        /// here is rebuilt with the journal and machine state as they are after a change.
        /// </summary>
        private static void Refresh()
        {
            Pages.Chrome();
            Shell.Current.Reload();
        }

        public static System.Windows.FrameworkElement Fortnite(Shell s)
        {
            StackPanel page = new StackPanel();
            page.Children.Add(Ui.Header("Fortnite first", "Fortnite", "Fortnite's own settings are the biggest lever for FPS and latency. Cyletix edits only GameUserSettings.ini (with Fortnite closed) and keeps a copy of it."));
            if (Pages.Scanning) { page.Children.Add(Pages.Loading()); return page; }

            // A non-null result is shown as a banner and the settings summary is skipped. Only a
            // null result leads to reading the config file.
            string missing = Catalog.FortniteMissing(App.State.Pc);
            if (missing != null) page.Children.Add(M.Banner("Fortnite", missing));
            else
            {
                try
                {
                    // Any failure while reading or parsing ends up in the catch below. That catch
                    // shows the exception message as a banner, and the rest of the page is still
                    // built.
                    IniFile ini = IniFile.Parse(System.IO.File.ReadAllBytes(App.State.Pc.FortniteConfig));
                    WrapPanel panel = new WrapPanel();
                    // Each key and value pair becomes a card with a minimum width of 150, placed
                    // in a wrap panel so the cards flow onto new lines.
                    foreach ((string key, string value) in FortniteProfile.Summary(ini))
                    {
                        Border b = M.Card(M.Stack(
                            new TextBlock { Text = key.ToUpperInvariant(), FontFamily = Ui.Mono, FontSize = 9.5, Foreground = Ui.B(M.Dim) },
                            M.Mt(M.Strong(value, 13), 4)), 12);
                        b.Margin = new Thickness(0, 0, 8, 8);
                        b.MinWidth = 150;
                        panel.Children.Add(b);
                    }
                    // The read-only attribute only chooses how the section subtitle ends. It does
                    // not affect what is shown from the file.
                    string why = new System.IO.FileInfo(App.State.Pc.FortniteConfig).IsReadOnly
                        ? " (the file is read-only; Cyletix keeps it that way after writing)." : ".";
                    page.Children.Add(M.Stack(Ui.SectionTitle("target", "Your Fortnite settings now", "Read from GameUserSettings.ini" + why), panel));
                }
                catch (Exception ex) { page.Children.Add(M.Banner("Fortnite's settings file could not be read", ex.Message)); }
            }

            // This warning is added whether or not the file was read successfully.
            if (App.State.Pc.FortniteRunning)
                page.Children.Add(M.Banner("Fortnite is running", "Close it to change its settings: it rewrites the file when it exits."));

            // An item goes on this page if its area is Fortnite or its id starts with "fn-". All()
            // leaves out "fn-" ids, so an item with that prefix in another area is listed here and
            // not there.
            List<Optimization> fortniteList = Catalog.All
                .Where(o => o.Area == Area.Fortnite || o.Id.StartsWith("fn-")).ToList();
            // IsGuided splits the list, so each Fortnite item appears in exactly one of the two
            // groups.
            page.Children.Add(M.Mt(M.Group("Fortnite settings", "Applied to GameUserSettings.ini; Fortnite reads them at start.",
                fortniteList.Where(o => !o.IsGuided), Refresh), 12));
            page.Children.Add(M.Group("In Fortnite, the launcher or the driver panel", "Cyletix cannot (or may not) change these for you. Steps are shown only for your hardware.",
                fortniteList.Where(o => o.IsGuided), Refresh));
            page.Children.Add(M.Mt(M.P("For the lowest settings in one click, use Potato Builds.", 12, M.Dim), 2));
            return page;
        }

        /// <summary>
        /// The order of this table is the order of the groups on the All page. An area missing from
        /// it, such as Area.Fortnite, gets no group there.
        /// </summary>
        static readonly (Area Area, string Title, string About)[] Groups =
        {
            (Area.Latency, "Latency", "Fewer frames waiting between your input and the screen."),
            (Area.Display, "Display", "The monitor's refresh rate."),
            (Area.Power, "Power", "How fast the CPU boosts."),
            (Area.Graphics, "Graphics and driver", "GPU driver settings (only for your GPU vendor) and Windows graphics options."),
            (Area.Background, "Background", "Less running next to Fortnite."),
            (Area.Input, "Input", "Mouse and keyboard behaviour."),
            (Area.Network, "Network", "Upload bandwidth used by Windows."),
            (Area.Troubleshooting, "Troubleshooting", "Only when you have the problem described. One-time jobs say so."),
            (Area.Privacy, "Privacy", "Privacy preferences. No effect on FPS or latency; listed for people who want them."),
            (Area.Maintenance, "Clean-up", "Disk space only. No effect on FPS."),
        };

        public static System.Windows.FrameworkElement All(Shell s)
        {
            StackPanel page = new StackPanel();
            page.Children.Add(Ui.Header("Windows and drivers", "Optimizations", "Each item says what it changes, what it is good for, who it is for and what it costs. Items for other hardware are shown as not for this PC, never applied."));
            if (Pages.Scanning) { page.Children.Add(Pages.Loading()); return page; }

            foreach ((Area area, string title, string about) in Groups)
            {
                List<Optimization> list = Catalog.All.Where(o => o.Area == area && !o.Id.StartsWith("fn-")).ToList();
                if (list.Count == 0) continue;
                // Not-for-this-PC items sink to the end of their group.
                list = list.OrderBy(o => o.NotFor(App.State.Pc) != null).ThenBy(o => o.Plan).ToList();
                page.Children.Add(M.Group(title, about, list, Refresh));
            }
            return page;
        }

        public static System.Windows.FrameworkElement Customization(Shell s)
        {
            StackPanel page = new StackPanel();
            page.Children.Add(Ui.Header("Appearance", "Windows Customization", "How Windows looks: theme, accent colour, taskbar, transparency, animations. Appearance only: none of this changes FPS, and undo gives back your own look."));
            if (Pages.Scanning) { page.Children.Add(Pages.Loading()); return page; }

            Grid grid = Ui.Columns(12, 1, 1);
            int i = 0;
            foreach (Core.Customization.Preset preset in Core.Customization.Presets)
            {
                List<Optimization> its = preset.Options.Select(Core.Customization.Get).ToList();
                // A preset counts as active when every option is either recorded as applied in the
                // journal or reported by the engine as already in place. A preset with no options
                // would also count as active, because All is true on an empty list.
                bool active = its.All(o => App.State.Journal.IsApplied(o.Id) || App.State.Engine.IsInPlace(o, App.State.Pc));
                StackPanel c = new StackPanel();
                c.Children.Add(M.H(
                    new TextBlock { Text = preset.Name.ToUpperInvariant(), FontFamily = Ui.Display, FontSize = 14.5, FontWeight = FontWeights.Bold, Foreground = Ui.B(M.Ink) },
                    active ? M.Tag("Active", M.Good) : null));
                c.Children.Add(M.Mt(M.P(preset.Description, 12.5, M.Soft), 6));
                c.Children.Add(M.Mt(M.P(String.Join(" · ", its.Select(o => o.Name)), 11.5, M.Dim), 6));
                // Options that are not for this PC are dropped, so the button applies only the
                // rest.
                List<Optimization> apply = its.Where(o => o.NotFor(App.State.Pc) == null).ToList();
                Button go = Ui.Btn(active ? "APPLIED" : "APPLY " + preset.Name.ToUpperInvariant(),
                    active ? "Ghost" : "Primary", () => M.Apply(apply, Refresh), "eye");
                go.IsEnabled = !active;
                go.HorizontalAlignment = HorizontalAlignment.Left;
                go.Margin = new Thickness(0, 12, 0, 0);
                c.Children.Add(go);
                Border border = M.Card(c, 18);
                border.Margin = new Thickness(0, 0, 0, 12);
                // Cards fill two columns, left then right. For example, the fifth preset (i = 4)
                // goes to column 0, row 2.
                Ui.At(grid, border, i % 2, i / 2);
                i++;
            }
            // The row count is the number of presets divided by two, rounded up. For example, 5
            // presets give (5 + 1) / 2 = 3 rows, matching rows 0 to 2 used above.
            for (int r = 0; r < (Core.Customization.Presets.Count + 1) / 2; r++) grid.RowDefinitions.Add(new RowDefinition());
            page.Children.Add(grid);

            Button restore = Ui.Btn("PUT BACK MY ORIGINAL LOOK", "Ghost", () =>
            {
                // Only journal entries whose id starts with "look-" are restored. Busy.Run
                // restores each of them and collects the results, then shows them and calls
                // Refresh.
                List<string> ids = App.State.Journal.Applied.Where(c => c.Id.StartsWith("look-")).Select(c => c.Id).ToList();
                if (ids.Count == 0) Host.Toast("Cyletix has not changed how Windows looks.", false);
                else Busy.Run("Restoring",
                    p => ids.Select(id => App.State.Engine.Restore(id, App.State.Pc)).ToList(),
                    res => { M.ShowResults("Your look is back", res); Refresh(); });
            }, "restore");
            restore.HorizontalAlignment = HorizontalAlignment.Left;
            page.Children.Add(restore);

            // The individual options are shown unfiltered and in catalog order, each with its own
            // switch.
            page.Children.Add(M.Mt(M.Group("Individual options", "Each one can be switched on and off on its own.", Core.Customization.Options, Refresh), 14));
            return page;
        }
    }
}
