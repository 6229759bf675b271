/*
 * Tests the app's pure rule code: old captures turned into restore steps, what the game modes end
 * or remember, bufferbloat grades, version comparison, and JSON loading that keeps damaged files
 * and repairs older ones. Each test feeds fixed input and checks the result directly. Only the
 * JSON test touches disk, in a fresh temp folder that it deletes afterwards.
 */
using System;
using System.IO;
using System.Linq;
using Cyletix.Core;
using NortaLor.App;
using NortaLor.Core;
using Xunit;

namespace NortaLor.Tests
{
    public class RulesTests
    {
        [Fact]
        public void LegacyCapturesBecomeStepsOrANote()
        {
            // Capture keys are kind-prefixed and pipe-separated. Both the HKLM: and
            // Registry::HKEY_CURRENT_USER path forms are read, and "present": false becomes "(not
            // set)".
            var items = Legacy.ParseCaptures(@"{
                ""reg|HKLM:\\SOFTWARE\\Policies\\X|Val"": { ""present"": true, ""value"": 1, ""kind"": ""DWord"" },
                ""reg|Registry::HKEY_CURRENT_USER\\Software\\Y|Name"": { ""present"": false },
                ""reg|HKCU:\\Software\\Z|Bin"": { ""present"": true, ""value"": ""hex:00"", ""kind"": ""Binary"" },
                ""svc|SysMain"": { ""present"": true, ""value"": ""Manual"" },
                ""task|\\Microsoft\\Windows\\X|T"": { ""present"": true, ""value"": ""Ready"" },
                ""pow|scheme|sub|set"": { ""present"": true, ""value"": 100 },
                ""bcd|disabledynamictick"": { ""present"": false } }");

            // Results keep the input order. The binary value has no step, which shows as null
            // through Step?, and only a note.
            Assert.Equal(new[] {
                @"HKLM\SOFTWARE\Policies\X\Val = 1", @"HKCU\Software\Y\Name = (not set)",
                null,
                "Service SysMain = Manual", @"Task \Microsoft\Windows\X\T = Ready", "Power setting sub/set = 100",
                "Boot option disabledynamictick = (not set)" }, items.Select(i => i.Step?.Describe()));
            // The binary entry's note ends with the captured value.
            Assert.EndsWith("cannot put this back by itself. Original value: hex:00.", items[2].Note);
            // A power entry keeps its scheme in Hive, the field registry steps use for the hive,
            // while Describe shows only sub/set.
            Assert.Equal("scheme", items[5].Step.Hive);
        }

        [Fact]
        public void GameModeBoostLowersBeastClosesAndBothLeaveProtectedProgramsAlone()
        {
            // svchost is built without a window and appears in no list.
            ProcInfo W(string name) => new ProcInfo { Name = name, HasWindow = true };
            var procs = new[] { W("chrome"), W("Spotify"), W("chrome"), W("FortniteClient-Win64-Shipping"), W("EasyAntiCheat_EOS"),
                                W("EpicGamesLauncher"), W("explorer"), new ProcInfo { Name = "svchost" } };

            // "spotify" is passed lowercase yet matches "Spotify" in the results below.
            var boost = GameModeRules.Plan(GameModeKind.Boost, procs, new[] { "spotify" });
            var beast = GameModeRules.Plan(GameModeKind.Beast, procs, new[] { "spotify" });
            var off = GameModeRules.Plan(GameModeKind.Off, procs, null);

            // Boost ends nothing and lists chrome only once, although two chrome processes run.
            // The game, anti-cheat, launcher and explorer stay out of both lists.
            Assert.Empty(boost.end);
            Assert.Equal(new[] { "chrome", "Spotify" }, boost.remember);
            // Beast ends chrome, but Spotify, being on the keep list, is only remembered.
            Assert.Equal(new[] { "chrome" }, beast.end);
            Assert.Equal(new[] { "Spotify" }, beast.remember);
            // Off plans nothing and accepts a null keep list.
            Assert.Empty(off.end.Concat(off.remember));
        }

