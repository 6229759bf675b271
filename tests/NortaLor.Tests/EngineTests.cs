/*
 * Drives Engine on FakeOs, an in-memory platform keyed by step name, where writes can be made to
 * vanish and job steps are only recorded. Each test applies options from Customization or Potato,
 * or built here by Own. It then checks the outcome, the platform's values and the journal's
 * Applied, Originals, PendingRestart and Log. Passing a null journal still leaves each engine with
 * one to inspect.
 */
using System.Collections.Generic;
using System.Linq;
using NortaLor.Core;
using Xunit;

namespace NortaLor.Tests
{
    /// <summary>A platform of the tests' own: settings by name in memory, writes to names in Drop are
    /// silently lost (as Windows sometimes does), and one-time jobs are only recorded.</summary>
    sealed class FakeOs : IPlatform
    {
        /// <summary>
        /// Current values by step name; a missing key reads as absent.
        /// </summary>
        public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        /// <summary>
        /// Writes to these names are ignored, which forces a read-back mismatch.
        /// </summary>
        public readonly HashSet<string> Drop = new HashSet<string>();
        /// <summary>
        /// Names of the job steps, in the order they ran.
        /// </summary>
        public readonly List<string> Ran = new List<string>();
        public Current Read(Step s) => Values.TryGetValue(s.Name, out var v) ? Current.Of(v) : Current.Absent;
        public void Write(Step s, string value)
        {
            if (Drop.Contains(s.Name)) return;
            if (value == null) Values.Remove(s.Name); else Values[s.Name] = value;
        }
        public string Run(Step s) { Ran.Add(s.Name); return "ran " + s.Name; }
    }

    // Customization options (all Free) and Free entries of the tests' own, on FakeOs: their refresh
    // steps are Windows jobs, and failures have to be forced.
    public class EngineTests
    {
        static readonly SystemProfile Pc = SystemProfile.Empty;
        static Optimization Opt(string id) => Customization.Get(id);
        /// <summary>
        /// Wraps the given steps in a Free option. StepsFor ignores the profile, so the same steps
        /// come back every time.
        /// </summary>
        static Optimization Own(string id, bool restart, params Step[] steps) =>
            new Optimization { Id = id, Name = id, Plan = Plan.Free, Restart = restart, StepsFor = _ => steps.ToList() };

        [Fact]
        public void SecondOptionOfAnExclusiveGroupUndoesTheFirstAndKeepsTheOriginals()
        {
            // Light theme starts at 1, and applying dark records that value as the original.
            var os = new FakeOs(); os.Values["AppsUseLightTheme"] = "1";
            var e = new Engine(os, null);
            Assert.Equal(Outcome.Applied, e.Apply(Opt("look-dark"), Pc, Plan.Free).Outcome);

            var r = e.Apply(Opt("look-light"), Pc, Plan.Free);

            Assert.Equal(Outcome.Applied, r.Outcome);
            // Dark is undone before light is applied, leaving only light in the journal.
            Assert.Contains("Undid Dark mode first", r.Lines);
            Assert.Equal(new[] { "look-light" }, e.Journal.Applied.Select(c => c.Id));
            Assert.Equal(Outcome.Restored, e.Restore("look-light").Outcome);
            // Restoring light goes back to the state before dark: 1 again, and the value that
            // started absent is removed.
            Assert.Equal("1", os.Values["AppsUseLightTheme"]);
            Assert.False(os.Values.ContainsKey("SystemUsesLightTheme"));
        }

        [Fact]
        public void WriteThatDoesNotReadBackRollsBackAndRestoreAllPutsBackTheLeftOriginals()
        {
            var os = new FakeOs();
            os.Values["RotatingLockScreenOverlayEnabled"] = "1"; os.Values["SubscribedContent-338387Enabled"] = "1";
            // The second lock-screen value will not stick, so its read-back fails after the first
            // value has already been written.
            os.Drop.Add("SubscribedContent-338387Enabled");
            var e = new Engine(os, null);
            e.Apply(Opt("look-hidden-files"), Pc, Plan.Free);

            var r = e.Apply(Opt("look-lockscreen-clean"), Pc, Plan.Free);

            Assert.Equal(Outcome.Failed, r.Outcome);
            Assert.Contains("Windows did not keep", r.Detail);
            Assert.Contains("Undone: ", r.Detail);
            // The rollback has already put the first value back to 1.
            Assert.Equal("1", os.Values["RotatingLockScreenOverlayEnabled"]);
            Assert.Equal(new[] { "look-hidden-files" }, e.Journal.Applied.Select(c => c.Id));
            // Three originals stay in the journal, although only the hidden-files option counts as
            // applied.
            Assert.Equal(3, e.Journal.Originals.Count);
            Assert.True(e.Journal.Log.Last().Error);

            // The setting moved again since: the kept original is all RestoreAll has to go on.
            os.Values["RotatingLockScreenOverlayEnabled"] = "0"; os.Drop.Clear();
            // RestoreAll works from the kept originals, not the current values, which is why the
            // moved 0 goes back to 1.
            var all = e.RestoreAll(Pc);

            Assert.Equal(3, all.Count);
            Assert.All(all, x => Assert.Equal(Outcome.Restored, x.Outcome));
            Assert.Equal("1", os.Values["RotatingLockScreenOverlayEnabled"]);
            Assert.False(os.Values.ContainsKey("Hidden"));
            Assert.Empty(e.Journal.Originals);
            Assert.Empty(e.Journal.Applied);
        }

