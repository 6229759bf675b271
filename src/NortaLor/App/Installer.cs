/*
 * Installs the running executable into a folder under Program Files and creates a Start Menu
 * shortcut, plus an optional desktop one, through the shell link COM object. It also writes an
 * uninstall entry in the 64-bit HKLM registry view so Windows lists the app. IsInstalled compares
 * the running path with the install path, and several steps branch on it: Install skips the copy
 * when already running from there, and NgenOnce and SyncVersion act only from the installed copy.
 * Uninstall hands the folder removal to a detached shell when it runs from that folder. Uninstall
 * first signals a running copy to quit, then removes native images, shortcuts, the registry entry,
 * data and the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace NortaLor.App
{
    // Install / uninstall. A real installation, not a copied exe:
    //
    //   C:\Program Files\NortaLor\NortaLor.exe   binary
    //   Start Menu\NortaLor.lnk                   Start search
    //   Desktop\NortaLor.lnk                      optional
    //   HKLM\...\Uninstall\NortaLor                in Settings -> Apps
    public static class Installer
    {
        public const string AppId = "NortaLor";
        public const string DisplayName = "NortaLor";
        public const string ExeName = "NortaLor.exe";

        public static string InstallDir
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), DisplayName);
        public static string InstalledExe => Path.Combine(InstallDir, ExeName);
        public static string StartMenuLink
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "NortaLor.lnk");
        public static string DesktopLink
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "NortaLor.lnk");
        /// <summary>
        /// Uninstall key under HKLM, named by AppId; entries here are what Windows shows in its
        /// installed-apps list.
        /// </summary>
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + AppId;

        public static string CurrentExe
        {
            get
            {
                // Falls back to the main module's file name if reading the assembly location
                // throws.
                try { return typeof(Installer).Assembly.Location; }
                catch { return Process.GetCurrentProcess().MainModule.FileName; }
            }
        }

        /// <summary>
        /// Full paths are compared ignoring case. This is true only when this process runs from the
        /// installed exe, while InstalledSomewhere is true whenever that file exists.
        /// </summary>
        public static bool IsInstalled
            => string.Equals(Path.GetFullPath(CurrentExe), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase);
        public static bool InstalledSomewhere => File.Exists(InstalledExe);
        public static bool HasDesktopShortcut => File.Exists(DesktopLink);

        /// <summary>
        /// Registry64 view so the keys land in the 64-bit hive even when the process runs as
        /// 32-bit.
        /// </summary>
        static RegistryKey Hklm
            => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

        public static string InstalledVersion()
        {
            // Returns null when the key or the value is missing or cannot be read.
            try { using (RegistryKey k = Hklm.OpenSubKey(UninstallKey)) return k?.GetValue("DisplayVersion") as string; }
            catch { return null; }
        }

        // -------------------------------------------------------------------

        public static bool CloseRunningCopy()
        {
            try
            {
                // Setting the named exit event asks a running copy to quit; if the event cannot be
                // opened, the method returns true at once.
                using (var ev = System.Threading.EventWaitHandle.OpenExisting("Local\\NortaLor.Exit"))
                    ev.Set();
            }
            catch { return true; } // not running
            // Polls the named instance mutex every 100 ms for up to 80 tries, about eight seconds.
            // Once it can no longer be opened the method returns true; otherwise it returns false.
            for (int i = 0; i < 80; i++)
            {
                try { using (System.Threading.Mutex.OpenExisting("Local\\NortaLor.Instance")) { } }
                catch { return true; }
                System.Threading.Thread.Sleep(100);
            }
            return false;
        }

        public static string Install(bool desktopShortcut)
        {
            try
            {
                // When already running from the install folder the copy is skipped, since source
                // and target would be the same file; shortcuts and registry values are still
                // rewritten.
                if (!IsInstalled)
                {
                    Directory.CreateDirectory(InstallDir);
                    CopyWithRetry(CurrentExe, InstalledExe);   // another copy may still be closing
                }

                // No arguments; the link's working folder and icon come from the target exe (see
                // Shortcut).
                Shortcut(StartMenuLink, InstalledExe, "", "NortaLor: Fortnite performance, 0 DELAY, benchmark");
                if (desktopShortcut) Shortcut(DesktopLink, InstalledExe, "", DisplayName);

                // Add/Remove Programs entry. QuietUninstallString runs silently.
                using (RegistryKey k = Hklm.CreateSubKey(UninstallKey))
                {
                    k.SetValue("DisplayName", DisplayName);
                    k.SetValue("DisplayVersion", Program.Version);
                    k.SetValue("Publisher", DisplayName);
                    k.SetValue("DisplayIcon", InstalledExe + ",0");
                    k.SetValue("InstallLocation", InstallDir);
                    // Quoted because the Program Files path contains a space.
                    k.SetValue("UninstallString", "\"" + InstalledExe + "\" --uninstall");
                    k.SetValue("QuietUninstallString", "\"" + InstalledExe + "\" --uninstall --quiet");
                    k.SetValue("URLInfoAbout", "https://nortalor.example");
                    k.SetValue("HelpLink", "https://nortalor.example/discord");
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // EstimatedSize is in kilobytes and at least 1: a 2,500,000-byte exe gives
                    // 2,500,000 / 1024 = 2441.
                    k.SetValue("EstimatedSize", (int)Math.Max(1, new FileInfo(InstalledExe).Length / 1024), RegistryValueKind.DWord);
                    k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                }
                // Null means success; otherwise the exception's message is returned and the steps
                // already done stay in place.
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        // -------------------------------------------------------------------

        // Have .NET precompile the app once so starting it does not JIT it again.
        // Run once per version, only from the installed copy, entirely best effort.
        public static void Ngen(string exe, bool install)
        {
            try
            {
                // Path to the .NET Framework 4 ngen.exe, under Framework64 on a 64-bit system; if
                // it or the exe is missing, nothing happens.
                string fw = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                                         "Microsoft.NET\\" + (Environment.Is64BitOperatingSystem ? "Framework64" : "Framework") + "\\v4.0.30319\\ngen.exe");
                if (!File.Exists(fw) || !File.Exists(exe)) return;
                // Install queues the work at priority 1 and does not wait, while uninstall waits
                // up to 30 seconds so native images are gone before files are deleted.
                var psi = new ProcessStartInfo(fw, (install ? "install \"" + exe + "\" /queue:1" : "uninstall \"" + exe + "\"") + " /nologo")
                {
                    CreateNoWindow = true, UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using (Process p = Process.Start(psi)) if (!install) p?.WaitForExit(30000);
            }
            catch { }
        }

        public static void NgenOnce(string dataDir)
        {
            if (!IsInstalled) return;
            // A marker file per version in the data folder limits this to one run per version; if
            // writing it fails, the next start runs it again.
            string marker = Path.Combine(dataDir, "ngen-" + Program.Version);
            if (File.Exists(marker)) return;
            Ngen(InstalledExe, true);
            try { File.WriteAllText(marker, DateTime.Now.ToString("o")); }
            catch { }
        }

        public static void SyncVersion()
        {
            try
            {
                // Only the installed copy updates the registry version, and only when it differs
                // from Program.Version; errors are ignored.
                if (IsInstalled)
                    using (RegistryKey k = Hklm.OpenSubKey(UninstallKey, true))
                        if (k != null && (k.GetValue("DisplayVersion") as string) != Program.Version)
                            k.SetValue("DisplayVersion", Program.Version);
            }
            catch { }
        }

        static void CopyWithRetry(string from, string to)
        {
            // Retries up to 20 times, 250 ms apart (about five seconds), while copying throws
            // IOException; the 21st IOException or any other exception reaches the caller.
            for (int i = 0; ; i++)
            {
                try { File.Copy(from, to, true); return; }
                catch (IOException) when (i < 20) { System.Threading.Thread.Sleep(250); }
            }
        }

        public static string Uninstall(bool keepData, string dataDir)
        {
            try
            {
                // The result is ignored, so uninstall goes on even if a running copy did not exit.
                CloseRunningCopy();
                Ngen(InstalledExe, false);                                                                       // nothing of ours survives
                foreach (string f in new[] { StartMenuLink, DesktopLink })
                    try { if (File.Exists(f)) File.Delete(f); } catch { }

                // Passing false means a missing key is not an error.
                try { Hklm.DeleteSubKeyTree(UninstallKey, false); } catch { }

                // If the data folder cannot be deleted, the install directory is still removed and
                // the data folder's error is returned at the end.
                string dataError = null;
                // Example: keepData false and a locked file in the data folder set dataError, yet
                // the install folder is still removed below.
                if (!keepData)
                    try { if (Directory.Exists(dataDir)) Directory.Delete(dataDir, true); }
                    catch (Exception ex) { dataError = "Your data folder could not be removed: " + ex.Message; }

                // The & in the cmd line runs rmdir even if Wait-Process fails. When not running
                // from the install folder, the folder is deleted directly.
                if (Directory.Exists(InstallDir))
                {
                    // A running exe cannot delete itself. The detached cmd waits (Wait-Process) until
                    // this process has exited, then removes the folder.
                    if (IsInstalled)  // cannot delete our own exe
                        Process.Start(new ProcessStartInfo("cmd.exe",
                            "/c powershell -NoProfile -NonInteractive -Command Wait-Process -Id " + Process.GetCurrentProcess().Id + " -ErrorAction SilentlyContinue & rmdir /s /q \"" + InstallDir + "\"")
                            { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
                    else Directory.Delete(InstallDir, true);
                }
                // Null unless the data folder could not be removed.
                return dataError;
            }
            catch (Exception ex) { return ex.Message; }
        }

        // -------------------------------------------------------------------

        public static void Shortcut(string path, string target, string args, string description)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // ShellLink is the shell's link COM class. It is used as IShellLinkW to fill in the
            // link, then as IPersistFile to write the .lnk file.
            var link = (IShellLinkW)new ShellLink();
            link.SetPath(target);
            link.SetArguments(args ?? "");
            // The working folder is the target's folder and the icon is the target's first icon.
            link.SetWorkingDirectory(Path.GetDirectoryName(target));
            link.SetDescription(description);
            link.SetIconLocation(target, 0);
            ((IPersistFile)link).Save(path, true);
            // Releases the COM object now instead of waiting for garbage collection.
            Marshal.ReleaseComObject(link);
        }

        [ComImport, Guid("00021401-0000-0000-C000-000000000046")] class ShellLink { }

        /// <summary>
        /// Method order must match the COM interface's vtable exactly, unused getters included;
        /// reordering or removing one would call the wrong slot.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
        interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder file, int max, IntPtr fd, int flags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder name, int max);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder dir, int max);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder args, int max);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
            void GetHotkey(out short hotkey);
            void SetHotkey(short hotkey);
            void GetShowCmd(out int cmd);
            void SetShowCmd(int cmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder path, int max, out int index);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, int reserved);
            void Resolve(IntPtr hwnd, int flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
        }

        /// <summary>
        /// The same vtable-order rule applies here; only Save is called. PreserveSig on IsDirty
        /// returns its HRESULT instead of throwing.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("0000010b-0000-0000-C000-000000000046")]
        interface IPersistFile
        {
            void GetClassID(out Guid id);
            [PreserveSig] int IsDirty();
            void Load([MarshalAs(UnmanagedType.LPWStr)] string file, int mode);
            void Save([MarshalAs(UnmanagedType.LPWStr)] string file, [MarshalAs(UnmanagedType.Bool)] bool remember);
            void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string file);
            void GetCurFile([MarshalAs(UnmanagedType.LPWStr)] out string file);
        }
    }
}