        [Fact]
        public void BufferbloatGradesAtItsThresholds()
        {
            PingStats Ms(double avg) => new PingStats { Reachable = true, Avg = avg };
            // Each pair sits just below and at a threshold: under 5 added ms is A+, then A up to
            // 30, B up to 60, C up to 200, D up to 400, and F from 400.
            var added = new[] { 4.9, 5, 29.9, 30, 59.9, 60, 199.9, 200, 399.9, 400 };

            Assert.Equal(new[] { "A+", "A", "A", "B", "B", "C", "C", "D", "D", "F" }, added.Select(a => Bufferbloat.Grade(Ms(20), Ms(20 + a)).Grade));
            // The advice switches at 30 added ms: 29 still gets the harmless text, and 30 already
            // suggests SQM / QoS.
            Assert.EndsWith("will hardly affect your games.", Bufferbloat.Grade(Ms(20), Ms(49)).Advice);
            Assert.Contains("SQM / QoS", Bufferbloat.Grade(Ms(20), Ms(50)).Advice);
            // A first sample that is not Reachable gives "?".
            Assert.Equal("?", Bufferbloat.Grade(new PingStats(), Ms(20)).Grade);
        }

        [Fact]
        public void UpdaterComparesVersionsByNumber()
        {
            // Parts compare as numbers, so 10 beats 9, and missing trailing parts count as zero,
            // so "11.0" equals "11.0.0".
            Assert.Equal(1, Updater.Compare("11.0.10", "11.0.9"));
            Assert.Equal(-1, Updater.Compare("11.0.1", "11.1"));
            Assert.Equal(0, Updater.Compare("11.0", "11.0.0"));
        }

        [Fact]
        public void JsonLoadKeepsADamagedFileAndFixRepairsAnOlderOne()
        {
            var dir = Path.Combine(Path.GetTempPath(), "nortalor-json-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                var settings = Path.Combine(dir, "settings.json");
                // For a truncated file, Load returns defaults (CheckUpdates true), explains this
                // in note and keeps the original bytes in a .broken copy.
                File.WriteAllText(settings, "{\"CheckUpdates\":fal");
                Assert.True(Json.Load<Settings>(settings, out var note).CheckUpdates);
                Assert.EndsWith("A copy was kept as settings.json.broken.", note);
                Assert.Equal("{\"CheckUpdates\":fal", File.ReadAllText(settings + ".broken"));

                // Written before the Game Mode, benchmark series and scene settings existed.
                File.WriteAllText(settings, "{\"CheckUpdates\":false,\"AskedInstall\":true,\"BenchSeconds\":10}");
                // A clean load leaves note empty. Fix gives missing fields their defaults, and the
                // stored BenchSeconds of 10 comes back as 30.
                var s = Json.Load<Settings>(settings, out note).Fix();
                Assert.Equal("", note);
                Assert.Equal((false, "off", 30, "1", ""), (s.CheckUpdates, s.GameMode, s.BenchSeconds, s.BenchSet, s.Scene));
                Assert.NotNull(s.BeastKeep); Assert.NotNull(s.SessionApps); Assert.NotNull(s.StartupMs);

                var bench = Path.Combine(dir, "bench.json");
                // A run saved with only Id and AvgFps gains Usage, Conditions, Verdict, a true
                // Usable and the store's Tests list after Fix.
                File.WriteAllText(bench, "{\"Runs\":[{\"Id\":\"a\",\"AvgFps\":120}]}");
                var b = Json.Load<BenchStore>(bench, out note).Fix();
                Assert.NotNull(b.Tests);
                var run = Assert.Single(b.Runs);
                Assert.True(run.Usable);
                Assert.NotNull(run.Usage); Assert.NotNull(run.Conditions); Assert.NotNull(run.Verdict);
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
