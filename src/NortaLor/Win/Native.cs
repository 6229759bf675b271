using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace NortaLor.Win
{
    /// <summary>The Windows API calls the platform and the scan need.</summary>
    public static class Native
    {
        // ---------- power plans ----------
        [DllImport("powrprof.dll")] static extern uint PowerGetActiveScheme(IntPtr root, out IntPtr scheme);
        [DllImport("powrprof.dll")] static extern uint PowerReadACValueIndex(IntPtr root, ref Guid scheme, ref Guid subgroup, ref Guid setting, out uint value);
        [DllImport("powrprof.dll")] static extern uint PowerWriteACValueIndex(IntPtr root, ref Guid scheme, ref Guid subgroup, ref Guid setting, uint value);
        [DllImport("powrprof.dll")] static extern uint PowerSetActiveScheme(IntPtr root, ref Guid scheme);
        [DllImport("powrprof.dll")] static extern uint PowerGetEffectiveOverlayScheme(out Guid overlay);
        [DllImport("powrprof.dll")] static extern uint PowerSetActiveOverlayScheme(Guid overlay);
        [DllImport("kernel32.dll")] static extern IntPtr LocalFree(IntPtr mem);

        /// <summary>The power functions return a Windows error code instead of setting the last error.</summary>
        static void Ok(uint error) { if (error != 0) throw new Win32Exception((int)error); }

        /// <summary>The plan in use now.</summary>
        public static Guid ActiveScheme()
        {
            Ok(PowerGetActiveScheme(IntPtr.Zero, out var p));
            // Windows allocates the GUID and the caller frees it.
            try { return Marshal.PtrToStructure<Guid>(p); } finally { LocalFree(p); }
        }

        /// <summary>The plugged-in value of one setting of a plan.</summary>
        public static uint ReadAc(Guid scheme, Guid subgroup, Guid setting)
        {
            Ok(PowerReadACValueIndex(IntPtr.Zero, ref scheme, ref subgroup, ref setting, out var v));
            return v;
        }

        /// <summary>Writes the plugged-in value of one setting of a plan.</summary>
        public static void WriteAc(Guid scheme, Guid subgroup, Guid setting, uint value)
        {
            Ok(PowerWriteACValueIndex(IntPtr.Zero, ref scheme, ref subgroup, ref setting, value));
            // A written value takes effect only when its plan is applied again. Only the plan in use
            // is re-applied, so writing to another plan never switches the user's plan.
            if (scheme == ActiveScheme()) Ok(PowerSetActiveScheme(IntPtr.Zero, ref scheme));
        }

        /// <summary>Switches to another plan.</summary>
        public static void SetScheme(Guid scheme) => Ok(PowerSetActiveScheme(IntPtr.Zero, ref scheme));

        /// <summary>The power mode (the slider over the plan) in effect; "" when none is set.</summary>
        public static string Overlay()
        {
            Ok(PowerGetEffectiveOverlayScheme(out var g));
            return g == Guid.Empty ? "" : g.ToString();
        }

        /// <summary>Sets the power mode; the all-zero GUID clears it back to the plan's own.</summary>
        public static void SetOverlay(string guid) => Ok(PowerSetActiveOverlayScheme(new Guid(guid)));

        // ---------- display ----------
        /// <summary>
        /// DEVMODEW (220 bytes) with only the display fields this code reads or writes; the rest
        /// stays zero.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 220)]
        struct DevMode
        {
            [FieldOffset(68)] public short Size;
            [FieldOffset(72)] public int Fields;
            [FieldOffset(172)] public int Width;
            [FieldOffset(176)] public int Height;
            [FieldOffset(184)] public int Frequency;
        }
        const int CurrentSettings = -1, DmDisplayFrequency = 0x400000, CdsUpdateRegistry = 1, DispChangeBadMode = -2;
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool EnumDisplaySettings(string device, int mode, ref DevMode dm);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int ChangeDisplaySettingsEx(string device, ref DevMode dm, IntPtr hwnd, int flags, IntPtr param);

        /// <summary>One mode of the primary display (a null device name); false past the last one.</summary>
        static bool Mode(int i, out DevMode dm)
        {
            dm = new DevMode { Size = 220 };
            return EnumDisplaySettings(null, i, ref dm);
        }

        /// <summary>
        /// The primary display: refresh rate now, the highest it offers at this resolution, width
        /// and height.
        /// </summary>
        public static (int Hz, int Max, int W, int H) Display()
        {
            if (!Mode(CurrentSettings, out var now)) throw new InvalidOperationException("Windows did not report the display mode.");
            var max = now.Frequency;
            // The modes are numbered from 0 until Windows reports no more.
            for (var i = 0; Mode(i, out var m); i++)
                if (m.Width == now.Width && m.Height == now.Height) max = Math.Max(max, m.Frequency);
            return (now.Frequency, max, now.Width, now.Height);
        }

        /// <summary>Switches the primary display's refresh rate at its current resolution, saved for later sign-ins.</summary>
        public static void SetHz(int hz)
        {
            if (!Mode(CurrentSettings, out var dm)) throw new InvalidOperationException("Windows did not report the display mode.");
            dm.Frequency = hz; dm.Fields = DmDisplayFrequency;
            var r = ChangeDisplaySettingsEx(null, ref dm, IntPtr.Zero, CdsUpdateRegistry, IntPtr.Zero);
            if (r == DispChangeBadMode) throw new InvalidOperationException("This display does not offer " + hz + " Hz at " + dm.Width + "x" + dm.Height + ".");
            if (r != 0) throw new InvalidOperationException("Windows refused to switch the display to " + hz + " Hz (code " + r + ").");
        }

        // ---------- system parameters ----------
        const uint SpiGetAnimation = 0x0048, SpifUpdateIniFile = 1, SpifSendChange = 2;
        /// <summary>
        /// Each switch's SPI_GET code; its SPI_SET code is the next number. Window animation is the
        /// one that takes an ANIMATIONINFO (size, on) instead of a plain BOOL.
        /// </summary>
        static readonly Dictionary<string, uint> Spis = new Dictionary<string, uint>
        {
            { "client-area-animation", 0x1042 }, { "window-animation", SpiGetAnimation }, { "menu-animation", 0x1002 },
            { "drop-shadow", 0x1024 }, { "cursor-shadow", 0x101A },
        };
        [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)] static extern bool Spi(uint action, uint size, int[] data, uint flags);
        [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)] static extern bool Spi(uint action, uint size, IntPtr data, uint flags);

        static uint SpiCode(string name) =>
            Spis.TryGetValue(name, out var code) ? code : throw new NotSupportedException("Unknown Windows setting " + name);

        /// <summary>"1" when the switch is on, "0" when off.</summary>
        public static string SpiGet(string name)
        {
            var code = SpiCode(name);
            var data = code == SpiGetAnimation ? new[] { 8, 0 } : new int[1];
            if (!Spi(code, code == SpiGetAnimation ? 8u : 0u, data, 0)) throw new Win32Exception();
            return data[data.Length - 1] != 0 ? "1" : "0";
        }

        /// <summary>Turns the switch on for "1", off otherwise; saved to the user profile and announced to open windows.</summary>
        public static void SpiSet(string name, string value)
        {
            var code = SpiCode(name); var on = value == "1" ? 1 : 0;
            var ok = code == SpiGetAnimation ? Spi(code + 1, 8, new[] { 8, on }, SpifUpdateIniFile | SpifSendChange)
                                             : Spi(code + 1, 0, new IntPtr(on), SpifUpdateIniFile | SpifSendChange);
            if (!ok) throw new Win32Exception();
        }

        // ---------- PC facts ----------
        [StructLayout(LayoutKind.Sequential)]
        struct PowerStatus { public byte AcLine, BatteryFlag, Percent, Saver; public int Life, FullLife; }
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetSystemPowerStatus(out PowerStatus s);

        /// <summary>Whether the PC runs on battery now, and whether it has a battery at all.</summary>
        public static (bool battery, bool laptop) Power()
        {
            if (!GetSystemPowerStatus(out var s)) throw new Win32Exception();
            // BatteryFlag 128 is "no system battery", 255 "unknown".
            return (s.AcLine == 0, (s.BatteryFlag & 128) == 0 && s.BatteryFlag != 255);
        }

        const int RelationProcessorCore = 0, RelationCache = 2, RelationAll = 0xFFFF;
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetLogicalProcessorInformationEx(int relation, byte[] buffer, ref int length);

        /// <summary>Hybrid: cores of more than one efficiency class. l3: how many L3 caches there are.</summary>
        public static (bool hybrid, int l3) CpuTopology()
        {
            var len = 0;
            // The first call only reports the size the records need.
            GetLogicalProcessorInformationEx(RelationAll, null, ref len);
            var b = new byte[len];
            if (!GetLogicalProcessorInformationEx(RelationAll, b, ref len)) throw new Win32Exception();
            var classes = new HashSet<byte>(); var l3 = 0;
            // Each record starts with its relation and its own size; the core's efficiency class and
            // the cache's level follow at fixed places.
            for (var i = 0; i < len; i += BitConverter.ToInt32(b, i + 4))
            {
                var relation = BitConverter.ToInt32(b, i);
                if (relation == RelationProcessorCore) classes.Add(b[i + 9]);
                else if (relation == RelationCache && b[i + 8] == 3) l3++;
            }
            return (classes.Count > 1, l3);
        }

        [StructLayout(LayoutKind.Sequential)]
        struct MemoryStatus { public int Length, Load; public ulong Total, Free, PageTotal, PageFree, VirtualTotal, VirtualFree, ExtendedFree; }
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool GlobalMemoryStatusEx(ref MemoryStatus m);

        /// <summary>Physical memory installed and in use, in GB.</summary>
        public static (double Total, double Used) Memory()
        {
            var m = new MemoryStatus { Length = 64 };
            if (!GlobalMemoryStatusEx(ref m)) throw new Win32Exception();
            const double Gb = 1024.0 * 1024 * 1024;
            return (m.Total / Gb, (m.Total - m.Free) / Gb);
        }

        // ---------- network and broadcasts ----------
        [DllImport("dnsapi.dll")] static extern bool DnsFlushResolverCache();
        /// <summary>Empties Windows' DNS cache; false when Windows refuses.</summary>
        public static bool FlushDns() => DnsFlushResolverCache();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr SendMessageTimeout(IntPtr hwnd, uint msg, IntPtr wParam, string lParam, uint flags, uint timeout, out IntPtr result);

        /// <summary>
        /// Tells every top-level window that the settings of one area changed, so Explorer and the
        /// taskbar redraw. Hung windows are skipped instead of blocking the job.
        /// </summary>
        public static void SettingChanged(string area) =>
            SendMessageTimeout(new IntPtr(0xFFFF), 0x001A, IntPtr.Zero, area, 0x0002, 5000, out _);
    }
}
