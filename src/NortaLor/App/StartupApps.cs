using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace NortaLor.App
{
    /// <summary>The programs Windows starts with itself.</summary>
    public static class StartupApps
    {
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Every Run / RunOnce value and Startup folder file, in that order. On is read through
        /// WinPlatform's Startup step, so it shows the same StartupApproved flag the switch writes.
        /// </summary>
        public static List<StartupEntry> List()
        {
            var os = new Win.WinPlatform();
            var all = new List<StartupEntry>();
            StartupEntry Entry(string name, string command, string where)
            {
                var e = new StartupEntry { Name = name, Command = command, Where = where, Publisher = Publisher(command) };
                e.On = os.Read(e.Step(true)).Value == "on";
                return e;
            }
            // 32-bit programs register under the machine's 32-bit view, which has its own switches (Run32).
            foreach (var (where, hive, view, path) in new[] {
                ("hkcu-run", RegistryHive.CurrentUser, RegistryView.Registry64, Run), ("hkcu-runonce", RegistryHive.CurrentUser, RegistryView.Registry64, Run + "Once"),
                ("hklm-run", RegistryHive.LocalMachine, RegistryView.Registry64, Run), ("hklm-runonce", RegistryHive.LocalMachine, RegistryView.Registry64, Run + "Once"),
                ("hklm-run32", RegistryHive.LocalMachine, RegistryView.Registry32, Run) })
                using (var root = RegistryKey.OpenBaseKey(hive, view))
                using (var k = root.OpenSubKey(path))
                    if (k != null)
                        foreach (var name in k.GetValueNames())
                            all.Add(Entry(name, Convert.ToString(k.GetValue(name)), where));
            foreach (var (where, dir) in new[] {
                ("folder-user", Environment.GetFolderPath(Environment.SpecialFolder.Startup)),
                ("folder-common", Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup)) })
                if (Directory.Exists(dir))
                    foreach (var f in Directory.GetFiles(dir).Where(f => !string.Equals(Path.GetFileName(f), "desktop.ini", StringComparison.OrdinalIgnoreCase)))
                        all.Add(Entry(Path.GetFileName(f), f, where));
            return all;
        }

        /// <summary>The company in the program's version information; "" when it cannot be read (a shortcut has none).</summary>
        static string Publisher(string command)
        {
            // The program is the quoted part of the command, else everything up to ".exe".
            var c = Environment.ExpandEnvironmentVariables(command.Trim());
            int i = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            var exe = c.StartsWith("\"") ? c.Substring(1).Split('"')[0] : i > 0 ? c.Substring(0, i + 4) : c;
            try { return FileVersionInfo.GetVersionInfo(exe).CompanyName ?? ""; }
            catch { return ""; }
        }
    }
}
