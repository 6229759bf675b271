using System;
using System.IO;
using Cyletix.Kit;
using NortaLor.Core;

namespace NortaLor.App
{
    /// <summary>Screenshot mode (--render DIR): every page of the real window over sample data, one png each.</summary>
    public static class RenderShots
    {
        /// <summary>The keys of Pages.MakeShell, in navigation order.</summary>
        static readonly string[] Keys = { "home", "zero", "maxfps", "potato", "advanced", "game", "fortnite", "opts", "bench", "look", "changes", "pro", "license" };

        /// <summary>
        /// Renders the plan the program has with no licence loaded (Free, paid pages locked). The PC is
        /// a fixed sample and the engine reads through a platform that finds nothing set, so the
        /// pictures do not depend on the PC they are made on, and nothing on it is changed.
        /// </summary>
        public static void Run(string dir)
        {
            Directory.CreateDirectory(dir);
            State.Pc = new SystemProfile
            {
                WindowsBuild = 22631, WindowsName = "Windows 11 23H2 (build 22631)", Edition = "Core",
                CpuName = "AMD Ryzen 7 7800X3D 8-Core Processor", CpuVendor = "amd", Cores = 8, Threads = 16,
                RamGB = 32, RamSticks = 2, RamMHz = 6000, RamRatedMHz = 6000,
                Gpus = { new Gpu { Name = "NVIDIA GeForce RTX 4070", Vendor = "nvidia", VramMB = 12288, DriverDate = new DateTime(2024, 10, 1) } },
                DisplayHz = 144, DisplayMaxHz = 165, Width = 2560, Height = 1440,
                PowerScheme = "381b4222-f694-41f0-9685-ff5bb260df2e", FortniteInstalled = true,
            };
            State.Engine = new Engine(new Nothing(), State.Journal);
            UI.Pages.Scanning = false;
            var win = new MainWindow(w => UI.Pages.MakeShell(w, null));
            win.Show();
            foreach (var key in Keys)
            {
                Shell.Current.Go(key);
                Host.SavePng(win, Path.Combine(dir, key + ".png"));
            }
        }

        /// <summary>A PC where nothing is set yet; writing is refused.</summary>
        sealed class Nothing : IPlatform
        {
            public Current Read(Step s) => Current.Absent;
            public void Write(Step s, string value) => throw new InvalidOperationException("Screenshot mode changes nothing.");
            public string Run(Step s) => throw new InvalidOperationException("Screenshot mode changes nothing.");
        }
    }
}
