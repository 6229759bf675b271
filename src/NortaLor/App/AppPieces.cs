using System;
using System.Collections.Generic;

namespace NortaLor.App
{
    /// <summary>Named copies of Fortnite's settings file (Pro Tools).</summary>
    public static class FortniteProfiles
    {
        const string Todo = "issue 6: Fortnite profiles";
        public static void Save(string name) { throw new NotImplementedException(Todo); }
        public static void Load(string name) { throw new NotImplementedException(Todo); }
        public static void Delete(string name) { throw new NotImplementedException(Todo); }
        public static List<(string name, DateTime saved, List<(string setting, string value)> changed)> List() { throw new NotImplementedException(Todo); }
    }

    /// <summary>The programs Windows starts with itself.</summary>
    public static class StartupApps
    {
        public static List<StartupEntry> List() { throw new NotImplementedException("issue 6: start-up apps"); }
    }

    /// <summary>Screenshot mode (--render DIR).</summary>
    public static class RenderShots
    {
        public static void Run(string dir) { throw new NotImplementedException("issue 6: screenshot mode"); }
    }
}
