/*
 * Implements IPlatform for Windows, so each Step can be read and changed according to its Kind.
 * The targets are registry values, power scheme settings, the game's GameUserSettings.ini, global
 * driver settings through the Nvidia field, display refresh rate, per-app DirectX GPU preferences,
 * system parameters, startup-approved entries, service start types, scheduled tasks and boot
 * configuration. Read returns the current state as a Current string, and Write applies a string
 * value, where null means remove or restore wherever the kind supports it. The last three kinds
 * are applied by starting sc.exe, schtasks.exe or bcdedit.exe through Jobs.RunTool. Ini writes go
 * through SaveIni, which takes one timestamped backup per instance and refuses to run while the
 * game is open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NortaLor.Core;
using Microsoft.Win32;

namespace NortaLor.Win
{
    public sealed class WinPlatform : IPlatform
    {
        /// <summary>Where the game keeps GameUserSettings.ini, and where a backup of it goes.</summary>
        public string FortniteConfig, BackupDir;
        /// <summary>The NVIDIA driver settings tool; null when it is not available.</summary>
        public Npi Nvidia;
        /// <summary>
        /// Set after the first backup, so every later ini write made by this instance reuses that
        /// single backup.
        /// </summary>
        bool iniBackedUp;

        const string DxKey = @"Software\Microsoft\DirectX\UserGpuPreferences", DxValue = "DirectXUserGlobalSettings";

        /// <summary>
        /// "HKLM" in any letter case selects LocalMachine; any other hive, including null, selects
        /// CurrentUser. The 64-bit view is always used.
        /// </summary>
        static RegistryKey Root(string hive) =>
            RegistryKey.OpenBaseKey(string.Equals(hive, "HKLM", StringComparison.OrdinalIgnoreCase) ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64);

        // ---------- registry ----------
        static Current RegRead(Step s)
        {
            using var root = Root(s.Hive);
            using var k = root.OpenSubKey(s.Path);
            if (k == null) return Current.Absent;
            // DoNotExpandEnvironmentNames keeps %VAR% text literal, so an ExpandString reads back
            // exactly as RegWrite stored it.
            var v = k.GetValue(s.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (v == null) return Current.Absent;
            switch (k.GetValueKind(s.Name))
            {
                // DWORDs are shown signed, so a stored 0xFFFFFFFF reads as "-1".
                case RegistryValueKind.DWord: return Current.Of(((int)v).ToString(CultureInfo.InvariantCulture));
                case RegistryValueKind.QWord: return Current.Of(((long)v).ToString(CultureInfo.InvariantCulture));
                case RegistryValueKind.MultiString: return Current.Of(string.Join("\n", (string[])v));
                // Binary data becomes "hex:" followed by uppercase digit pairs, the same form
                // Hex() accepts on write.
                case RegistryValueKind.Binary: return Current.Of("hex:" + BitConverter.ToString((byte[])v).Replace("-", ""));
                default: return Current.Of(Convert.ToString(v, CultureInfo.InvariantCulture));
            }
        }

        static void RegWrite(Step s, string value)
        {
            using var root = Root(s.Hive);
            // A null value deletes the named value; a missing key or value is ignored rather than
            // raising an error.
            if (value == null) { using var k = root.OpenSubKey(s.Path, true); k?.DeleteValue(s.Name, false); return; }
            using var w = root.CreateSubKey(s.Path);
            if (w == null) throw new UnauthorizedAccessException("The registry key could not be opened.");
            // A step without a ValueKind is written as a DWORD.
            switch (s.ValueKind ?? "DWord")
            {
                // Accepts both signed and unsigned text. "-1" parses as int; "4294967295" fails
                // int, parses as uint and is cast unchecked to -1. Both store 0xFFFFFFFF.
                case "DWord": w.SetValue(s.Name, unchecked((int)(int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? (uint)i : uint.Parse(value, CultureInfo.InvariantCulture))), RegistryValueKind.DWord); break;
                case "QWord": w.SetValue(s.Name, long.Parse(value, CultureInfo.InvariantCulture), RegistryValueKind.QWord); break;
                case "ExpandString": w.SetValue(s.Name, value, RegistryValueKind.ExpandString); break;
                // The value is split on '\n', the separator RegRead joins with, so a value read
                // from the registry can be written back unchanged.
                case "MultiString": w.SetValue(s.Name, value.Split('\n'), RegistryValueKind.MultiString); break;
                case "Binary": w.SetValue(s.Name, Hex(value), RegistryValueKind.Binary); break;
                default: w.SetValue(s.Name, value, RegistryValueKind.String); break;
            }
        }

        static byte[] Hex(string v)
        {
            v = v.StartsWith("hex:") ? v.Substring(4) : v;
            // Reads pairs of hex digits after an optional "hex:" prefix. For example, "hex:0A1B"
            // gives { 0x0A, 0x1B }.
            return Enumerable.Range(0, v.Length / 2).Select(i => Convert.ToByte(v.Substring(i * 2, 2), 16)).ToArray();
        }

        // ---------- graphics preference ----------
        /// <summary>All the per-app GPU preferences, in the order Windows wrote them.</summary>
        static Dictionary<string, string> DxAll(out List<string> order)
        {
            // order records first appearance; a repeated name keeps its first position but takes
            // the later value.
            order = new List<string>();
            var all = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using var k = Registry.CurrentUser.OpenSubKey(DxKey);
            var raw = k?.GetValue(DxValue) as string ?? "";
            foreach (var entry in raw.Split(new char[]{';'}, StringSplitOptions.RemoveEmptyEntries))
            {
                // Entries with no '=' or with an empty name are dropped and will not survive a
                // DxWrite.
                var i = entry.IndexOf('='); if (i <= 0) continue;
                var name = entry.Substring(0, i).Trim();
                if (!all.ContainsKey(name)) order.Add(name);
                all[name] = entry.Substring(i + 1).Trim();
            }
            return all;
        }

        /// <summary>Rewrites the whole preference list, keeping every other entry in its order.</summary>
        static void DxWrite(string name, string value)
        {
            var all = DxAll(out var order);
            // Null removes the entry, matching the name in any letter case; a new name is appended
            // at the end of the list.
            if (value == null) { all.Remove(name); order.RemoveAll(o => string.Equals(o, name, StringComparison.OrdinalIgnoreCase)); }
            else { if (!all.ContainsKey(name)) order.Add(name); all[name] = value; }
            using var k = Registry.CurrentUser.CreateSubKey(DxKey);
            // When no entries are left, the value itself is deleted instead of being written as an
            // empty string.
            if (order.Count == 0) k.DeleteValue(DxValue, false);
            else k.SetValue(DxValue, string.Concat(order.Select(o => o + "=" + all[o] + ";")), RegistryValueKind.String);
        }

        // ---------- INI file ----------
        IniFile LoadIni()
        {
            if (string.IsNullOrEmpty(FortniteConfig) || !File.Exists(FortniteConfig))
                throw new FileNotFoundException("Fortnite's settings file was not found. Start Fortnite once, then try again.");
            // The file is re-read on every call, so each Read or Write sees the file as it is on
            // disk at that moment.
            return IniFile.Parse(File.ReadAllBytes(FortniteConfig));
        }

        void SaveIni(IniFile f)
        {
            // Checked before the backup and before any write, so a refused save leaves no backup
            // behind.
            if (Detect.FortniteRunning())
                throw new InvalidOperationException("Close Fortnite first: it rewrites its settings file when it exits.");
            var fi = new FileInfo(FortniteConfig);
            if (!iniBackedUp && BackupDir != null)
            {
                Directory.CreateDirectory(BackupDir);
                File.Copy(FortniteConfig, Path.Combine(BackupDir, "GameUserSettings-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".ini"), true);
                // Keeps the 20 newest backups. The yyyyMMdd-HHmmss stamp makes name order the same
                // as time order; a file that cannot be deleted is left in place.
                foreach (var old in new DirectoryInfo(BackupDir).GetFiles("GameUserSettings-*.ini").OrderByDescending(x => x.Name).Skip(20))
                    try { old.Delete(); } catch { }
                iniBackedUp = true;
            }
            // The read-only flag is cleared only for the duration of the write and restored in
            // finally, even if writing fails.
            var ro = fi.IsReadOnly; if (ro) fi.IsReadOnly = false;
            try
            {
                // The full content goes to a temporary file beside the config first, and is then
                // copied over the config.
                var tmp = FortniteConfig + ".cyletix-tmp";
                File.WriteAllBytes(tmp, f.ToBytes());
                File.Copy(tmp, FortniteConfig, true);
                File.Delete(tmp);
            }
            finally { if (ro) new FileInfo(FortniteConfig).IsReadOnly = true; }
        }

        // ---------- startup items ----------
        static string StartupKey(string where) =>
            where.EndsWith("32") ? @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run32"
            : where.StartsWith("folder") ? @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder"
            : @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

        /// <summary>
        /// Together with StartupKey, the step's Path picks the location. A Path ending in "32"
        /// selects Run32, one starting with "folder" selects StartupFolder, and anything else
        /// selects Run. Paths starting with "hklm" and "folder-common" live in LocalMachine, and
        /// all other paths in CurrentUser.
        /// </summary>
        static RegistryKey StartupRoot(string where) =>
            where.StartsWith("hklm") || where == "folder-common"
                ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                : RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);

        /// <summary>
        /// Removes double quotes so that the value stays inside the quotes it is wrapped in on a
        /// tool command line.
        /// </summary>
        static string Arg(string v) => (v ?? "").Replace("\"", "");

        // ---------- IPlatform ----------
        public Current Read(Step s)
        {
            switch (s.Kind)
            {
                case StepKind.Registry: return RegRead(s);

                case StepKind.Power:
                    // Power steps use Hive for the scheme GUID, falling back to the active scheme
                    // when it is empty, Path for the subgroup GUID and Name for the setting GUID.
                    var guid = string.IsNullOrEmpty(s.Hive) ? Native.ActiveScheme() : new Guid(s.Hive);
                    var ac = Native.ReadAc(guid, new Guid(s.Path), new Guid(s.Name));
                    return Current.Of(ac.ToString(CultureInfo.InvariantCulture));

                case StepKind.PowerPlan: return Current.Of(Native.ActiveScheme().ToString());
                // An empty overlay from Native.Overlay is reported as the all-zero GUID string,
                // the same value Write sends for null.
                case StepKind.PowerOverlay: { var g = Native.Overlay(); return Current.Of(g == "" ? Guid.Empty.ToString() : g); }

                case StepKind.Ini:
                {
                    var f = LoadIni();
                    var v = f.Get(s.Path, s.Name);
                    return v == null ? Current.Absent : Current.Of(v);
                }

                case StepKind.Nvidia:
                    if (Nvidia == null) throw new InvalidOperationException("The NVIDIA driver settings tool is not available.");
                    // Name is a hexadecimal setting id; for example, "0x10" and "10" both mean 16.
                    // A setting with no value reads as Absent.
                    var dw = Nvidia.ReadGlobal(Convert.ToUInt32(s.Name, 16));
                    return dw == null ? Current.Absent : Current.Of(dw.Value.ToString(CultureInfo.InvariantCulture));

                case StepKind.RefreshRate: return Current.Of(Native.Display().Hz.ToString(CultureInfo.InvariantCulture));

                case StepKind.DxGlobal:
                {
                    var all = DxAll(out _);
                    return all.TryGetValue(s.Name, out var dx) ? Current.Of(dx) : Current.Absent;
                }

                case StepKind.Spi: return Current.Of(Native.SpiGet(s.Name));

                case StepKind.Startup:
                    using (var root = StartupRoot(s.Path))
                    using (var k = root.OpenSubKey(StartupKey(s.Path)))
                    {
                        var v = k?.GetValue(s.Name) as byte[];
                        // Only the low bit of the first byte matters: set means "off". A missing
                        // or empty value reads as "on".
                        return Current.Of(v == null || v.Length == 0 || (v[0] & 0x1) == 0 ? "on" : "off");
                    }

                case StepKind.Service:
                    using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + s.Name))
                    {
                        if (k == null) return Current.Absent;
                        var start = k.GetValue("Start") as int?; var delayed = k.GetValue("DelayedAutostart") as int?;
                        // Start 2 is Automatic, or AutomaticDelayedStart when DelayedAutostart is
                        // 1; 3 is Manual, 4 is Disabled, and anything else is "Other". A service
                        // key that does not exist reads as Absent.
                        return Current.Of(start == 2 ? (delayed == 1 ? "AutomaticDelayedStart" : "Automatic") : start == 3 ? "Manual" : start == 4 ? "Disabled" : "Other");
                    }

                default: throw new NotSupportedException("Cyletix cannot read " + s.Kind + " settings.");
            }
        }

        public void Write(Step s, string value)
        {
            switch (s.Kind)
            {
                case StepKind.Registry: RegWrite(s, value); break;
                case StepKind.Power:
                    // For Power, PowerPlan and RefreshRate, a null value leaves the setting as it
                    // is.
                    if (value == null) break;
                    // Hive carries the plan GUID for the step; without one the active plan is changed.
                    var plan = string.IsNullOrEmpty(s.Hive) ? Native.ActiveScheme() : new Guid(s.Hive);
                    Native.WriteAc(plan, new Guid(s.Path), new Guid(s.Name), uint.Parse(value, CultureInfo.InvariantCulture));
                    break;

                case StepKind.PowerPlan: if (value != null) Native.SetScheme(new Guid(value)); break;
                case StepKind.PowerOverlay: Native.SetOverlay(value ?? Guid.Empty.ToString()); break;

                case StepKind.Ini:
                    // Read-modify-write of the whole file; IniFile.Set receives null as given.
                    var f = LoadIni();
                    f.Set(s.Path, s.Name, value);
                    SaveIni(f);
                    break;

                case StepKind.Nvidia:
                    if (Nvidia == null) throw new InvalidOperationException("The NVIDIA driver settings tool is not available.");
                    // Null is passed through to WriteGlobal; any other value must parse as an
                    // unsigned decimal.
                    Nvidia.WriteGlobal(Convert.ToUInt32(s.Name, 16), value == null ? (uint?)null : uint.Parse(value, CultureInfo.InvariantCulture));
                    break;

                case StepKind.RefreshRate: if (value != null) Native.SetHz(int.Parse(value, CultureInfo.InvariantCulture)); break;
                case StepKind.DxGlobal: DxWrite(s.Name, value); break;
                case StepKind.Spi: Native.SpiSet(s.Name, value); break;

                case StepKind.Startup:
                    using (var root = StartupRoot(s.Path))
                    using (var k = root.CreateSubKey(StartupKey(s.Path)))
                    {
                        // 12 bytes: state then a FILETIME that Task Manager itself writes on disable.
                        var v = new byte[12]; v[0] = (byte)(value == "off" ? 3 : 2);
                        if (value == "off") BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(v, 4);
                        k.SetValue(s.Name, v, RegistryValueKind.Binary);
                    }
                    break;

                case StepKind.Service:
                {
                    // Maps the four names Read produces to sc.exe start= types; "Other", null and
                    // unknown names throw before sc.exe is started.
                    var types = new Dictionary<string, string> { { "Automatic", "auto" }, { "AutomaticDelayedStart", "delayed-auto" }, { "Manual", "demand" }, { "Disabled", "disabled" } };
                    if (value == null || !types.TryGetValue(value, out var startType))
                        throw new InvalidOperationException("Unknown start type " + value);
                    Jobs.RunTool("sc.exe", "config \"" + Arg(s.Name) + "\" start= " + startType, 30000, false);
                    break;
                }

                case StepKind.Task:
                    // The task name is Path, with any trailing backslash removed, joined to Name.
                    // Only "Disabled" disables the task; every other value, null included, enables
                    // it.
                    Jobs.RunTool("schtasks.exe", "/Change /TN \"" + Arg((s.Path ?? "").TrimEnd('\\') + "\\" + s.Name) + "\" " + (value == "Disabled" ? "/DISABLE" : "/ENABLE"), 30000, false);
                    break;

                case StepKind.Bcd:
                    // Acts on the {current} boot entry; null removes the element and any other
                    // value sets it.
                    Jobs.RunTool("bcdedit.exe", value == null ? "/deletevalue {current} " + s.Name : "/set {current} " + s.Name + " " + value, 30000, false);
                    break;

                default: throw new NotSupportedException("Cyletix cannot change " + s.Kind + " settings.");
            }
        }

        /// <summary>
        /// Steps that run a job are passed to Jobs.Run together with this platform.
        /// </summary>
        public string Run(Step s) => Jobs.Run(s, this);

        /// <summary>
        /// Defaults to a no-op so callers can invoke it without a null check.
        /// </summary>
        public Action<string> Log = _ => { };
    }
}
