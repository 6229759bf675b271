/*
 * Reads a JSON map of previously captured system settings and turns each entry into a Step that
 * the platform layer can write back, then restores those steps and reports on each item. Each
 * capture key is a '|'-separated tuple whose first part picks the kind (reg, svc, task, pow or
 * bcd). ToStep builds the Step, and ParseCaptures stores a note when no Step can be built. Restore
 * reports items without a Step as failures carrying their note. MiniJson is a small parser that
 * returns dictionaries, lists, strings, doubles, bools and null; it is used here and for the old
 * license file.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NortaLor.Core
{
    /// <summary>
    /// Step stays null when the item cannot be put back automatically; Note then says why or shows
    /// the original value.
    /// </summary>
    public sealed class LegacyItem { public string Key, Kind, Value, ValueKind; public bool Present; public Step Step; public string Note = ""; }

    public static class Legacy
    {
        public static List<LegacyItem> ParseCaptures(string json)
        {
            var list = new List<LegacyItem>();
            // A top-level value that is not a JSON object, including invalid JSON that parses to
            // null, yields an empty list.
            var root = MiniJson.Parse(json) as Dictionary<string, object>;
            if (root == null) return list;
            foreach (var kv in root)
            {
                // Entries whose value is not an object are skipped without a note.
                if (!(kv.Value is Dictionary<string, object> e)) continue;
                var it = new LegacyItem { Key = kv.Key };
                // Only a real JSON true counts as present. A missing field or the string "true"
                // gives false.
                it.Present = e.TryGetValue("present", out var pv) && pv is bool b && b;
                // MiniJson returns numbers as doubles, so the invariant culture keeps 1.5 as "1.5"
                // rather than "1,5".
                it.Value = e.TryGetValue("value", out var vv) ? Convert.ToString(vv, System.Globalization.CultureInfo.InvariantCulture) : null;
                it.ValueKind = e.TryGetValue("kind", out var kk) ? Convert.ToString(kk, System.Globalization.CultureInfo.InvariantCulture) : "";
                // For "reg|HKLM:\Software\X|Name", Kind is "reg" and the remaining parts locate
                // the value.
                var parts = kv.Key.Split('|'); it.Kind = parts[0];
                // A throw while building the Step becomes the item's note instead of aborting the
                // whole list. For example, "svc" with no second part fails on parts[1].
                try { it.Step = ToStep(it, parts); }
                catch (Exception ex) { it.Note = ex.Message; }
                // The generic note is added only when ToStep returned null without throwing.
                if (it.Step == null && it.Note == "") it.Note = "NortaLor 10 cannot put this back by itself. Original value: " + (it.Present ? it.Value : "(not set)") + ".";
                list.Add(it);
            }
            return list;
        }

        static Step ToStep(LegacyItem it, string[] parts)
        {
            switch (it.Kind)
            {
                case "reg":
                    if (parts.Length < 3) return null;
                    // Forward slashes become backslashes. The long "Registry::HKEY_..." forms are
                    // rewritten to the short prefix so that one Substring(5) strips every accepted
                    // prefix.
                    var pth = parts[1].Replace('/', '\\'); string hive;
                    if (pth.StartsWith("HKLM:", StringComparison.OrdinalIgnoreCase)) hive = "HKLM";
                    else if (pth.StartsWith("HKCU:", StringComparison.OrdinalIgnoreCase)) hive = "HKCU";
                    else if (pth.StartsWith("Registry::HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase)) { hive = "HKLM"; pth = "HKLM:" + pth.Substring("Registry::HKEY_LOCAL_MACHINE".Length); }
                    else if (pth.StartsWith("Registry::HKEY_CURRENT_USER", StringComparison.OrdinalIgnoreCase)) { hive = "HKCU"; pth = "HKCU:" + pth.Substring("Registry::HKEY_CURRENT_USER".Length); }
                    else return null;
                    // "Registry::HKEY_CURRENT_USER\Control Panel\Mouse" becomes "HKCU:\Control
                    // Panel\Mouse" and then "Control Panel\Mouse".
                    pth = pth.Substring(5).TrimStart('\\');
                    // An item that was not set gets a null value and the DWord kind. A present
                    // item with no recorded kind also defaults to DWord.
                    var vk = it.Present ? (it.ValueKind == "" ? "DWord" : it.ValueKind) : "DWord";
                    if (vk != "DWord" && vk != "QWord" && vk != "String" && vk != "ExpandString" && vk != "MultiString") return null;
                    // The value name rejoins every remaining part, so a name that itself contains
                    // '|' survives.
                    return new Step { Kind = StepKind.Registry, Hive = hive, Path = pth, Name = string.Join("|", parts.Skip(2)), Value = it.Present ? it.Value : null, ValueKind = vk };
                case "svc":
                    // Only these four start types are accepted; any other value, including null,
                    // gives no step.
                    var sv = it.Value; if (sv != "Automatic" && sv != "Manual" && sv != "Disabled" && sv != "AutomaticDelayedStart") return null;
                    return new Step { Kind = StepKind.Service, Name = parts[1], Value = sv };
                case "task":
                    if (parts.Length < 3) return null;
                    // Any captured state other than "Disabled" restores as "Ready".
                    return new Step { Kind = StepKind.Task, Path = parts[1], Name = parts[2], Value = it.Value == "Disabled" ? "Disabled" : "Ready" };
                case "pow":
                    // With four parts, parts[1] becomes Hive. With three parts, Hive stays unset.
                    // Any other count gives no step.
                    if (parts.Length != 4) { if (parts.Length == 3) return new Step { Kind = StepKind.Power, Path = parts[1], Name = parts[2], Value = it.Value }; return null; }
                    return new Step { Kind = StepKind.Power, Hive = parts[1], Path = parts[2], Name = parts[3], Value = it.Value };
                case "bcd": return new Step { Kind = StepKind.Bcd, Name = parts[1], Value = it.Present ? it.Value : null };
                default: return null;
            }
        }

        /// <summary>
        /// Produces one result per item. Write failures are caught per item, so one failing step
        /// does not stop the rest.
        /// </summary>
        public static List<(LegacyItem item, bool ok, string detail)> Restore(IPlatform os, IEnumerable<LegacyItem> items)
        {
            var r = new List<(LegacyItem, bool, string)>();
            foreach (var it in items)
            {
                if (it.Step == null) { r.Add((it, false, it.Note)); continue; }
                try { os.Write(it.Step, it.Step.Value); r.Add((it, true, it.Step.Describe())); }
                catch (Exception e) { r.Add((it, false, it.Step.Describe() + ": " + e.Message)); }
            }
            return r;
        }

        public static string OldToken(string licenseJson)
        {
            var o = MiniJson.Parse(licenseJson) as Dictionary<string, object>;
            // Returns null when "token" is missing or is not a JSON string, for example a number.
            return o != null && o.TryGetValue("token", out var v) ? v as string : null;
        }
    }

    public static class MiniJson
    {
        public static object Parse(string s)
        {
            if (s == null) return null;
            int i = 0;
            // A leading BOM is stripped. Non-whitespace text after the value makes the whole
            // result null. Any exception, including reading past the end of the input, also
            // returns null.
            try { s = s.TrimStart('\uFEFF'); var v = Value(s, ref i); Ws(s, ref i); return i == s.Length ? v : null; } catch { return null; }
        }
        static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
        static object Value(string s, ref int i)
        {
            Ws(s, ref i); char c = s[i]; int st;
            // Keys compare ordinally, and a repeated key keeps its last value. A comma before the
            // closing brace throws, because Str then expects a quote.
            if (c == '{') { var d = new Dictionary<string, object>(StringComparer.Ordinal); i++; Ws(s, ref i); if (s[i] == '}') { i++; return d; } for (;;) { Ws(s, ref i); var k = Str(s, ref i); Ws(s, ref i); if (s[i++] != ':') throw new FormatException(); d[k] = Value(s, ref i); Ws(s, ref i); if (s[i] == ',') i++; else break; } if (s[i++] == '}') return d; throw new FormatException(); }
            if (c == '[') { var l = new List<object>(); i++; Ws(s, ref i); if (s[i] == ']') { i++; return l; } for (;;) { l.Add(Value(s, ref i)); Ws(s, ref i); if (s[i] == ',') i++; else break; } if (s[i++] == ']') return l; throw new FormatException(); }
            if (c == '"') return Str(s, ref i);
            // Literals match by prefix only, so "trueX" consumes "true" and leaves "X", which then
            // fails the end check in Parse.
            if (s.Substring(i).StartsWith("true")) { i += 4; return true; }
            if (s.Substring(i).StartsWith("false")) { i += 5; return false; }
            if (s.Substring(i).StartsWith("null")) { i += 4; return null; }
            // The scan greedily takes number characters. Malformed runs such as "1-2" make
            // double.Parse throw, so Parse returns null.
            st = i; while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (st == i) throw new FormatException();
            return double.Parse(s.Substring(st, i - st), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
        }
        static string Str(string s, ref int i)
        {
            if (s[i++] != '"') throw new FormatException();
            var b = new System.Text.StringBuilder();
            for (;;) { char c = s[i++]; if (c == '"') return b.ToString(); if (c != '\\') { b.Append(c); continue; } char e = s[i++]; switch (e) { case 'n': b.Append('\n'); break; case 't': b.Append('\t'); break; case 'r': b.Append('\r'); break; case 'b': b.Append('\b'); break; case 'f': b.Append('\f'); break; case 'u': b.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break; default: b.Append(e); break; } }
        }
    }
}