        [Fact]
        public void AccentColourIsWrittenInEachValuesOwnByteOrder()
        {
            var os = new FakeOs();
            new Engine(os, null).Apply(Opt("look-accent-cyletix"), Pc, Plan.Free);

            // Both values hold the same three colour bytes in opposite order, each stored as the
            // decimal string of a signed 32-bit value.
            Assert.Equal(unchecked((int)0xFF2E12B3).ToString(), os.Values["AccentColor"]);
            Assert.Equal(unchecked((int)0xFFB3122E).ToString(), os.Values["ColorizationColor"]);
        }

        [Fact]
        public void RestoreKeepsATargetAnotherAppliedOptionStillUses()
        {
            var os = new FakeOs(); os.Values["HideFileExt"] = "1";
            var e = new Engine(os, null);
            var mine = Own("test-show-ext", false, Step.Reg("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "HideFileExt", 0));
            e.Apply(Opt("look-file-extensions"), Pc, Plan.Free);
            // The target already holds 0 from the first option, so this one reports AlreadySet yet
            // still counts as using the target.
            Assert.Equal(Outcome.AlreadySet, e.Apply(mine, Pc, Plan.Free).Outcome);

            var r = e.Restore("look-file-extensions");

            Assert.Equal(Outcome.Restored, r.Outcome);
            // The shared target stays at 0 while the other option still needs it, and it returns
            // to 1 only once that option is restored too.
            Assert.Contains(r.Lines, l => l.EndsWith("kept for test-show-ext"));
            Assert.Equal("0", os.Values["HideFileExt"]);
            Assert.Equal(Outcome.Restored, e.Restore("test-show-ext").Outcome);
            Assert.Equal("1", os.Values["HideFileExt"]);
        }

        [Fact]
        public void OneTimeOptionRunsItsStepsAndJournalsNothingToRestore()
        {
            var os = new FakeOs();
            var e = new Engine(os, null);

            // Restart true puts the option on the pending-restart list, and its Act steps run as
            // jobs in order.
            var r = e.Apply(Own("test-clean", true, Step.Act("clean-temp"), Step.Act("flush-dns")), Pc, Plan.Free);

            Assert.Equal(Outcome.Done, r.Outcome);
            Assert.Equal(new[] { "clean-temp", "flush-dns" }, os.Ran);
            // Jobs leave nothing to restore, so neither journal list grows and Restore reports
            // NothingToRestore.
            Assert.Empty(e.Journal.Applied);
            Assert.Empty(e.Journal.Originals);
            Assert.Contains("test-clean", e.Journal.PendingRestart);
            Assert.Equal(Outcome.NothingToRestore, e.Restore("test-clean").Outcome);
        }

        [Fact]
        public void DriftedReportsAnOptionChangedBehindTheEnginesBack()
        {
            var os = new FakeOs();
            var e = new Engine(os, null);
            e.Apply(Opt("look-hidden-files"), Pc, Plan.Free);
            e.Apply(Opt("look-clock-seconds"), Pc, Plan.Free);
            // Right after applying, every option reads back as set.
            Assert.Empty(e.Drifted(Pc));

            // A value changed outside the engine marks its option as drifted.
            os.Values["Hidden"] = "2";

            Assert.Equal(new[] { "look-hidden-files" }, e.Drifted(Pc));
        }

        [Fact]
        public void PaidPotatoLevelIsLockedOnTheFreePlan()
        {
            var os = new FakeOs();
            var e = new Engine(os, null);

            var r = e.Apply(Potato.Get("potato-clear"), Pc, Plan.Free);

            Assert.Equal(Outcome.Locked, r.Outcome);
            Assert.Equal("Included in Premium.", r.Detail);
            // A locked option writes nothing and journals nothing.
            Assert.Empty(os.Values);
            Assert.Empty(e.Journal.Originals);
        }
    }
}
