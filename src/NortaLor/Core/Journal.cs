using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace NortaLor.Core
{
    // What a key looked like before we touched it.
    // `Present == false` means the key (or value) was absent, and absence is what Restore returns.
    public struct Current
    {
        /// <summary>
        /// When Present is false, Value carries no meaning.
        /// </summary>
        public bool Present;
        public string Value;
        public static Current Absent => new Current { Present = false };
        public static Current Of(string v) => new Current { Present = true, Value = v };
        public override string ToString() => Present ? Value : "(not set)";
    }

    // One original value per step Id, captured the first time the step runs and never overwritten. Re-applying
    // an option must not move the baseline, or "restore" would really mean "put it back to what you did last".
    [DataContract]
    public sealed class Original
    {
        /// <summary>
        /// This is the step to replay on restore. Together with Present and Value, it lets restore
        /// delete a value that did not exist before, rather than writing one back.
        /// </summary>
        [DataMember(Order = 1)] public Step   Step;     // what to put back
        [DataMember(Order = 2)] public bool   Present;
        [DataMember(Order = 3)] public string Value;
        [DataMember(Order = 4)] public DateTime Saved;
    }

    // One option that is currently applied. `Targets` are original-snapshot keys.
    [DataContract]
    public sealed class Change
    {
        [DataMember(Order = 1)] public string Id;
        [DataMember(Order = 2)] public DateTime At;
        /// <summary>
        /// These are keys into Journal.Originals. Several Changes may share a key, and the original
        /// stays captured only once.
        /// </summary>
        [DataMember(Order = 3)] public List<string> Targets = new List<string>();
        [DataMember(Order = 4)] public string Mode;     // mode name, or null for a single option
    }

    [DataContract]
    public sealed class LogLine
    {
        [DataMember(Order = 1)] public DateTime At;
        [DataMember(Order = 2)] public string Text;
        [DataMember(Order = 3)] public bool Error;
    }

    [DataContract]
    public sealed class ModeRun
    {
        [DataMember(Order = 1)] public string Mode;
        [DataMember(Order = 2)] public DateTime At;
        [DataMember(Order = 3)] public List<string> Applied = new List<string>();
    }

    // Everything the app remembers between runs, in one file.
    [DataContract]
    public sealed class Journal
    {
        /// <summary>
        /// Bump this when a persisted shape changes in a way Fix cannot repair.
        /// </summary>
        [DataMember(Order = 1)] public int Version = 1;
        [DataMember(Order = 2)] public Dictionary<string, Original> Originals = new Dictionary<string, Original>();
        [DataMember(Order = 3)] public List<Change> Applied = new List<Change>();
        [DataMember(Order = 4)] public List<ModeRun> Modes = new List<ModeRun>();
        [DataMember(Order = 5)] public List<LogLine> Log = new List<LogLine>();
        [DataMember(Order = 6)] public List<string> PendingRestart = new List<string>();

        /// <summary>
        /// This tolerates a null Applied, for a journal that has not gone through Fix. Get assumes
        /// Fix has already run and throws if Applied is null.
        /// </summary>
        public bool IsApplied(string id) => (Applied ?? new List<Change>()).Any(c => c.Id == id);
        public Change Get(string id) => Applied.FirstOrDefault(c => c.Id == id);

        public void Note(string text, bool error = false, DateTime? at = null)
        {
            Log.Add(new LogLine { At = at ?? DateTime.UtcNow, Text = text, Error = error });
            // Oldest entries are dropped first. At 2001 entries, RemoveRange(0, 1) keeps the
            // newest 2000.
            if (Log.Count > 2000) Log.RemoveRange(0, Log.Count - 2000);   // bounded: never let a file grow without limit
        }

        // DataContractSerializer sets list members only when the XML has the element, so an older journal
        // deserialises with null lists. Repairing them here turns every later reader null-free.
        public Journal Fix()
        {
            // This must run right after every load, before any other member is used.
            Originals = Originals ?? new Dictionary<string, Original>();
            Applied = Applied ?? new List<Change>();
            Modes = Modes ?? new List<ModeRun>();
            Log = Log ?? new List<LogLine>();
            PendingRestart = PendingRestart ?? new List<string>();
            return this;
        }
    }

    public sealed class Result
    {
        public Optimization Opt;
        public Outcome Outcome;
        public string Detail = "";
        public List<string> Lines = new List<string>();
        /// <summary>
        /// AlreadySet and NothingToRestore count as success, so a repeated apply or restore is not
        /// reported as a failure.
        /// </summary>
        public bool Ok => Outcome == Outcome.Applied || Outcome == Outcome.AlreadySet
            || Outcome == Outcome.Done || Outcome == Outcome.Restored || Outcome == Outcome.NothingToRestore;
        public override string ToString() => (Opt?.Name ?? "?") + ": " + Outcome + (Detail == "" ? "" : " (" + Detail + ")");
    }
}
