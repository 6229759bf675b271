using System;
using System.Collections.Generic;

namespace NortaLor.Core
{
    /// <summary>What the hardware and Windows could do better, where no setting can: read from the PC scan, never
    /// changed by Cyletix.</summary>
    public static class HardwareCheck
    {
        public enum Level { Fix, Good, Info }
        public sealed class Finding { public Level Level; public string Title, Text; }

        /// <summary>Fix texts stand on their own: the Home page shows them without their titles (Modes.Advice).
        /// A value the scan could not read (0) gives no finding.</summary>
        public static List<Finding> Run(SystemProfile pc)
        {
            var r = new List<Finding>();
            void Add(Level level, string title, string text) => r.Add(new Finding { Level = level, Title = title, Text = text });

            // Memory that runs a step or more below its rating has XMP / EXPO off in the BIOS.
            if (pc.RamMHz > 0 && pc.RamRatedMHz > 0)
            {
                if (pc.RamMHz < pc.RamRatedMHz - 100)
                    Add(Level.Fix, "Memory below its rated speed", "Your memory runs at " + pc.RamMHz + " MT/s but is rated for " + pc.RamRatedMHz +
                        " MT/s. Turn on XMP (Intel) or EXPO (AMD) in the BIOS: faster memory raises FPS when the CPU is the limit.");
                else Add(Level.Good, "Memory at its rated speed", pc.RamMHz + " MT/s.");
            }
            if (pc.RamSticks == 1)
                Add(Level.Fix, "One memory stick", "Your memory is a single stick, so it runs in single channel with half the bandwidth. A second, matching stick (dual channel) raises FPS when the CPU is the limit.");
            else if (pc.RamSticks > 1) Add(Level.Good, "Dual channel", pc.RamSticks + " memory sticks: dual channel when they sit in the slots the motherboard manual names.");
            // 16 GB reads as a little under 16 once Windows reserves its share.
            if (pc.RamGB > 0 && pc.RamGB < 15)
                Add(Level.Fix, "Little memory", "Your PC has " + pc.RamGB.ToString("0") + " GB of memory. Fortnite recommends 16 GB; with less, Windows swaps to disk and matches stutter.");
            else if (pc.RamGB >= 15) Add(Level.Good, "Enough memory", pc.RamGB.ToString("0") + " GB.");

            var driver = pc.MainGpu?.DriverDate;
            if (driver.HasValue)
            {
                if ((DateTime.UtcNow - driver.Value).TotalDays > 183)
                    Add(Level.Fix, "Old graphics driver", "Your graphics driver is from " + driver.Value.ToString("yyyy-MM-dd") +
                        ". New drivers fix game crashes and stutter: install the latest one from your GPU maker (NVIDIA, AMD or Intel).");
                else Add(Level.Good, "Recent graphics driver", "From " + driver.Value.ToString("yyyy-MM-dd") + ".");
            }

            if (pc.FortniteOnHdd)
                Add(Level.Fix, "Fortnite on a hard disk", "Fortnite is installed on a hard disk, so textures and buildings load late and matches stutter while it reads. Move it to an SSD.");
            if (pc.FreeDiskGB > 0 && pc.FreeDiskGB < 20)
                Add(Level.Fix, "Low disk space", "Only " + pc.FreeDiskGB + " GB is free on the Windows drive. Windows and Fortnite updates need room; Clean-up in Optimizations can free some.");

            if (pc.VpnConnected)
                Add(Level.Fix, "VPN connected", "A VPN is connected. It sends your game traffic through another server, which usually raises ping: turn it off to play.");
            if (pc.WifiConnected && !pc.EthernetConnected)
                Add(Level.Fix, "Wi-Fi", "You play on Wi-Fi. A network cable gives lower and steadier ping than any Wi-Fi setting.");
            else if (pc.EthernetConnected) Add(Level.Good, "Wired connection", "The steadiest connection for online games.");

            if (pc.Laptop && pc.OnBattery)
                Add(Level.Fix, "On battery", "Your laptop runs on battery, so Windows and the GPU hold back power. Plug it in to play.");

            // Memory Integrity is reported, never turned off: it keeps malicious drivers out of Windows.
            Add(Level.Info, pc.MemoryIntegrityOn ? "Memory Integrity on" : "Memory Integrity off", pc.MemoryIntegrityOn
                ? "It can cost a few percent of FPS, but it keeps malicious drivers out of Windows. Cyletix leaves it on."
                : "Windows Security > Device security > Core isolation can turn it on: it keeps malicious drivers out of Windows at a small FPS cost.");
            return r;
        }
    }
}
