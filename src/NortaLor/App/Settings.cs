using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using NortaLor.Core;

namespace NortaLor.App
{
    /// <summary>The user's choices, saved as settings.json.</summary>
    [DataContract]
    public sealed class Settings
    {
        [DataMember(Order = 1)] public bool CheckUpdates = true;
        [DataMember(Order = 2)] public bool AskedInstall;
        [DataMember(Order = 3)] public bool LegacyChecked;
        /// <summary>"off", "boost" or "beast" (GameModeRules.Parse).</summary>
        [DataMember(Order = 4)] public string GameMode = "off";
        [DataMember(Order = 5)] public List<string> BeastKeep = new List<string>();
        [DataMember(Order = 6)] public bool BeastNoReopen;
        [DataMember(Order = 7)] public bool SessionOn;
        [DataMember(Order = 8)] public List<SessionApp> SessionApps = new List<SessionApp>();
        /// <summary>Benchmark recording time, 30 to 180 seconds.</summary>
        [DataMember(Order = 9)] public int BenchSeconds = 60;
        /// <summary>The before/after series new runs go into.</summary>
        [DataMember(Order = 10)] public string BenchSet = "1";
        [DataMember(Order = 11)] public string Scene = "";
        [DataMember(Order = 12)] public BenchVerdict LastVerdict;
        /// <summary>The last 20 start-up times, ms.</summary>
        [DataMember(Order = 13)] public List<long> StartupMs = new List<long>();

        // DataContract leaves members missing from an older file at their type default (null, 0),
        // not at the initialisers above: this puts every one back in range.
        public Settings Fix()
        {
            BeastKeep = BeastKeep ?? new List<string>();
            SessionApps = SessionApps ?? new List<SessionApp>();
            StartupMs = StartupMs ?? new List<long>();
            BenchSeconds = BenchSeconds == 0 ? 60 : Math.Max(30, Math.Min(180, BenchSeconds));
            if (string.IsNullOrEmpty(BenchSet)) BenchSet = "1";
            Scene = Scene ?? "";
            if (GameMode != "boost" && GameMode != "beast") GameMode = "off";
            return this;
        }
    }

    /// <summary>A program the Game Session closes while Fortnite runs, and whether to open it again.</summary>
    [DataContract]
    public sealed class SessionApp
    {
        [DataMember(Order = 1)] public string Process;
        [DataMember(Order = 2)] public string Path;
        [DataMember(Order = 3)] public bool Reopen = true;
    }

    /// <summary>Benchmark runs and A/B tests, saved as bench.json.</summary>
    [DataContract]
    public sealed class BenchStore
    {
        [DataMember(Order = 1)] public List<BenchRun> Runs = new List<BenchRun>();
        [DataMember(Order = 2)] public List<AbTest> Tests = new List<AbTest>();

        public BenchStore Fix()
        {
            Runs = Runs ?? new List<BenchRun>();
            Tests = Tests ?? new List<AbTest>();
            // A run stored before a part existed still reads with every part present.
            foreach (var r in Runs)
            {
                r.Usage = r.Usage ?? new Usage();
                r.Conditions = r.Conditions ?? new Conditions();
                r.Verdict = r.Verdict ?? new BenchVerdict();
                r.Problems = r.Problems ?? new List<string>();
            }
            return this;
        }
    }

    /// <summary>One A/B test of an optimization: benchmark before, apply, benchmark after, keep or undo.</summary>
    [DataContract]
    public sealed class AbTest
    {
        [DataMember(Order = 1)] public string Id;
        [DataMember(Order = 2)] public string OptId;
        [DataMember(Order = 3)] public DateTime Started;
        /// <summary>"before", "after" or "done".</summary>
        [DataMember(Order = 4)] public string Status = "before";
        [DataMember(Order = 5)] public string Result = "";
        /// <summary>The test itself applied the optimization, so undoing it is the test's to do.</summary>
        [DataMember(Order = 6)] public bool AppliedByTest;
    }
}
