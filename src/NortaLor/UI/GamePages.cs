/*
 * Builds two WPF pages for the app shell. One lists recorded setting changes and offers undo,
 * re-applying drifted settings, putting back records from an older version, and a log; the other
 * picks a game mode and manages the list of apps kept open. Both build a fresh visual tree from
 * the shared State on every call. Every action that changes state saves it and then calls Refresh,
 * so the shell reloads and the page is rebuilt from the saved values. Long restores go through
 * Busy.Run with a worker step and a completion callback that shows results and refreshes.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Cyletix.Kit;
using NortaLor.App;
using NortaLor.Core;
using NortaLor.Win;

namespace NortaLor.UI;

/// <summary>
/// Page of recorded changes; every section reads State.Journal, State.Legacy or State.Engine
/// directly at build time.
/// </summary>
public static class ChangesPage
{
    /// <summary>
    /// Runs Pages.Chrome with null before reloading, unlike GamePage's Refresh; every action on
    /// this page ends here so the rebuilt page shows the saved journal.
    /// </summary>
    static void Refresh() { Pages.Chrome(null); Shell.Current.Reload(); }

    public static FrameworkElement Build(Shell s)
    {
        var page = new StackPanel();
        var restore = Ui.Btn("RESTORE EVERYTHING", "Ghost", RestoreAll, "restore");
        // Enabled if anything is applied or any original value is stored, e.g. 0 applied and 3
        // originals still enables it.
        restore.IsEnabled = State.Journal.Applied.Count + State.Journal.Originals.Count > 0;
        page.Children.Add(Ui.Header("Backups", "Changes & Restore",
            "Before any setting is changed, Cyletix saves the value it had. Undo puts that value back exactly, also after updates and restarts.", restore));

        // While a scan runs the page stops after the header, so the header and its restore button
        // still appear but no other section does.
        if (Pages.Scanning) { page.Children.Add(Pages.Loading()); return page; }

        // Ids that Engine.Find cannot resolve are shown as the raw id; the button only clears the
        // pending list, saves the journal and rebuilds.
        if (State.Journal.PendingRestart.Count > 0)
            page.Children.Add(M.Banner("Restart needed",
                string.Join(", ", State.Journal.PendingRestart.Select(id => Engine.Find(id)?.Name ?? id)) + " take effect after a restart.", M.Warn,
                Ui.Btn("I RESTARTED", "Ghost", () => { State.Journal.PendingRestart.Clear(); State.SaveJournal(State.Journal); Refresh(); })));

        if (State.Legacy.Count > 0)
        {
            var card = new StackPanel();
            card.Children.Add(Ui.SectionTitle("warning", "Changes from NortaLor 8 / 9", $"{State.Legacy.Count} settings the old version changed are still recorded. Version 10 no longer makes most of them (docs: audit of every tweak)."));
            // Only records with a Step can be written back, so the button label counts these and
            // not all records.
            var restorable = State.Legacy.Where(l => l.Step != null).ToList();
            // At most 12 records are listed; a record without a Step shows its key plus its note
            // in the warning colour instead of a description.
            foreach (var r in State.Legacy.Take(12))
                card.Children.Add(M.Mt(new TextBlock { Text = "· " + (r.Step?.Describe() ?? r.Key) + (r.Step == null ? "  (" + r.Note + ")" : ""), FontFamily = Ui.Mono, FontSize = 11, Foreground = Ui.B(r.Step == null ? M.Warn : M.Muted), TextWrapping = TextWrapping.Wrap }, 2));
            // E.g. 15 records give 12 lines plus "… and 3 more.".
            if (State.Legacy.Count > 12) card.Children.Add(M.Mt(M.P($"… and {State.Legacy.Count - 12} more.", 11.5), 2));
            var go = Ui.Btn($"PUT BACK ALL {restorable.Count} ORIGINAL VALUES", "Primary", RestoreLegacy, "restore");
            // Only marks the records as checked; State.Legacy is not cleared, so this card still
            // appears on the rebuilt page while records remain.
            var keep = Ui.Btn("KEEP THEM", "Ghost", () => { State.Settings.LegacyChecked = true; State.SaveSettings(); Host.Toast("Kept. You can still put them back here.", false); Refresh(); });
            card.Children.Add(M.Mt(M.H(go, keep), 12));
            card.Children.Add(M.Mt(M.P("Some need a restart (boot options, services). Items Cyletix 10 cannot put back are listed with their original value so you can set them yourself.", 11.5, M.Dim), 8));
            page.Children.Add(M.Card(card, 20));
        }

        // What was changed back without Cyletix (drift) - offer re-applying.
        var drift = State.Engine.Drifted(State.Pc);
        if (drift.Count > 0)
        {
            var card = new StackPanel();
            card.Children.Add(Ui.SectionTitle("refresh", "Changed back outside Cyletix", "Windows Update, a driver install or Fortnite reset these. Your original values are still saved."));
            foreach (var id in drift)
            {
                var o = Engine.Find(id);
                var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
                // The lambda captures this iteration's o, so each button re-applies only its own
                // optimization.
                var fix = Ui.Btn("APPLY AGAIN", "Ghost", () => M.Apply(new[] { o }, Refresh));
                DockPanel.SetDock(fix, Dock.Right);
                row.Children.Add(fix);
                row.Children.Add(M.Strong(o?.Name ?? id));
                card.Children.Add(row);
            }
            page.Children.Add(M.Card(card, 20));
        }

        // Changes yields one (id, setting, was, now) row per setting, so the subtitle can read
        // e.g. "2 optimizations, 5 settings".
        var changes = State.Engine.Changes();
        var list = new StackPanel();
        list.Children.Add(Ui.SectionTitle("list", "Active changes",
            changes.Count == 0 ? "Cyletix has not changed anything on this PC." : $"{State.Journal.Applied.Count} optimizations, {changes.Count} settings."));
        // Newest applied optimization first; each row is followed by the setting lines whose id
        // matches it.
        foreach (var c in State.Journal.Applied.OrderByDescending(x => x.At))
        {
            var opt = Engine.Find(c.Id);
            var row = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
            // Captures c.Id, so each UNDO targets only its own journal entry.
            var undo = Ui.Btn("UNDO", "Ghost", () => M.Undo(c.Id, Refresh), "restore");
            DockPanel.SetDock(undo, Dock.Right);
            row.Children.Add(undo);
            // Known mode keys get friendly labels ("zero-delay" becomes "0 Delay", "max-fps"
            // becomes "Max FPS"), other modes show as stored; a null passed to M.H stands for a
            // tag that is not shown.
            row.Children.Add(M.Stack(
                M.H(M.Strong(opt?.Name ?? c.Id, 13.5), c.Mode != null ? M.Tag(c.Mode == "zero-delay" ? "0 Delay" : c.Mode == "max-fps" ? "Max FPS" : c.Mode, M.Dim) : null, opt != null && opt.Restart ? M.Tag("Restart", M.Warn) : null),
                M.Mt(M.P("Since " + c.At.ToLocalTime().ToString("d MMM yyyy HH:mm"), 11.5, M.Dim), 2)));
            list.Children.Add(row);
            foreach (var e in changes.Where(x => x.id == c.Id))
                list.Children.Add(M.Mt(new TextBlock { Text = "· " + e.setting + ":  before " + e.was + "  ->  now " + e.now, FontFamily = Ui.Mono, FontSize = 11, Foreground = Ui.B(M.Muted), TextWrapping = TextWrapping.Wrap }, 3));
        }
        page.Children.Add(M.Card(list, 20));

        var log = new StackPanel();
        log.Children.Add(Ui.SectionTitle("book", "Log", "What Cyletix did, newest first (also failures)."));
        // AsEnumerable makes Reverse the LINQ one, which yields a reversed sequence and leaves the
        // stored log's order untouched; Take(40) then keeps the 40 latest entries, and entries
        // flagged as errors use the accent colour.
        foreach (var l in State.Journal.Log.AsEnumerable().Reverse().Take(40))
            log.Children.Add(M.Mt(new TextBlock { Text = l.At.ToLocalTime().ToString("dd.MM HH:mm") + "  " + l.Text, FontFamily = Ui.Mono, FontSize = 11, Foreground = Ui.B(l.Error ? M.Cyletix : M.Muted), TextWrapping = TextWrapping.Wrap }, 3));
        if (State.Journal.Log.Count == 0) log.Children.Add(M.P("Empty.", 12, M.Muted));
        page.Children.Add(M.Card(log, 20));
        return page;
    }

    /// <summary>
    /// Asks for confirmation first; the game check and the restore run only in the confirm
    /// callback.
    /// </summary>
    static void RestoreAll()
        => Dialogs.Confirm("Restore everything?", "Puts back every setting Cyletix 10 changed, with the value it had before. Fortnite must be closed for its settings.",
            "RESTORE EVERYTHING", false, () =>
            {
                // Blocks only if the game is running and some applied optimization needs it
                // closed; ids that Engine.Find cannot resolve count as not needing it, because
                // null == true is false.
                if (Detect.FortniteRunning() && State.Journal.Applied.Any(c => Engine.Find(c.Id)?.FortniteClosed == true))
                { Host.Toast("Close Fortnite first.", true); return; }
                // The worker step restores through the engine; the completion step shows the
                // per-item results and rebuilds the page.
                Busy.Run("Restoring everything", _ => State.Engine.RestoreAll(State.Pc), res =>
                { M.ShowResults("Everything restored", res); Refresh(); });
            });

    static void RestoreLegacy()
        => Dialogs.Confirm("Put back the old version's changes?",
            "Every original value NortaLor 8 / 9 saved is written back. Restart Windows afterwards.",
            "PUT BACK", false, () =>
            {
                // Legacy.Restore returns one (item, ok, detail) tuple per record.
                Busy.Run("Putting back", _ => Legacy.Restore(State.Os, State.Legacy), res =>
                {
                    // A record without a Step is never counted as failed, since nothing could be
                    // written for it.
                    var failed = res.Where(r => !r.ok && r.item.Step != null).ToList();
                    var results = res.Select(r =>
                    {
                        // The name is the part of the description before '=', e.g. "Key = 1" gives
                        // "Key"; with no Step the ?. chain yields null and the record key is used.
                        var result = new Result { Opt = new Optimization { Id = r.item.Key, Name = r.item.Step?.Describe().Split('=')[0].Trim() ?? r.item.Key } };
                        // Success gives Restored, no Step gives NothingToRestore, and anything
                        // else gives Failed, with the detail kept only for non-success.
                        result.Outcome = r.ok ? Outcome.Restored : r.item.Step == null ? Outcome.NothingToRestore : Outcome.Failed;
                        result.Detail = r.ok ? "" : r.detail;
                        return result;
                    }).ToList();
                    State.Journal.Note("NortaLor 8 / 9 changes put back: " + res.Count(r => r.ok) + " ok, " + failed.Count + " failed.", failed.Count > 0);
                    // Only a run with no failures retires the old files and clears the records;
                    // otherwise they stay so the card returns for another try.
                    if (failed.Count == 0) { State.RetireLegacyFiles(); State.Legacy.Clear(); State.Settings.LegacyChecked = true; State.SaveSettings(); }
                    // The restart marker is added after every run, even one with failures.
                    State.Journal.PendingRestart.Add("legacy-8-9"); State.SaveJournal(State.Journal);
                    M.ShowResults("Old changes", results);
                    Refresh();
                });
            });
}

/// <summary>
/// Game mode page; the stored mode string is shown as three choice cards, with a live preview and
/// the keep-open list below.
/// </summary>
public static class GamePage
{
    static void Refresh() => Shell.Current.Reload();

    public static FrameworkElement Build(Shell s)
    {
        var page = new StackPanel();
        page.Children.Add(Ui.Header("Modes", "Game Mode",
            "Give Fortnite the CPU while you play. Works while NortaLor is running; everything goes back when Fortnite closes."));

        // Without premium every choice button, the add button and the reopen checkbox are
        // disabled, including switching back to Off; the current choice is still shown.
        var premium = State.Has(Plan.Premium);
        if (!premium)
            page.Children.Add(M.Banner("Premium", "Game Boost and Beast Mode are included in Premium, Ultimate and Pro.", M.Cyletix,
                Ui.Btn("UNLOCK", "Ghost", () => s.Go("license"))));

        // Parses the stored string, the same value Choice writes ("off", "boost" or "beast").
        var current = GameModeRules.Parse(State.Settings.GameMode);
        var choices = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new Thickness(0, 0, 0, 0) };
        choices.Children.Add(Choice("Off", "x", "Cyletix does not touch other programs while you play.", current == GameModeKind.Off, premium, "off"));
        choices.Children.Add(Choice("Game Boost", "bolt", "Fortnite gets High CPU priority and the other apps with a window run at Below Normal, so they wait when Fortnite needs the CPU. Nothing is closed.", current == GameModeKind.Boost, premium, "boost"));
        choices.Children.Add(Choice("Beast Mode", "flame", "Game Boost, and every other app with a window is closed while Fortnite runs, except Discord, Epic, anti-cheat, Windows and the apps you keep below. They open again after Fortnite.", current == GameModeKind.Beast, premium, "beast"));
        page.Children.Add(choices);

        var live = new StackPanel();
        // Status is read once when the page is built and changes only when the page is rebuilt.
        live.Children.Add(Ui.SectionTitle("play", "Status: " + App.GameModeRunner.Status, "Checked every 3 seconds. Only programs with a window are ever touched: no services, no system processes, no antivirus, no drivers."));
        if (premium && current != GameModeKind.Off)
        {
            // Preview lists the apps the chosen mode would close and those it would lower; the
            // close list appears only for Beast, the lower list for any active mode.
            var (close, lower) = App.GameModeRunner.Preview(current);
            if (current == GameModeKind.Beast) live.Children.Add(M.Mt(M.P(close.Count == 0 ? "Right now Beast Mode would not close anything." : "If Fortnite started now, Beast Mode would close: " + string.Join(", ", close) + ".", 12.5, M.Soft), 6));
            if (lower.Count > 0) live.Children.Add(M.Mt(M.P("Lower priority: " + string.Join(", ", lower) + ".", 12.5, M.Soft), 6));
        }
        live.Children.Add(M.Mt(M.P("Apps are asked to close the normal way, like clicking X. An app that wants you to save first is never forced: it stays open with a lower priority. How much this helps depends on what runs on your PC; measure it with the Benchmark page.", 12, M.Dim), 10));
        page.Children.Add(M.Mt(M.Card(live, 20), 12));

        var keep = new StackPanel();
        keep.Children.Add(Ui.SectionTitle("shield", "Keep open in Beast Mode", "Discord, Epic and anti-cheat always stay. Add apps you need while you play, such as OBS or a music app."));
        foreach (var name in State.Settings.BeastKeep.ToList())
        {
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            // Each remove button captures its own name, removes it from the kept list, saves and
            // rebuilds.
            var rm = Ui.IconBtn("trash", "Remove", () => { State.Settings.BeastKeep.Remove(name); State.SaveSettings(); Refresh(); }, true);
            DockPanel.SetDock(rm, Dock.Right);
            row.Children.Add(rm);
            row.Children.Add(M.Strong(name));
            keep.Children.Add(row);
        }
        var add = Ui.Btn("ADD A RUNNING APP", "Ghost", () =>
        {
            // Offers only running apps that are not already kept, not always kept by the rules and
            // not the game itself; an empty result ends with a toast instead of a dialog.
            var running = GameSession.Candidates().Where(x => !State.Settings.BeastKeep.Contains(x.process) && !GameModeRules.AlwaysKept(x.process) && !GameModeRules.IsGame(x.process)).ToList();
            if (running.Count == 0) { Host.Toast("Open the app first, then add it.", false); return; }
            Dialogs.Choose("Keep this app open?", "Beast Mode will not close it, it only runs at a lower priority.", running,
                x => x.process + (x.title != "" ? "  ·  " + x.title : ""), "KEEP", x => { State.Settings.BeastKeep.Add(x.process); State.SaveSettings(); Refresh(); });
        }, "plus");
        add.IsEnabled = premium;
        add.HorizontalAlignment = HorizontalAlignment.Left;
        add.Margin = new Thickness(0, 10, 0, 0);
        keep.Children.Add(add);
        // The checkbox shows the inverse of BeastNoReopen: ticked stores false. It saves without
        // calling Refresh, so the page is not rebuilt.
        var reopen = Ui.Check("Open the closed apps again when Fortnite closes", !State.Settings.BeastNoReopen, v => { State.Settings.BeastNoReopen = !v; State.SaveSettings(); });
        reopen.IsEnabled = premium;
        reopen.Margin = new Thickness(0, 12, 0, 0);
        keep.Children.Add(reopen);
        page.Children.Add(M.Card(keep, 20));
        return page;
    }

    /// <summary>
    /// Builds one mode card; a selected card gets a tag and a highlighted border, other cards get a
    /// USE button that stores value, saves and rebuilds.
    /// </summary>
    static FrameworkElement Choice(string title, string icon, string text, bool selected, bool enabled, string value)
    {
        var sp = new StackPanel();
        sp.Children.Add(M.H(Ui.Icon(icon, 18, selected ? "#FF2D4B" : M.Muted), M.Strong(title.ToUpperInvariant(), 14)));
        sp.Children.Add(M.Mt(M.P(text, 12.5), 8));
        if (selected)
            sp.Children.Add(M.Mt(M.H(M.Tag(value == "off" ? "Selected" : "Active", M.Cyletix)), 14));
        else
        {
            var use = Ui.Btn("USE " + title.ToUpperInvariant(), "Ghost", () =>
            {
                State.Settings.GameMode = value; State.SaveSettings();
                Host.Toast(value == "off" ? "Game Mode is off." : title + " is on. It starts by itself when Fortnite starts.", false);
                Refresh();
            });
            use.IsEnabled = enabled;
            use.HorizontalAlignment = HorizontalAlignment.Left;
            use.Margin = new Thickness(0, 12, 0, 0);
            sp.Children.Add(use);
        }
        var card = M.Card(sp, 18);
        // The right margin spaces the cards within the three-column grid.
        card.Margin = new Thickness(0, 0, 12, 0);
        if (selected) card.BorderBrush = Ui.B("#FF2D4B");
        return card;
    }
}
