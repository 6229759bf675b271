using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NortaLor.Core
{
    /// <summary>Applies and restores optimizations, journaling what it changed.</summary>
    public sealed class Engine
    {
        private readonly IPlatform os;
        public readonly Journal Journal;
        private readonly Action<Journal> save;
        /// <summary>
        /// Every journal timestamp comes from this delegate, so replacing it controls all of them.
        /// </summary>
        public Func<DateTime> Clock = () => DateTime.UtcNow;

        public Engine(IPlatform os, Journal journal, Action<Journal> save = null)
        {
            this.os = os;
            Journal = (journal ?? new Journal()).Fix();
            // Without a save callback, journal changes stay in memory only.
            this.save = save ?? (_ => { });
        }

        private static bool Same(Step s, Current c, string want)
        {
            // A null wanted value means the setting must be absent.
            if (want == null) return !c.Present;
            if (!c.Present) return false;
            if (string.Equals(c.Value, want, StringComparison.OrdinalIgnoreCase)) return true;
            // numeric tolerance ("32.0" = "32", "0x01" = "1")
            double a, b;
            return Num(c.Value, out a) && Num(want, out b) && Math.Abs(a - b) < 1e-6;
        }
        private static bool Num(string s, out double v)
        {
            s = (s ?? "").Trim();
            // hex ("0x2"); NumberStyles.Float covers the rest
            long hex;
            // Hex values become doubles, so "0x20" equals "32". A bare "0x" fails both parses.
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
                long.TryParse(s.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out hex)) { v = hex; return true; }
            return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v);
        }

        /// <summary>Checks that do not touch the system. Public so the GUI can show "locked".</summary>
        public static Outcome? Blocked(Optimization o, SystemProfile p, Plan plan, out string why)
        {
            why = "";
            // The order of these checks decides which single reason is shown when several apply;
            // the plan lock always wins.
            if (o.Plan > plan) { why = "Included in " + Plans.Name(o.Plan) + "."; return Outcome.Locked; }
            var reason = o.NotFor?.Invoke(p);                 // "Not needed on this PC", says why
            if (reason != null) { why = reason; return Outcome.NotForThisPc; }
            if (o.IsGuided) { why = o.Guide.Where; return Outcome.Guided; }
            if (o.FortniteClosed && p.FortniteRunning)
            { why = "Close Fortnite first: it rewrites its settings file when it exits."; return Outcome.CloseFortnite; }
            if (o.Admin && !p.Admin) { why = "Needs administrator rights."; return Outcome.NeedsAdmin; }
            return null;
        }

        /// <summary>Is the optimization already in place (so the GUI can say "Applied")?
        /// Every restorable step is compared; one-time actions are not checked.</summary>
        public bool IsInPlace(Optimization o, SystemProfile p)
        {
            var steps = o.Steps(p);
            // With no restorable step there is nothing to compare, so a one-time-only optimization
            // never reports itself as applied.
            if (steps.Count == 0 || steps.All(s => !s.Restorable)) return false;
            foreach (var s in steps)
            {
                if (!s.Restorable) continue;
                try { if (!Same(s, os.Read(s), s.Value)) return false; }
                catch { return false; }
            }
            return true;
        }

        public Result Apply(Optimization o, SystemProfile p, Plan plan, string mode = null)
        {
            var r = new Result { Opt = o };
            string why;
            var blocked = Blocked(o, p, plan, out why);
            if (blocked != null) { r.Outcome = blocked.Value; r.Detail = why; return r; }

            // Mutually exclusive choices: undo the other first
            if (o.Exclusive != null)
                foreach (var id in Journal.Applied.Select(c => c.Id).ToList())
                {
                    if (id == o.Id) continue;
                    var other = Find(id);
                    // An id that Find cannot resolve gives null here, which never equals a
                    // non-null Exclusive, so it is skipped.
                    if (other?.Exclusive != o.Exclusive) continue;
                    var undone = Restore(id, p);
                    if (!undone.Ok)
                    { r.Outcome = Outcome.Failed; r.Detail = "Could not first undo " + undone.Opt.Name + ": " + undone.Detail; return r; }
                    r.Lines.Add("Undid " + undone.Opt.Name + " first");
                }

            var steps = o.Steps(p);
            // One-time optimizations keep no originals and add no Change to Journal.Applied. Steps
            // that already ran before a failure are not undone.
            if (o.IsOneTime)
            {
                foreach (var s in steps)
                {
                    try { r.Lines.Add(os.Run(s)); }
                    catch (Exception e)
                    {
                        r.Outcome = Outcome.Failed; r.Detail = e.Message;
                        Journal.Note(o.Name + " failed: " + e.Message, true, Clock());
                        save(Journal);
                        return r;
                    }
                }
                r.Outcome = Outcome.Done; r.Detail = string.Join("; ", r.Lines);
                Journal.Note(o.Name + ": " + r.Detail, false, Clock()); save(Journal);
                if (o.Restart) AddRestart(o.Id);
                return r;
            }

            // What is the state now (before Cyletix)?
            var written = new List<Step>();             // steps we actually change (for rollback)
            bool changed = false;
            foreach (var s in steps)
            {
                // Run-once steps inside a restorable optimization are not journaled, but a failure
                // still rolls back the writes made so far.
                if (!s.Restorable)
                {
                    // A run-once step cannot be restored. Cyletix still runs it,
                    // but it keeps NO original for it.
                    try { r.Lines.Add(os.Run(s)); continue; }
                    catch (Exception e) { return Fail(r, o, written, e.Message); }
                }
                Current c;
                try { c = os.Read(s); }
                catch (Exception e) { return Fail(r, o, written, "Could not read " + s.Describe() + ": " + e.Message); }

                // Save the ORIGINAL (first time only): that is what restore puts back
                var target = s.Target;
                // The original is recorded only the first time a target is touched and is saved
                // before the write. Reapplying or applying an overlapping optimization then keeps
                // the pre-Cyletix value instead of capturing a value Cyletix wrote itself.
                if (!Journal.Originals.ContainsKey(target))
                { Journal.Originals[target] = new Original { Step = s.Clone(), Present = c.Present, Value = c.Value, Saved = Clock() }; save(Journal); }

                // A matching value is neither written nor added to written, so a later rollback
                // never touches it.
                if (Same(s, c, s.Value)) continue;        // already like this (we, or the user)
                try { os.Write(s, s.Value); }
                catch (Exception e) { return Fail(r, o, written, s.Describe() + ": " + e.Message); }
                // The step is added before the read-back, so a write that Windows silently drops
                // is still rolled back by Fail.
                written.Add(s);
                // Always read back: Windows can silently drop a write, and the program must say so
                Current now;
                try { now = os.Read(s); }
                catch (Exception e) { return Fail(r, o, written, "Could not check " + s.Describe() + ": " + e.Message); }
                if (!Same(s, now, s.Value))
                    return Fail(r, o, written, "Windows did not keep " + s.Describe() + " (reads back " + now + ").");
                r.Lines.Add(s.Describe() + "  (was " + c + ")");
                changed = true;
            }

            // On a reapply the existing Change is reused, so its Mode and At keep their first
            // values and only Targets is refreshed.
            var ch = Journal.Get(o.Id);
            if (ch == null)
            {
                ch = new Change { Id = o.Id, At = Clock(), Mode = mode };
                Journal.Applied.Add(ch);
            }
            // Several steps can share a target; Distinct stores each target once.
            ch.Targets = steps.Where(s => s.Restorable).Select(s => s.Target).Distinct().ToList();
            // AlreadySet still records the optimization as applied, so Restore later puts the
            // originals back.
            r.Outcome = changed ? Outcome.Applied : Outcome.AlreadySet;
            if (changed && o.Restart) AddRestart(o.Id);
            Journal.Note((changed ? "Applied " : "Already set: ") + o.Name +
                         (r.Lines.Count > 0 ? " — " + string.Join("; ", r.Lines) : ""), false, Clock());
            save(Journal);
            return r;
        }

        private Result Fail(Result r, Optimization o, List<Step> written, string why)
        {
            var rolled = new List<string>();
            // Rollback runs in reverse write order and skips any target another applied
            // optimization still lists. These writes are not read back, and the originals stay in
            // the journal.
            foreach (var s in Enumerable.Reverse(written))
            {
                var users = OtherUsers(s.Target, o.Id).ToList();
                Original orig;
                if (users.Count == 0 && Journal.Originals.TryGetValue(s.Target, out orig))
                {
                    try { os.Write(s, orig.Present ? orig.Value : null); rolled.Add(s.Describe()); }
                    catch (Exception e) { rolled.Add("could NOT undo " + s.Describe() + ": " + e.Message); }
                }
            }
            r.Outcome = Outcome.Failed;
            r.Detail = why + (rolled.Count > 0 ? " Undone: " + string.Join("; ", rolled) + "." : "");
            Journal.Note(o.Name + " failed: " + r.Detail, true, Clock());
            save(Journal);
            return r;
        }

        /// <summary>Looks an optimization up in every list.</summary>
        public static Optimization Find(string id) => Catalog.Get(id) ?? Potato.Get(id) ?? Customization.Get(id);

        private IEnumerable<string> OtherUsers(string target, string except) =>
            Journal.Applied.Where(c => c.Id != except && c.Targets.Contains(target)).Select(c => c.Id);

        /// <summary>Remembers once that an optimization needs a restart.</summary>
        private void AddRestart(string id)
        {
            if (!Journal.PendingRestart.Contains(id)) Journal.PendingRestart.Add(id);
            save(Journal);
        }

        public Result Restore(string id, SystemProfile p = null)
        {
            // An unknown id gets a placeholder so the result and the journal note still carry a
            // name.
            var o = Find(id) ?? new Optimization { Id = id, Name = id };
            var r = new Result { Opt = o };
            var ch = Journal.Get(id);
            if (ch == null) { r.Outcome = Outcome.NothingToRestore; r.Detail = "Cyletix did not change this."; return r; }
            // With no profile the Fortnite-running check is skipped.
            if (o.FortniteClosed && p != null && p.FortniteRunning)
            { r.Outcome = Outcome.CloseFortnite; r.Detail = "Close Fortnite first."; return r; }

            var errors = new List<string>();
            foreach (var target in ch.Targets.ToList())
            {
                // Another enabled optimization still wants this setting: keep it (say so) and only hand it over.
                var others = OtherUsers(target, id).ToList();
                if (others.Count > 0)
                {
                    // The most recently applied user of the target takes it over, and its own
                    // value is rewritten if the current one differs.
                    var takeover = Find(others.Last());
                    var tstep = takeover?.Steps(p ?? SystemProfile.Empty).FirstOrDefault(s => s.Target == target);
                    // On a read or write error the target is skipped without being restored.
                    // Errors keep the Change in Journal.Applied so the restore can be retried.
                    if (tstep != null) { try { var t = os.Read(tstep); if (!Same(tstep, t, tstep.Value)) os.Write(tstep, tstep.Value); } catch (Exception e) { errors.Add(tstep.Describe() + ": " + e.Message); continue; } }
                    r.Lines.Add(Name(target) + ": kept for " + (takeover?.Name ?? others.Last()));
                    continue;
                }
                Original orig;
                // A target without a saved original is skipped silently and reported as neither
                // kept nor restored.
                if (!Journal.Originals.TryGetValue(target, out orig)) continue;
                var fail = PutBack(orig);
                if (fail != null) errors.Add(fail);
                else { r.Lines.Add(orig.Step.Describe().Split('=')[0].Trim() + " = " + (orig.Present ? orig.Value : "(not set)")); Journal.Originals.Remove(target); }
            }
            if (errors.Count > 0)
            {
                r.Outcome = Outcome.Failed; r.Detail = string.Join(" ", errors);
                Journal.Note("Restore " + o.Name + " incomplete: " + r.Detail, true, Clock());
            }
            else
            {
                // Only a restore without errors drops the Change; otherwise it stays in place for
                // another attempt.
                Journal.Applied.Remove(ch);
                r.Outcome = Outcome.Restored;
                // Run the refresh steps once so the restored settings take effect right away.
                foreach (var s in o.Steps(p ?? SystemProfile.Empty).Where(x => !x.Restorable && (x.Name ?? "").StartsWith("refresh-")))
                {
                    try { os.Run(s); }
                    catch (Exception e) { r.Lines.Add("Refresh failed (" + e.Message + "): sign out and in to see it."); }
                }
                // Restoring also needs a restart for the old values to take effect.
                if (o.Restart && !Journal.PendingRestart.Contains(id)) Journal.PendingRestart.Add(id);
                Journal.Note("Restored " + o.Name + (r.Lines.Count > 0 ? " — " + string.Join("; ", r.Lines) : ""), false, Clock());
            }
            save(Journal);
            return r;
        }

        /// <summary>Display name of a target key.</summary>
        private string Name(string target)
        {
            Original o;
            return Journal.Originals.TryGetValue(target, out o)
                ? o.Step.Describe().Split('=')[0].Trim() : target;
        }

        private string PutBack(Original orig)
        {
            var s = orig.Step;
            try
            {
                os.Write(s, orig.Present ? orig.Value : null);
                // Read back with the same comparison the report uses
                var now = os.Read(s);
                if (!Same(s, now, orig.Present ? orig.Value : null))
                    return "Could not put back " + s.Describe() + " (reads " + now + ").";
                return null;
            }
            catch (Exception e) { return "Could not put back " + s.Describe() + ": " + e.Message; }
        }

        /// <summary>Undo everything.</summary>
        public List<Result> RestoreAll(SystemProfile p = null)
        {
            var results = new List<Result>();
            // Changes are restored newest first, reversing the order they were applied.
            foreach (var id in Journal.Applied.Select(c => c.Id).ToList().AsEnumerable().Reverse())
                results.Add(Restore(id, p));
            // whatever originals no applied change still uses
            foreach (var kv in Journal.Originals.ToList())
            {
                if (Journal.Applied.Any(c => c.Targets.Contains(kv.Key))) continue;
                var err = PutBack(kv.Value);
                var res = new Result { Opt = new Optimization { Id = kv.Key, Name = kv.Value.Step.Describe().Split('=')[0].Trim() } };
                if (err == null) { Journal.Originals.Remove(kv.Key); res.Outcome = Outcome.Restored; }
                else { res.Outcome = Outcome.Failed; res.Detail = err; }
                results.Add(res);
            }
            // Modes are cleared even if some restores failed.
            Journal.Modes.Clear();                    // restoring everything ends all modes
            save(Journal);
            return results;
        }

        /// <summary>Apply a mode's items and remember what THIS mode applied (not what was already on).</summary>
        public List<Result> ApplyMode(ModePlan plan, SystemProfile p, Plan userPlan)
        {
            var results = new List<Result>();
            var run = new ModeRun { Mode = plan.Mode, At = Clock() };
            // What an earlier run of this mode added and is still applied stays this mode's to undo.
            run.Applied.AddRange(Journal.Modes.Where(m => m.Mode == plan.Mode).SelectMany(m => m.Applied).Where(Journal.IsApplied));
            foreach (var item in plan.Items)
            {
                if (item.State != PlanState.WillApply) continue;
                var preApplied = Journal.IsApplied(item.Opt.Id);
                var r = Apply(item.Opt, p, userPlan, plan.Mode);
                results.Add(r);
                // Items that were already applied before this mode, or that were already in place
                // (AlreadySet), are left out, so RestoreMode will not undo them.
                if (r.Outcome == Outcome.Applied && !preApplied) run.Applied.Add(item.Opt.Id);   // only count what we added
            }
            // A new run replaces the earlier record for the same mode, keeping its still-applied items.
            Journal.Modes.RemoveAll(m => m.Mode == plan.Mode);
            Journal.Modes.Add(run);
            save(Journal);
            return results;
        }

        /// <summary>Undo only this mode's own additions (reverse order); anything the user already had applied stays.</summary>
        public List<Result> RestoreMode(string mode, SystemProfile p = null)
        {
            var run = Journal.Modes.FirstOrDefault(m => m.Mode == mode);
            var results = new List<Result>();
            if (run == null) return results;
            foreach (var id in ((IEnumerable<string>)run.Applied).Reverse())
                results.Add(Restore(id, p));
            // The run is kept when any restore fails so RestoreMode can be called again.
            if (results.All(r => r.Ok)) Journal.Modes.Remove(run);
            save(Journal);
            return results;
        }

        /// <summary>What was changed, with the current value, for the UI and <c>status</c>.</summary>
        public List<(string id, string setting, string was, string now)> Changes()
        {
            var rows = new List<(string, string, string, string)>();
            foreach (var ch in Journal.Applied)
                foreach (var t in ch.Targets)
                {
                    Original o;
                    if (!Journal.Originals.TryGetValue(t, out o)) continue;
                    string now;
                    try { var c = os.Read(o.Step); now = c.Present ? PowerIds.Pretty(o.Step, c.Value) : "(not set)"; }
                    catch (Exception e) { now = "(could not read: " + e.Message + ")"; }
                    rows.Add((ch.Id, o.Step.Describe().Split('=')[0].Trim(),
                              o.Present ? PowerIds.Pretty(o.Step, o.Value) : "(not set)", now));
                }
            return rows;
        }

        /// <summary>For each applied optimization: is it still in place right now?</summary>
        public List<string> Drifted(SystemProfile p)
        {
            var drifted = new List<string>();
            foreach (var ch in Journal.Applied)
            {
                var o = Find(ch.Id);
                if (o == null || o.IsOneTime) continue;     // one-time actions cannot be checked
                if (!IsInPlace(o, p)) drifted.Add(ch.Id);
            }
            return drifted;
        }
    }
}


