using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NortaLor.Core;

namespace NortaLor.App
{
    /// <summary>Named copies of Fortnite's settings file (Pro Tools), one JSON file per profile in State.ProfilesDir.</summary>
    public static class FortniteProfiles
    {
        static string Config => State.Pc.FortniteConfig;

        /// <summary>The profile's file. A name Windows cannot use as a file name (a path separator, too) is refused.</summary>
        static string FileOf(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("\"" + name + "\" cannot be a profile name. Leave out \\ / : * ? \" < > |.");
            return Path.Combine(State.ProfilesDir, name + ".json");
        }

        /// <summary>Keeps a copy of the settings file as it is now; the same name is replaced.</summary>
        public static void Save(string name) => Cyletix.Core.Json.Save(FileOf(name),
            new FortniteProfile { Name = name, Saved = DateTime.Now, Data = File.ReadAllBytes(Config) });

        /// <summary>Writes the profile over the settings file, after saving the current settings as a profile of their own.</summary>
        public static void Load(string name)
        {
            var file = FileOf(name);
            if (!File.Exists(file)) throw new FileNotFoundException("There is no profile named \"" + name + "\".");
            // Fortnite writes its settings file again when it exits, which would undo the load.
            if (Win.Detect.FortniteRunning())
                throw new InvalidOperationException("Close Fortnite first: it rewrites its settings file when it exits.");
            var p = Cyletix.Core.Json.Read<FortniteProfile>(File.ReadAllText(file));
            // Timestamped, so loading the same profile twice never replaces the first copy.
            Save("Before " + name + " " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss"));
            // Players often make the file read-only to keep their settings; that flag is kept.
            var ro = new FileInfo(Config).IsReadOnly;
            if (ro) new FileInfo(Config).IsReadOnly = false;
            try { File.WriteAllBytes(Config, p.Data); }
            finally { if (ro) new FileInfo(Config).IsReadOnly = true; }
        }

        public static void Delete(string name) => File.Delete(FileOf(name));

        /// <summary>Newest first; changed holds the profile's settings that differ from the settings file now.</summary>
        public static List<(string name, DateTime saved, List<(string setting, string value)> changed)> List()
        {
            if (!Directory.Exists(State.ProfilesDir)) return new List<(string, DateTime, List<(string, string)>)>();
            // Without a settings file every summarized setting of a profile counts as a change.
            var now = File.Exists(Config) ? FortniteProfile.Summary(IniFile.Parse(File.ReadAllBytes(Config))) : new List<(string, string)>();
            return Directory.GetFiles(State.ProfilesDir, "*.json")
                .Select(f => Cyletix.Core.Json.Read<FortniteProfile>(File.ReadAllText(f)))
                .OrderByDescending(p => p.Saved)
                .Select(p => (p.Name, p.Saved, FortniteProfile.Summary(IniFile.Parse(p.Data)).Except(now).ToList()))
                .ToList();
        }
    }
}
