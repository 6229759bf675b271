using System;
using System.Collections.Generic;
using System.IO;
using Cyletix.Kit;

namespace NortaLor.App
{
    /// <summary>App-wide state: where our files live, the saved settings, the journal and the engine.</summary>
    public static class State
    {
        public static readonly List<string> Notes = new List<string>();
        public static Win.WinPlatform Os;

        static readonly string[] LegacyFolders = { "NortaLor", "NortaLorFree", "NortaLorUltimate", "NortaLorAscendant" };

        public static string Dir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "NortaLor10");
            }
        }

        /// <summary>Where the support programs live, shared by every user of the PC.</summary>
        public static string ToolDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "NortaLor", "tools");
            }
        }

        public static Settings Settings = new Settings();
        public static Core.Journal Journal = new Core.Journal();
        public static Core.Engine Engine;

        /// <summary>Folder for the saved Fortnite profiles.</summary>
        public static string ProfilesDir { get { return Path.Combine(Dir, "fortnite-profiles"); } }

        // The system snapshot from the last scan and the findings of older versions.
        public static Core.SystemProfile Pc = new Core.SystemProfile();
        public static List<Core.LegacyItem> Legacy = new List<Core.LegacyItem>();
        public static BenchStore Bench = new BenchStore();

        public static Core.Plan Plan { get { return LicenseService.Plan; } }

        /// <summary>
        /// This relies on the declaration order of Plan. For example, with Ultimate, Has(Premium)
        /// is true and Has(Pro) is false.
        /// </summary>
        public static bool Has(Core.Plan p)
        {
            return Plan >= p;
        }

        static string SettingsFile { get { return Path.Combine(Dir, "settings.json"); } }
        static string JournalFile { get { return Path.Combine(Dir, "journal.json"); } }
        static string BenchFile { get { return Path.Combine(Dir, "bench.json"); } }

        /// <summary>Loads saved settings, the journal and the benchmarks. A damaged file is noted, never fatal.</summary>
        public static void Load()
        {
            Directory.CreateDirectory(Dir);
            string settingsNote;
            // Each file is read independently, and whatever message its load reports is only
            // collected into Notes, so one damaged file never stops the other two from loading.
            Settings = Cyletix.Core.Json.Load<Settings>(SettingsFile, out settingsNote).Fix();

            string journalNote;
            Journal = Cyletix.Core.Json.Load<Core.Journal>(JournalFile, out journalNote).Fix();

            string benchNote;
            Bench = Cyletix.Core.Json.Load<BenchStore>(BenchFile, out benchNote).Fix();

            // Only non-empty messages are kept. A clean load leaves Notes unchanged, so callers
            // can test Notes.Count to see whether anything went wrong.
            foreach (string n in new[] { settingsNote, journalNote, benchNote })
            {
                if (!string.IsNullOrEmpty(n)) Notes.Add(n);
            }
        }

        /// <summary>A failed save is reported, never thrown.</summary>
        public static void SaveSettings()
        {
            Safe(() => Cyletix.Core.Json.Save(SettingsFile, Settings));
        }

        /// <summary>The engine is handed this to save the journal as it works.</summary>
        public static void SaveJournal(Core.Journal j)
        {
            Safe(() => Cyletix.Core.Json.Save(JournalFile, j));
        }

        public static void SaveBench()
        {
            Safe(() => Cyletix.Core.Json.Save(BenchFile, Bench));
        }

        static void Safe(Action a)
        {
            try { a(); }
            catch (Exception ex)
            {
                Host.Log("save: " + ex.Message);
                Host.Toast("Could not save: " + ex.Message, true);
            }
        }

        /// <summary>Reads the PC and prepares the NVIDIA profile tool when an NVIDIA card is found.
        /// A failure there is only logged.</summary>
        /// <param name="npiResource">A function that returns a readable stream for the embedded nvidiaProfileInspector.zip. Kept as a function (not a string) so we never create a FileStream that nothing disposes.</param>
        public static void Scan(Func<Stream> npiResource)
        {
            Win.Detect.Log = Host.Log;
            var pc = Win.Detect.Read();

            // The platform is created only once and kept across rescans, so a tool prepared
            // earlier survives. Only the Fortnite config path is refreshed on every scan.
            Os = Os ?? new Win.WinPlatform { BackupDir = Path.Combine(Dir, "backups", "fortnite"), Log = Host.Log };
            Os.FortniteConfig = pc.FortniteConfig;
            // The tool is prepared only the first time an NVIDIA card is seen. Later scans reuse
            // Os.Nvidia instead of unpacking it again.
            if (pc.HasNvidia && Os.Nvidia == null)
            {
                string why;
                Os.Nvidia = Win.Npi.Prepare(ToolDir, npiResource, out why);
                if (why != null) Host.Log("nvidia: " + why);
            }
            // This reflects whether a tool was actually prepared, so a failed Prepare leaves it
            // false even when the card is present.
            pc.NvidiaToolReady = Os.Nvidia != null;

            Pc = pc;

            // The engine is bound to the first Os and Journal. Replacing Journal after this point
            // does not reach the engine.
            if (Engine == null)
                Engine = new Core.Engine(Os, Journal, SaveJournal);
        }

        /// <summary>Reads the captures older versions left behind, without duplicates.</summary>
        public static void FindLegacy()
        {
            // The list is cleared first so a repeated call does not pile up old entries.
            Legacy.Clear();
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            foreach (string v in LegacyFolders)
            {
                string file = Path.Combine(local, v, "captures.json");
                // A folder that cannot be read is logged and skipped, so the others are still
                // scanned.
                try { if (File.Exists(file)) Legacy.AddRange(Core.Legacy.ParseCaptures(File.ReadAllText(file))); }
                catch (Exception ex) { Host.Log("legacy " + v + ": " + ex.Message); }
            }
            var seen = new HashSet<string>();
            // HashSet.Add returns false for a key it already holds, so only the first item with a
            // given Key is kept. Earlier folders in LegacyFolders therefore take precedence.
            Legacy.RemoveAll(x => !seen.Add(x.Key));
        }

        /// <summary>Moves the old capture files aside under a dated name.</summary>
        public static void RetireLegacyFiles()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            foreach (string v in LegacyFolders)
            {
                string file = Path.Combine(local, v, "captures.json");
                try
                {
                    if (File.Exists(file))
                        File.Move(file, file + ".restored-by-10-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                }
                catch (Exception ex) { Host.Log("legacy retire: " + ex.Message); }
            }
        }
    }
}