namespace NortaLor.Core
{
    /// <summary>Reads and writes ini files without changing anything this program did not touch:
    /// original line endings, empty lines and comments; a value is replaced in place.</summary>
    public sealed class IniFile
    {
        private readonly List<string> lines;      // each without its line ending
        public bool Bom, Utf16;
        public string Newline = "\r\n";
        private bool finalNewline = true;

        private IniFile(List<string> l) { lines = l; }

        public static IniFile Parse(string text)
        {
            text = text ?? "";
            bool bom = text.Length > 0 && text[0] == '\uFEFF';
            if (bom) text = text.Substring(1);
            // A file with any CRLF is treated as CRLF, else LF if any, else CRLF. A file mixing
            // endings is written back with the detected one throughout.
            string nl = text.Contains("\r\n") ? "\r\n" : text.Contains("\n") ? "\n" : "\r\n";
            var all = text.Replace("\r\n", "\n").Split('\n').ToList();
            // Split leaves a trailing "" when the text ended with a newline. For example, "a\nb\n"
            // becomes [a, b, ""], so final is true and the lines are [a, b].
            bool final = all.Count > 0 && all[all.Count - 1] == "";
            if (final) all.RemoveAt(all.Count - 1);
            // Empty text splits to [""], which is removed, leaving no lines. ToString then returns
            // "".
            return new IniFile(all) { Bom = bom, Newline = nl, finalNewline = final || all.Count == 0 };
        }
        public static IniFile Parse(byte[] data)
        {
            // The FF FE bytes mark UTF-16 LE; they are stripped here and written back by ToBytes.
            if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
            { var f = Parse(Encoding.Unicode.GetString(data, 2, data.Length - 2)); f.Utf16 = true; return f; }
            bool bom = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF;
            var g = Parse(Encoding.UTF8.GetString(data, bom ? 3 : 0, data.Length - (bom ? 3 : 0)));
            g.Bom = bom; return g;
        }
        public byte[] ToBytes()
        {
            string text = ToString();
            if (Utf16) return new byte[] { 0xFF, 0xFE }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
            // The encoder emits no BOM itself; the BOM is added only when the file had one.
            var body = new UTF8Encoding(false).GetBytes(text);
            return Bom ? new byte[] { 0xEF, 0xBB, 0xBF }.Concat(body).ToArray() : body;
        }
        public override string ToString()
            => string.Join(Newline, lines) + (finalNewline && lines.Count > 0 ? Newline : "");

