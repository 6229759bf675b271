/*
 * Gathers a snapshot of the PC's hardware, Windows settings and Fortnite install into a
 * SystemProfile, and carries out named maintenance jobs such as cache cleaning, DNS flush,
 * boot-option removal and tool-driven repairs. Detect.Read fills the profile one section at a time
 * from the registry, WMI, network APIs and Native helpers. Each section is guarded, so a failure
 * leaves only its own fields unset and is reported through Detect.Log. Jobs.Run dispatches a Step
 * by name to a helper and returns a message for the user, throwing when a job cannot be done.
 * Cleaning jobs share Clean, SafeFiles and SafeDirs, and jobs that call system tools share
 * RunTool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.RegularExpressions;
using NortaLor.Core;
using Microsoft.Win32;

namespace NortaLor.Win
{
    /// <summary>
    /// Static probes used by Read and by Jobs; failures are reported through Log rather than thrown
    /// to callers of Read.
    /// </summary>
    public static class Detect
    {
        /// <summary>
        /// Diagnostic sink for swallowed WMI and section errors; it defaults to a no-op, so those
        /// messages are dropped until a caller assigns a handler.
        /// </summary>
        public static Action<string> Log = _ => { };

        // ---------- Fortnite ----------
        public static bool FortniteRunning() =>
            Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Fn.Exe)).Length > 0;

        /// <summary>
        /// Copies the results into a list so the searcher is disposed before callers iterate; on
        /// any error it logs and returns whatever rows were already collected, possibly none, so
        /// callers never see an exception from here.
        /// </summary>
        static IEnumerable<ManagementObject> Wmi(string query, string scope = @"root\cimv2")
        {
            var list = new List<ManagementObject>();
            try { using (var s = new ManagementObjectSearcher(scope, query)) foreach (ManagementObject o in s.Get()) list.Add(o); }
            catch (Exception e) { Log("wmi " + query + ": " + e.Message); }
            return list;
        }
        /// <summary>
        /// A null value becomes "", and a missing or unreadable property also yields "" instead of
        /// throwing.
        /// </summary>
        static string Str(ManagementObject o, string p) { try { return Convert.ToString(o[p])?.Trim() ?? ""; } catch { return ""; } }
        /// <summary>
        /// Null counts as 0, and a missing property or a value Convert.ToInt64 rejects also gives
        /// 0.
        /// </summary>
        static long Num(ManagementObject o, string p) { try { return Convert.ToInt64(o[p] ?? 0); } catch { return 0; } }

        /// <summary>
        /// Logs the exception with the section label so Read can go on to the next section.
        /// </summary>
        static void Try(string what, Action a)
        {
            try { a(); }
            catch (Exception e) { Log("detect " + what + ": " + e.Message); }
        }

        /// <summary>
        /// Sections run in order, and a section that throws keeps whatever it assigned before the
        /// throw. Later sections may overwrite earlier fields: the chassis check can turn Laptop on
        /// after the power section set it.
        /// </summary>
        public static SystemProfile Read()
        {
            var p = new SystemProfile();

            Try("windows", () =>
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    // A missing key or a non-numeric value leaves WindowsBuild at 0 through
                    // TryParse.
                    int.TryParse(k?.GetValue("CurrentBuildNumber") as string, out p.WindowsBuild);
                    // DisplayVersion is preferred, ReleaseId is used only when it is absent, and
                    // "" is used when neither exists.
                    var ver = (k?.GetValue("DisplayVersion") as string) ?? (k?.GetValue("ReleaseId") as string) ?? "";
                    // Build 22000 and above is labelled Windows 11; for example build 19045 with
                    // no version strings gives "Windows 10 (build 19045)", and a failed read gives
                    // "Windows 10 (build 0)".
                    p.WindowsName = (p.WindowsBuild >= 22000 ? "Windows 11" : "Windows 10") + (ver != "" ? " " + ver : "") + " (build " + p.WindowsBuild + ")";
                }
            });
            Try("admin", () => p.Admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator));
            Try("edition", () =>
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    p.Edition = k?.GetValue("EditionID") as string ?? "";
            });

            // Only interfaces that are up count. Any VPN match sets VpnConnected and skips the
            // adapter, so a VPN adapter never also marks Wi-Fi or Ethernet as connected.
            Try("network", () =>
            {
                foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (n.OperationalStatus != OperationalStatus.Up) continue;
                    var name = (n.Description + " " + n.Name).ToLowerInvariant();
                    if (n.NetworkInterfaceType == NetworkInterfaceType.Ppp ||
                        new[] { "vpn", "wireguard", "tap-windows", "openvpn", "nordlynx", "tunnel", "proton" }.Any(name.Contains))
                    { p.VpnConnected = true; continue; }
                    // Virtual, Hyper-V, VMware and Bluetooth adapters are ignored without setting
                    // any flag.
                    if (name.Contains("virtual") || name.Contains("hyper-v") || name.Contains("vmware") || name.Contains("bluetooth")) continue;
                    if (n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) p.WifiConnected = true;
                    else if (n.NetworkInterfaceType == NetworkInterfaceType.Ethernet || n.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet) p.EthernetConnected = true;
                }
            });

            Try("power", () =>
            {
                var (battery, laptop) = Native.Power();
                p.OnBattery = battery; p.Laptop = laptop;
            });
            // Any listed chassis type sets Laptop true; this section only ever sets it and never
            // clears the value the power section produced.
            Try("chassis", () =>
            {
                foreach (ManagementObject o in Wmi("SELECT ChassisTypes FROM Win32_SystemEnclosure"))
                    if (o["ChassisTypes"] is ushort[] ct && ct.Any(x => new ushort[] { 8, 9, 10, 11, 12, 14, 18, 21, 30, 31, 32 }.Contains(x)))
                        p.Laptop = true;
            });

            Try("cpu", () =>
            {
                // Only the first processor row is used, and cores and threads are taken from it as
                // reported.
                var c = Wmi("SELECT Name, Manufacturer, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor").FirstOrDefault();
                if (c != null)
                {
                    p.CpuName = Regex.Replace(Str(c, "Name"), @"\s+", " ");
                    var m = Str(c, "Manufacturer").ToLowerInvariant();
                    // Vendor is normalised to "intel" or "amd" when the manufacturer text contains
                    // them; otherwise the lowercased manufacturer text is kept.
                    p.CpuVendor = m.Contains("intel") ? "intel" : m.Contains("amd") ? "amd" : m;
                    p.Cores = (int)Num(c, "NumberOfCores"); p.Threads = (int)Num(c, "NumberOfLogicalProcessors");
                }
                // Falls back to Environment.ProcessorCount when WMI returned no row or reported 0
                // logical processors.
                if (p.Threads == 0) p.Threads = Environment.ProcessorCount;

                var (hybrid, l3) = Native.CpuTopology();
                p.CpuHybrid = hybrid;
                // True for the four named models, or for any name containing "X3D" (case-sensitive
                // here, unlike the regex) when the l3 value from Native.CpuTopology is at least 2.
                p.CpuX3dDualCcd = Regex.IsMatch(p.CpuName, @"(7950X3D|7900X3D|9950X3D|9900X3D)", RegexOptions.IgnoreCase)
                                  || (p.CpuName.Contains("X3D") && l3 >= 2);
            });

            Try("ram", () =>
            {
                // Each row is one memory module, so RamSticks is the row count.
                var sticks = Wmi("SELECT Capacity, Speed, ConfiguredClockSpeed FROM Win32_PhysicalMemory").ToList();
                p.RamSticks = sticks.Count;
                // Bytes are summed, then divided by 1024³ and rounded to one decimal; for example
                // two modules of 17179869184 bytes give 34359738368 / 1073741824 = 32.0.
                p.RamGB = Math.Round(sticks.Sum(s => Num(s, "Capacity")) / (1024.0 * 1024 * 1024), 1);
                var speeds = sticks.Select(s => (int)Num(s, "Speed")).Where(x => x > 0).ToList();
                var cfg = sticks.Select(s => (int)Num(s, "ConfiguredClockSpeed")).Where(x => x > 0).ToList();
                // Configured speed takes the slowest module and rated speed the fastest, ignoring
                // modules that report 0; with none left the value is 0. For example configured
                // speeds 3200 and 3600 give RamMHz 3200.
                p.RamMHz = cfg.Count > 0 ? cfg.Min() : 0;
                p.RamRatedMHz = speeds.Count > 0 ? speeds.Max() : 0;
                // If WMI gave no capacity, the total from Native.Memory is used, rounded to one
                // decimal.
                if (p.RamGB == 0) p.RamGB = Math.Round(Native.Memory().Total, 1);
            });

            Try("gpu", () => p.Gpus = Gpus());
            Try("display", () =>
            {
                var (hz, max, w, h) = Native.Display();
                p.DisplayHz = hz; p.DisplayMaxHz = max; p.Width = w; p.Height = h;
            });

            Try("gaming", () =>
            {
                // A missing key or value counts as 1, so Game Mode is reported on unless it is
                // stored as 0.
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\GameBar"))
                    p.GameMode = Convert.ToInt32(k?.GetValue("AutoGameModeEnabled") ?? 1) != 0;
                // Here a missing value counts as off, and only exactly 1 means on.
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\GameDVR"))
                    p.BackgroundRecording = Convert.ToInt32(k?.GetValue("HistoricalCaptureEnabled") ?? 0) == 1;
                // HagsMode stays null when HwSchMode is absent, so callers can tell "not set"
                // apart from any stored number.
                using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers"))
                    p.HagsMode = k?.GetValue("HwSchMode") is object o ? Convert.ToInt32(o) : (int?)null;
                using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity"))
                    p.MemoryIntegrityOn = Convert.ToInt32(k?.GetValue("Enabled") ?? 0) == 1;
            });

            Try("powerplan", () =>
            {
                p.PowerScheme = Native.ActiveScheme().ToString();
                p.PowerOverlay = Native.Overlay();
            });

            Try("fortnite", () =>
            {
                p.FortniteExe = FortniteExe() ?? "";
                p.FortniteInstalled = p.FortniteExe != "";
                // The config path is always filled in, even when the file is absent;
                // FortniteConfigFound records whether it exists.
                p.FortniteConfig = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"FortniteGame\Saved\Config\WindowsClient\GameUserSettings.ini");
                p.FortniteConfigFound = File.Exists(p.FortniteConfig);
                p.FortniteRunning = FortniteRunning();
                // The drive check runs only for a found exe, and the root, such as "C:\", is
                // passed to IsHdd.
                if (p.FortniteInstalled) p.FortniteOnHdd = IsHdd(Path.GetPathRoot(p.FortniteExe));
            });

            // Each Process is disposed as soon as its name is read; processes whose name can't be
            // read are dropped, and duplicate names collapse to one entry.
            Try("processes", () => p.RunningProcesses = Process.GetProcesses().Select(x => { try { return x.ProcessName; } catch { return ""; } finally { x.Dispose(); } }).Where(x => x != "").Distinct().ToList());

            Try("disk", () =>
            {
                // Free space is measured on the drive holding the Windows folder, in whole GB by
                // integer division, so 5.9 GB free reports 5.
                var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                p.FreeDiskGB = new DriveInfo(root).AvailableFreeSpace / (1024L * 1024 * 1024);
            });

            return p;
        }

        /// <summary>
        /// Reads the Epic launcher's manifest files first, then tries a fixed list of usual install
        /// folders, returning the first path whose exe exists, or null.
        /// </summary>
        public static string FortniteExe()
        {
            var manifests = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Epic\EpicGamesLauncher\Data\Manifests");
            if (Directory.Exists(manifests))
            {
                foreach (var f in Directory.GetFiles(manifests, "*.item"))
                {
                    try
                    {
                        var item = MiniJson.Parse(File.ReadAllText(f)) as Dictionary<string, object>;
                        if (item == null) continue;
                        // AppName must equal "Fortnite" exactly; a manifest that fails to read or
                        // parse is skipped by the empty catch.
                        if (!item.TryGetValue("AppName", out var a) || a as string != "Fortnite") continue;
                        if (!item.TryGetValue("InstallLocation", out var loc) || !(loc is string l)) continue;
                        var exe = Path.Combine(l, @"FortniteGame\Binaries\Win64\" + Fn.Exe);
                        if (File.Exists(exe)) return exe;
                    }
                    catch { }
                }
            }
            // Reached when no manifest led to an existing exe, including when the manifest folder
            // is missing.
            foreach (var c in new[] { @"C:\Program Files\Epic Games\Fortnite", @"D:\Epic Games\Fortnite", @"D:\Program Files\Epic Games\Fortnite", @"E:\Epic Games\Fortnite" })
            {
                var exe = Path.Combine(c, @"FortniteGame\Binaries\Win64\" + Fn.Exe);
                if (File.Exists(exe)) return exe;
            }
            return null;
        }

        /// <summary>
        /// Maps a drive root to its partition and then to the physical disk, returning true only
        /// when that disk's MediaType is 3; any lookup that finds nothing returns false.
        /// </summary>
        static bool IsHdd(string root)
        {
            // "C:\" becomes "C"; a UNC root or null leaves a string that is not one letter, which
            // returns false at once.
            var letter = (root ?? "").TrimEnd('\\', ':');
            if (letter.Length != 1) return false;
            foreach (ManagementObject o in Wmi("SELECT DiskNumber, DriveLetter FROM MSFT_Partition", @"root\Microsoft\Windows\Storage"))
            {
                if (Str(o, "DriveLetter") != letter) continue;
                var num = Num(o, "DiskNumber");
                // The disk query runs again for each partition with this letter, and the first
                // disk whose DeviceId equals the DiskNumber text decides the result.
                foreach (ManagementObject d in Wmi("SELECT DeviceId, MediaType FROM MSFT_PhysicalDisk", @"root\Microsoft\Windows\Storage"))
                    if (Str(d, "DeviceId") == num.ToString()) return Num(d, "MediaType") == 3;
            }
            return false;
        }

        static List<Gpu> Gpus()
        {
            // Win32_VideoController.AdapterRAM overflows above 4 GB (it stores a UInt32).
            // The display class registry holds the real value as a 64-bit number (MemorySize
            // being the 32-bit one, read only when the 64-bit one is missing).
            var realVram = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            // Only four-digit subkeys are adapter instances, and entries without DriverDesc are
            // skipped.
            using (var cls = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
            {
                if (cls != null)
                {
                    foreach (var id in cls.GetSubKeyNames().Where(n => Regex.IsMatch(n, @"^\d{4}$")))
                    {
                        using (var k = cls.OpenSubKey(id))
                        {
                            var desc = k?.GetValue("DriverDesc") as string;
                            if (desc == null) continue;
                            object qw = k.GetValue("HardwareInformation.qwMemorySize");
                            // Accepts the 64-bit size stored as a QWORD, as 8 or more bytes, or as
                            // a 4-byte binary read unsigned; anything else gives 0.
                            long best = qw is long l ? l : (qw is byte[] b && b.Length >= 8 ? BitConverter.ToInt64(b, 0) : (qw is byte[] b4 && b4.Length >= 4 ? BitConverter.ToUInt32(b4, 0) : 0));
                            if (best == 0)
                            {
                                object dw = k.GetValue("HardwareInformation.MemorySize");
                                // The DWORD arrives as int and is cast to uint so sizes above 2 GB
                                // stay positive; for example int -1073741824 becomes 3221225472.
                                best = dw is int i ? (uint)i : (dw is byte[] bd && bd.Length >= 4 ? BitConverter.ToUInt32(bd, 0) : 0);
                            }
                            // Keyed by driver description; when several adapters share one, the
                            // largest size is kept.
                            if (best> 0) realVram[desc] = Math.Max(realVram.TryGetValue(desc, out var cur) ? cur : 0, best);
                        }
                    }
                }
            }
            var gpus = new List<Gpu>();
            foreach (ManagementObject o in Wmi("SELECT Name, AdapterCompatibility, AdapterRAM, DriverDate, DriverVersion FROM Win32_VideoController"))
            {
                var name = Str(o, "Name");
                var d = (name + " " + Str(o, "AdapterCompatibility")).ToLowerInvariant();
                // Adapters whose name or vendor text mentions basic display, remote, virtual,
                // parsec or mirage are left out.
                if (d.Contains("basic display") || d.Contains("remote") || d.Contains("virtual") || d.Contains("parsec") || d.Contains("mirage")) continue;
                // Vendor checks go NVIDIA, then AMD, then Intel, and the first match wins; no
                // match gives "other".
                var g = new Gpu
                {
                    Name = name,
                    Vendor = d.Contains("nvidia") ? "nvidia" : (d.Contains("amd") || d.Contains("radeon") || d.Contains("advanced micro")) ? "amd" : d.Contains("intel") ? "intel" : "other",
                    DriverVersion = Str(o, "DriverVersion"),
                };
                // The registry size is used when the WMI name matches a DriverDesc
                // (case-insensitive), otherwise AdapterRAM clamped at 0. Both are bytes, so
                // 8589934592 gives 8192 MB.
                g.VramMB = (realVram.TryGetValue(name, out var vram) ? vram : Math.Max(0L, Num(o, "AdapterRAM"))) / (1024 * 1024);
                var dd = Str(o, "DriverDate");
                // Only the first eight characters, in yyyyMMdd form, are parsed as UTC; a shorter
                // or unparsable value leaves DriverDate unset.
                if (dd.Length >= 8 && DateTime.TryParseExact(dd.Substring(0, 8), "yyyyMMdd", null, System.Globalization.DateTimeStyles.AssumeUniversal, out var when))
                    g.DriverDate = when.ToUniversalTime();
                // Intel counts as integrated unless the name matches the Arc pattern, so "Intel(R)
                // Arc(TM) A770 Graphics" is not integrated. AMD counts only with no RX, Vega
                // 56/64, Radeon VII or Radeon Pro W marker and a Radeon Graphics or single-digit
                // Vega match, as in "AMD Radeon(TM) Graphics". Other vendors are never integrated.
                g.Integrated = (g.Vendor == "intel" && !Regex.IsMatch(name, @"\bArc\b.*A\d{3}|Arc\(TM\) [AB]\d{3}", RegexOptions.IgnoreCase))
                            || (g.Vendor == "amd" && !Regex.IsMatch(name, @"\bRX\b|Vega 56|Vega 64|Radeon VII|Radeon Pro W", RegexOptions.IgnoreCase)
                                && Regex.IsMatch(name, @"Radeon\(TM\)\s*(\d+M\s*)?Graphics|Vega \d\b|Radeon Graphics", RegexOptions.IgnoreCase));
                gpus.Add(g);
            }
            return gpus;
        }
    }

    /// <summary>
    /// Each job returns a message for the user and signals failure by throwing, not through the
    /// return value.
    /// </summary>
    public static class Jobs
    {
        static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// Builds paths under the game's Saved folder in local app data.
        /// </summary>
        static string FortniteSaved(string sub) => Path.Combine(Local, @"FortniteGame\Saved", sub);

        /// <summary>
        /// s.Value carries the job's argument where one is used; an unknown name throws
        /// NotSupportedException.
        /// </summary>
        public static string Run(Step s, WinPlatform os)
        {
            switch (s.Name)
            {
                case "close-processes":
                    // Value is a comma-separated list whose entries are trimmed, with empty ones
                    // dropped, so " a, ,b" gives a and b.
                    return CloseProcesses((s.Value ?? "").Split(',').Select(x => x.Trim()).Where(x => x != "").ToArray());

                case "clear-shader-cache":
                    // Checked before anything is deleted, so no cache file is touched while the
                    // game runs.
                    if (Detect.FortniteRunning()) throw new InvalidOperationException("Close Fortnite first.");
                    // Every file in these folders qualifies; appending "Low" to the Local folder
                    // path gives its LocalLow sibling.
                    return Clean("Shader caches", new[]
                    {
                        Path.Combine(Local, "D3DSCache"),
                        Path.Combine(Local, "NVIDIA", "DXCache"), Path.Combine(Local, "NVIDIA", "GLCache"),
                        Path.Combine(Local, "AMD", "DxCache"), Path.Combine(Local, "AMD", "DxcCache"), Path.Combine(Local, "AMD", "VkCache"),
                        Local + "Low" + @"\Intel\ShaderCache",
                    }, _ => true);

                case "clean-temp":
                    // In both temp folders, only files last written more than 24 hours ago, by
                    // local time, are deleted.
                    return Clean("Temporary files", new[]
                    {
                        Path.GetTempPath(),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"),
                    }, f => (DateTime.Now - f.LastWriteTime).TotalHours > 24);

                case "clean-fortnite-logs":
                    return Clean("Fortnite logs and crash reports", new[] { FortniteSaved("Logs"), FortniteSaved("Crashes") }, _ => true);

                case "clean-old-replays":
                    // Both conditions must hold: a .replay extension in any letter case and an age
                    // over 30 days.
                    return Clean("Replays older than 30 days", new[] { FortniteSaved("Demos") }, f => f.Extension.Equals(".replay", StringComparison.OrdinalIgnoreCase) && (DateTime.Now - f.LastWriteTime).TotalDays > 30);

                case "flush-dns":
                    // A false return becomes an exception, so the caller sees a failure rather
                    // than a message.
                    if (!Native.FlushDns()) throw new InvalidOperationException("Windows did not empty the DNS cache.");
                    return "The DNS cache was emptied.";

                case "network-reset":
                    // The two resets run one after another, each with a 60-second limit; if the
                    // first throws, the second never runs.
                    Jobs.RunTool("netsh.exe", "winsock reset", 60000);
                    Jobs.RunTool("netsh.exe", "int ip reset", 60000);
                    return "Winsock and TCP/IP were reset. Restart the PC to finish.";

                case "bcd-delete":
                    // Only letters and digits are accepted, so the value cannot add extra
                    // arguments or switches to the bcdedit command lines below.
                    if (!Regex.IsMatch(s.Value ?? "", @"^[A-Za-z0-9]+$")) throw new ArgumentException("Invalid boot option \"" + s.Value + "\".");
                    // The option is deleted only if its name appears anywhere in the current
                    // entry's listing; otherwise a no-op message is returned.
                    var hasIt = Jobs.RunTool("bcdedit.exe", "/enum {current}", 30000).IndexOf(s.Value, StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!hasIt) return "\"" + s.Value + "\" is not set on this PC: nothing to remove.";
                    Jobs.RunTool("bcdedit.exe", "/deletevalue {current} " + s.Value, 30000);
                    return "Removed the boot option \"" + s.Value + "\". Restart the PC to finish.";

                case "repair-windows":
                    // allowFail lets nonzero exit codes through, so both tools run and report;
                    // each has a one-hour limit.
                    var dism = Jobs.RunTool("DISM.exe", "/Online /Cleanup-Image /RestoreHealth", 3600000, true);
                    var sfc = Jobs.RunTool("sfc.exe", "/scannow", 3600000, true);
                    return "DISM: " + Last(dism) + "  ·  System File Checker: " + Last(sfc);
                    // Takes the last output line longer than 10 characters after trimming and
                    // stripping NUL characters, or "(no message)" if there is none.
                    string Last(string t) => t.Split('\n').Select(l => l.Trim().Replace("\0", "")).Where(l => l.Length > 10).LastOrDefault() ?? "(no message)";

                case "refresh-theme":
                    Native.SettingChanged("ImmersiveColorSet");
                    Native.SettingChanged("WindowsThemeElement");
                    return "Theme refreshed.";

                case "refresh-taskbar":
                    Native.SettingChanged("TraySettings");
                    return "Taskbar refreshed.";

                case "refresh-explorer":
                    return RestartExplorer();

                default: throw new NotSupportedException("Unknown job " + s.Name);
            }
        }

        /// <summary>
        /// Asks each matching process to close its main window and waits up to 3 seconds; with no
        /// window to close or no exit in time, it is killed. A process counts as closed only when
        /// no exception occurred, and every Process object is disposed.
        /// </summary>
        static string CloseProcesses(string[] names)
        {
            int closed = 0;
            foreach (var n in names)
                foreach (var p in Process.GetProcessesByName(n))
                {
                    try { if (!p.CloseMainWindow() || !p.WaitForExit(3000)) p.Kill(); closed++; }
                    catch { }
                    finally { p.Dispose(); }
                }
            // Chooses singular or plural by count: 1 gives "Closed 1 process." and 3 gives "Closed
            // 3 processes."
            return closed == 0 ? "None of them were running: nothing to close." : "Closed " + closed + " process" + (closed == 1 ? "" : "es") + ".";
        }

        // Deletes only what qualifies, leaves everything else in place, and removes a
        // subfolder only if nothing is left in it.
        static string Clean(string what, IEnumerable<string> dirs, Func<FileInfo, bool> match)
        {
            // Totals run across all folders; busy counts every file whose delete threw, whatever
            // the reason.
            long freed = 0;
            int deleted = 0, busy = 0;
            foreach (var d in dirs.Where(Directory.Exists))
            {
                foreach (var f in SafeFiles(new DirectoryInfo(d)))
                {
                    if (!match(f)) continue;
                    // Length is read before deleting, so freed grows only for files actually
                    // removed; read-only is cleared first so the delete can go ahead.
                    try { var len = f.Length; f.IsReadOnly = false; f.Delete(); freed += len; deleted++; } catch { busy++; }
                }
                // Deepest paths come first, so a child emptied here lets its parent be removed in
                // the same pass; the top folder itself is never deleted.
                foreach (var sub in SafeDirs(new DirectoryInfo(d)).OrderByDescending(x => x.FullName.Length))
                {
                    try { if (!sub.EnumerateFileSystemInfos().Any()) sub.Delete(); } catch { }
                }
            }
            // For example 0 deleted and 2 busy gives "...: nothing to delete (2 files are in
            // use)."
            if (deleted == 0)
                return what + ": nothing to delete" + (busy > 0 ? " (" + busy + " files are in use)." : ".");
            return what + ": deleted " + deleted + " files, " + Size(freed) + " freed" + (busy > 0 ? "; " + busy + " in use were left." : ".");
        }

        /// <summary>
        /// Walks the tree with an explicit stack and yields files lazily, so the caller deletes
        /// while the walk continues.
        /// </summary>
        static IEnumerable<FileInfo> SafeFiles(DirectoryInfo d)
        {
            var stack = new Stack<DirectoryInfo>();
            stack.Push(d);
            while (stack.Count > 0)
            {
                var cur = stack.Pop();
                FileInfo[] files = null;
                DirectoryInfo[] subs;
                // Files and subfolders are listed in one try, so a failure on either skips that
                // folder and everything beneath it.
                try { files = cur.GetFiles(); subs = cur.GetDirectories(); }
                catch { continue; }
                foreach (var f in files) yield return f;
                // Never walk a reparse point: OneDrive and user profiles contain
                // junctions to other parts of the disk, and recursing into one
                // deletes from outside the folder being cleaned.
                foreach (var sub in subs)
                    if ((sub.Attributes & FileAttributes.ReparsePoint) == 0) stack.Push(sub);
            }
        }
        // Like SafeFiles, never enters a reparse point, so no folder outside d is listed.
        static IEnumerable<DirectoryInfo> SafeDirs(DirectoryInfo d)
        {
            // Recursive and collected into a list; an unreadable folder contributes no subfolders,
            // while the rest of the tree is still listed.
            try { return d.GetDirectories().Where(x => (x.Attributes & FileAttributes.ReparsePoint) == 0).SelectMany(x => new[] { x }.Concat(SafeDirs(x))).ToList(); }
            catch { return new DirectoryInfo[0]; }
        }

        /// <summary>
        /// Picks GB with one decimal, or MB or KB with none; for example 1610612736 bytes gives
        /// "1.5 GB", 5242880 gives "5 MB" and 3000 gives "3 KB".
        /// </summary>
        public static string Size(long b) =>
            b >= 1024L * 1024 * 1024 ? (b / 1024.0 / 1024 / 1024).ToString("0.0") + " GB"
            : b >= 1024 * 1024 ? (b / 1024.0 / 1024).ToString("0") + " MB"
            : (b / 1024.0).ToString("0") + " KB";

        /// <summary>
        /// Kills every explorer process and waits up to 5 seconds for each one before pausing.
        /// </summary>
        static string RestartExplorer()
        {
            foreach (var p in Process.GetProcessesByName("explorer"))
            {
                try { p.Kill(); p.WaitForExit(5000); } catch { }
                finally { p.Dispose(); }
            }
            System.Threading.Thread.Sleep(1500);
            // A new Explorer is started from the Windows folder only if none is running after the
            // 1.5-second pause, so a second copy isn't launched when one is already back.
            if (Process.GetProcessesByName("explorer").Length == 0)
                Process.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"));
            return "Explorer restarted.";
        }

        /// <summary>
        /// Runs a console tool with no window and returns its combined output; it throws on
        /// timeout, and on a nonzero exit code unless allowFail is set.
        /// </summary>
        public static string RunTool(string exe, string args, int timeoutMs, bool allowFail = false)
        {
            // A copy in the System folder is preferred when it exists; otherwise the bare name is
            // handed to Process.Start.
            var psi = new ProcessStartInfo(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), exe))
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), exe) : exe, args)
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
              StandardOutputEncoding = System.Text.Encoding.Default, };
            using (var p = Process.Start(psi))
            {
                // Both streams are read asynchronously before waiting, so a full pipe can't stall
                // the child while this thread waits for it to exit.
                var o = p.StandardOutput.ReadToEndAsync(); var e = p.StandardError.ReadToEndAsync();
                // On timeout the process is killed, errors from Kill are ignored, and
                // TimeoutException is thrown.
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } throw new TimeoutException(exe + " did not finish in time."); }
                // Standard output comes first, then standard error.
                var text = o.Result + e.Result;
                // The message carries the exit code and the last line of the combined output.
                if (p.ExitCode != 0 && !allowFail) throw new InvalidOperationException(exe + " failed (" + p.ExitCode + "): " + text.Trim().Split('\n').LastOrDefault()?.Trim());
                return text;
            }
        }
    }
}