        private static bool IsSection(string l, out string name)
        {
            string t = l.Trim(); name = null;
            if (t.Length >= 2 && t[0] == '[' && t[t.Length - 1] == ']') { name = t.Substring(1, t.Length - 2); return true; }
            return false;
        }
        private static bool IsKey(string l, string key, out string value)
        {
            value = null;
            string t = l.TrimStart();
            // Comment lines never match. An inline comment after '=' stays part of the value, and
            // the value is not trimmed, so "Key = 5" gives " 5".
            if (t.StartsWith(";") || t.StartsWith("#")) return false;
            int eq = t.IndexOf('=');
            // No '=' or an empty key (line starts with '=') is not a key line.
            if (eq <= 0) return false;
            if (!string.Equals(t.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase)) return false;
            value = t.Substring(eq + 1); return true;
        }
        /// <summary>Section body = lines after the header up to the next header (range [from,to)).</summary>
        private (int from, int to) Section(string section)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                string name;
                // Only the first header with this name counts; a repeated section further down is
                // never read or written.
                if (IsSection(lines[i], out name) && string.Equals(name, section, StringComparison.OrdinalIgnoreCase))
                {
                    int to = i + 1;
                    string n;
                    while (to < lines.Count && !IsSection(lines[to], out n)) to++;
                    return (i + 1, to);
                }
            }
            return (-1, -1);
        }

        public IEnumerable<string> Sections()
        {
            foreach (var l in lines) { string n; if (IsSection(l, out n)) yield return n; }
        }

        /// <summary>The FIRST value of a key in the section.</summary>
        public string Get(string section, string key)
        {
            var (from, to) = Section(section);
            if (from < 0) return null;
            for (int i = from; i < to; i++) { string v; if (IsKey(lines[i], key, out v)) return v; }
            return null;
        }
        /// <summary>Set the first occurrence in place; value null = remove it.</summary>
        public void Set(string section, string key, string value)
        {
            var (from, to) = Section(section);
            if (from < 0)
            {
                if (value == null) return;   // removing a key that is not there
                // A blank line separates a new section from existing text.
                if (lines.Count > 0 && lines[lines.Count - 1].Trim() != "") lines.Add("");
                lines.Add("[" + section + "]"); lines.Add(key + "=" + value); return;
            }
            for (int i = from; i < to; i++)
            {
                string v;
                if (IsKey(lines[i], key, out v))
                {
                    if (value == null)
                    {
                        // Only the first occurrence is removed; later duplicates of the key stay.
                        lines.RemoveAt(i); to--;
                        // a section left only empty lines goes too (removing the last key would otherwise leave a bare [header])
                        if (Enumerable.Range(from, to - from).All(k => lines[k].Trim() == ""))
                        {
                            // from - 1 is the header. One blank line before it is removed as well,
                            // together with the section's trailing blank lines.
                            int start = from - 1;     // and the blank line before the header
                            if (start > 0 && lines[start - 1].Trim() == "") start--;
                            lines.RemoveRange(start, to - start);
                        }
                    }
                    else
                    {
                        // keep the original line's indentation and key spelling (case), but replace the value
                        var indent = lines[i].Substring(0, lines[i].Length - lines[i].TrimStart().Length);
                        var keyText = lines[i].TrimStart();
                        // Spaces before '=' are dropped, so "Key = 5" becomes "Key=" plus the new
                        // value.
                        keyText = keyText.Substring(0, keyText.IndexOf('=')).TrimEnd();   // original key spelling
                        lines[i] = indent + keyText + "=" + value;
                    }
                    return;
                }
            }
            if (value == null) return;   // not there
            // Not there: at the end of the section, before any trailing empty lines
            int end = to;
            while (end > from && lines[end - 1].Trim() == "") end--;
            lines.Insert(end, key + "=" + value);
        }
        public int LineCount { get { return lines.Count; } }
    }
}


namespace NortaLor.Core
{
    /// <summary>Fortnite+: render fewer pixels and lower the image quality.
    /// Everything is backed up and reversible.</summary>
    public static class Potato
    {
        /// <summary>The settings shared by every level. The game reads its user settings file when it starts.</summary>
        private static List<Step> Base(int res, int view, bool textures0) => new List<Step>
        {
            // DirectX 11 renderer
            Step.Ini(Fn.Rhi, "PreferredRHI", "dx11"),
            Step.Ini(Fn.Rhi, "PreferredFeatureLevel", "es31"),

            Step.Ini(Fn.Perf, "MeshQuality", "0"),
            Step.Ini(Fn.Sg, "sg.ResolutionQuality", Fn.F(res)),    // 3D resolution %
            Step.Ini(Fn.Sg, "sg.ViewDistanceQuality", view.ToString()),
            Step.Ini(Fn.Sg, "sg.ShadowQuality", "0"),
            Step.Ini(Fn.Sg, "sg.PostProcessQuality", "0"),
            Step.Ini(Fn.Sg, "sg.EffectsQuality", "0"),
            Step.Ini(Fn.Sg, "sg.FoliageQuality", "0"),
            Step.Ini(Fn.Sg, "sg.AntiAliasingQuality", "0"),
            Step.Ini(Fn.Sg, "sg.GlobalIlluminationQuality", "0"),
            Step.Ini(Fn.Sg, "sg.ReflectionQuality", "0"),
            Step.Ini(Fn.Sg, "sg.ShadingQuality", "0"),
            // V-Sync and motion blur off
            Step.Ini(Fn.User, "bUseVSync", "False"),
            Step.Ini(Fn.User, "bMotionBlur", "False"),
        }.Concat(textures0 ? new[] { Step.Ini(Fn.Sg, "sg.TextureQuality", "0") } : new Step[0]).ToList();

        public static readonly List<Optimization> Levels = new List<Optimization>
        {
            new Optimization
            {
                // All levels share Exclusive "potato", so applying one first restores the other.
                Id = "potato-clear", Name = "Potato Clear", Area = Area.Fortnite,
                Plan = Plan.Premium, Exclusive = "potato",
                Changes = "Performance Mode, every quality setting at its lowest, view distance Medium, 3D resolution 100% (sharp image), V-Sync and motion blur off.",
                Why = "The most frames you can get without a blurry picture. Lower shadows, effects and post-processing remove most of the GPU work; Performance Mode lowers CPU work too.",
                For = "Competitive players on any PC who want a clean, sharp image with high FPS.",
                Tradeoff = "No shadows, flat lighting, simple materials. Players, builds and storm still look the same; grass and some decorations are gone.",
                Evidence = "Fortnite's own Video settings (scalability groups and the Performance renderer).",
                Effects = Effect.Fps | Effect.Lows | Effect.Stutter,
                Risk = Risk.Low, FortniteClosed = true, Admin = false, NotFor = Catalog.FortniteMissing,
                StepsFor = _ => Base(res: 100, view: 1, textures0: false)
            },
            new Optimization
            {
                Id = "potato-max", Name = "Potato Max", Area = Area.Fortnite,
                Plan = Plan.Ultimate, Exclusive = "potato",
                Changes = "Potato Clear plus 3D resolution 75% and textures Low.",
                Why = "Rendering a quarter fewer pixels lowers GPU work again. For GPU-limited PCs that still cannot reach their target FPS on Potato Clear.",
                For = "GPU-limited PCs and laptops (the benchmark tells you). It does nothing for a CPU-limited PC.",
                Tradeoff = "The 3D image is softer (the menus and HUD stay sharp). Textures are blurrier up close.",
                Evidence = "3D resolution scales the number of rendered pixels; texture quality lowers video memory use.",
                Conditional = "Only helps when the GPU is the limit.",
                Effects = Effect.Fps | Effect.Lows,
                Risk = Risk.Low, FortniteClosed = true, Admin = false, NotFor = Catalog.FortniteMissing,
                StepsFor = _ => Base(res: 75, view: 1, textures0: true)
            },
            new Optimization
            {
                Id = "potato-ultra", Name = "Potato Ultra", Area = Area.Fortnite,
                Plan = Plan.Ultimate, Exclusive = "potato",
                Changes = "Potato Max with 3D resolution 50% and view distance Near.",
                Why = "For PCs where Fortnite is barely playable (integrated graphics, very old GPUs): half the rendered pixels and less drawn in the distance.",
                For = "Integrated graphics and GPUs that stay below 60 FPS on Potato Max.",
                Tradeoff = "Clearly blurry 3D image; far-away buildings and objects pop in later (players are still drawn).",
                Evidence = "As Potato Max; view distance changes how far scenery is drawn.",
                Conditional = "Only for very weak GPUs.",
                Effects = Effect.Fps,
                Risk = Risk.Low, FortniteClosed = true, Admin = false, NotFor = Catalog.FortniteMissing,
                StepsFor = _ => Base(res: 50, view: 0, textures0: true)
            },
        };

        public static Optimization Get(string id) => Levels.FirstOrDefault(o => o.Id == id);

        /// <summary>Suggest a level from the PC and (optionally) the last benchmark.</summary>
        public static string Suggest(SystemProfile p, BenchVerdict last)
        {
            var gpu = p.MainGpu;
            // Integrated graphics without hybrid graphics goes straight to the lowest level. A
            // missing main GPU skips this rule.
            if (gpu != null && gpu.Integrated && !p.HybridGraphics) return "potato-ultra";
            if (last != null && last.Limit == Limit.Gpu)
                return last.AvgFps < p.DisplayHz * 0.6 ? "potato-max" : "potato-clear";
            return "potato-clear";
        }
    }
}
