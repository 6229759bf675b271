/*
 * Checks the option catalog and the planners built on it. Os is a platform that keeps settings in
 * a dictionary keyed by step target. Pc is a profile with every capability the catalog checks, one
 * 8 GB GPU and a 144 Hz display. The tests cover id rules across Catalog, Potato and
 * Customization, the missing-game and missing-tool messages, how Modes sorts items into plan
 * states for a plan and a limit, and how Engine.ApplyMode journals a mode that RestoreMode later
 * undoes.
 */
using System.Collections.Generic;
using System.Linq;
using NortaLor.Core;
using Xunit;

namespace NortaLor.Tests
{
    public class CatalogTests
    {
        // Settings by target; whatever is not in it reads as absent. Writes are kept (null removes), jobs refused.
        sealed class Os : IPlatform
        {
            public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
            /// <summary>
            /// This platform keys by Target, unlike FakeOs, which keys by Name, so steps on the
            /// same target share one value here.
            /// </summary>
            public Current Read(Step s) => Values.TryGetValue(s.Target, out var v) ? Current.Of(v) : Current.Absent;
            public void Write(Step s, string value) { if (value == null) Values.Remove(s.Target); else Values[s.Target] = value; }
            /// <summary>
            /// Any job step throws, so a plan that tried to run one would fail the test.
            /// </summary>
            public string Run(Step s) => throw new System.NotSupportedException(s.Name);
        }

        /// <summary>
        /// Every gate is open: admin rights, the game and its settings file found, the vendor tool
        /// ready, and the display already at its maximum of 144 Hz.
        /// </summary>
        static SystemProfile Pc() => new SystemProfile
        {
            WindowsBuild = 22631, Admin = true, FortniteInstalled = true, FortniteConfigFound = true, DisplayHz = 144, DisplayMaxHz = 144,
            Cores = 8, Gpus = { new Gpu { Name = "GeForce", Vendor = "nvidia", VramMB = 8192 } }, NvidiaToolReady = true,
        };

        [Fact]
        public void IdsAreUniqueFortniteIdsStartWithFnAndPresetsNameOptions()
        {
            var ids = Catalog.All.Concat(Potato.Levels).Concat(Customization.Options).Select(o => o.Id).ToList();
            // Collects every id seen more than once across all three sources; the list must be
            // empty.
            Assert.Empty(ids.GroupBy(i => i).Where(g => g.Count() > 1).Select(g => g.Key));
            Assert.All(Catalog.All.Where(o => o.Area == Area.Fortnite), o => Assert.StartsWith("fn-", o.Id));
            // Every id that a preset names must resolve through Customization.Get.
            Assert.All(Customization.Presets.SelectMany(p => p.Options), id => Assert.NotNull(Customization.Get(id)));
        }

        [Fact]
        public void FortniteMissingSaysWhyUntilInstalledWithItsSettingsFile()
        {
            var pc = Pc();
            // Null means nothing is missing. Each flag turned off then yields a reason, and the
            // install message takes over once the game itself is gone.
            Assert.Null(Catalog.FortniteMissing(pc));
            pc.FortniteConfigFound = false;
            Assert.Contains("GameUserSettings.ini", Catalog.FortniteMissing(pc));
            pc.FortniteInstalled = false;
            Assert.Contains("not found on this PC", Catalog.FortniteMissing(pc));
            pc.NvidiaToolReady = false;
            Assert.NotNull(Catalog.NeedsNvidia(pc));
        }

        // 0 Delay as the Free plan: paid items Locked, the refresh rate already at its highest, Fortnite's V-Sync
        // applied; ApplyMode then records exactly that one item for the mode.
        [Fact]
        public void ZeroDelayPutsEachItemInItsSectionAndApplyModeRunsIt()
        {
            var os = new Os();
            var pc = Pc();
            var engine = new Engine(os, new Journal());
            // Presets the refresh-rate step's target to 144, equal to DisplayMaxHz, so the planner
            // finds it already set.
            os.Values[Catalog.Get("win-max-refresh-rate").Steps(pc)[0].Target] = "144";

            var plan = Modes.PlanZeroDelay(pc, Plan.Free, engine);
            PlanState Of(string id) => plan.Items.Single(i => i.Opt.Id == id).State;

            Assert.Equal(PlanState.AlreadySet, Of("win-max-refresh-rate"));
            Assert.Equal(new[] { "fn-vsync-off" }, plan.ToApply.Select(i => i.Opt.Id));
            // A locked item's reason names the plan that includes it.
            Assert.Equal("Included in Ultimate.", plan.Items.Single(i => i.Opt.Id == "nv-low-latency").Reason);
            Assert.All(plan.Items.Where(i => i.Opt.Plan > Plan.Free), i => Assert.Equal(PlanState.Locked, i.State));
            Assert.All(plan.Items, i => Assert.True(i.Opt.Effects.HasFlag(Effect.Latency)));

            engine.ApplyMode(plan, pc, Plan.Free);
            Assert.Equal(new[] { "fn-vsync-off" }, engine.Journal.Modes.Single(m => m.Mode == "zero-delay").Applied);

            // Applied a second time, the mode still undoes what its first run added.
            engine.ApplyMode(Modes.PlanZeroDelay(pc, Plan.Free, engine), pc, Plan.Free);
            engine.RestoreMode("zero-delay", pc);
            Assert.False(engine.Journal.IsApplied("fn-vsync-off"));
        }

        [Fact]
        public void MaxFpsPlansGpuWorkForAGpuLimitAndBackgroundWorkForACpuLimit()
        {
            var engine = new Engine(new Os(), new Journal());
            // Plans Max FPS for a 60 FPS verdict with the given limit and returns the planned ids;
            // with a fresh Os, every setting reads as absent.
            List<string> Ids(Limit l) => Modes.PlanMaxFps(Pc(), Plan.Free, engine, new BenchVerdict { Limit = l, AvgFps = 60 })
                .Items.Select(i => i.Opt.Id).ToList();
            var gpu = Ids(Limit.Gpu);
            var cpu = Ids(Limit.Cpu);

            // A GPU limit brings in rendering cuts (potato-max, fn-nanite-lumen-off), while a CPU
            // limit brings in potato-clear and turning off background recording.
            Assert.Contains("potato-max", gpu);
            Assert.Contains("fn-nanite-lumen-off", gpu);
            Assert.DoesNotContain("win-background-recording-off", gpu);
            Assert.Contains("potato-clear", cpu);
            Assert.Contains("win-background-recording-off", cpu);
            Assert.DoesNotContain("fn-nanite-lumen-off", cpu);
        }

        [Fact]
        public void HardwareCheckFlagsSlowRamAndASingleStickAndHomeAdviceShowsThem()
        {
            var pc = Pc();
            // 2133 MHz against a rated 3200 MHz, plus a single stick, triggers both Fix findings.
            pc.RamMHz = 2133; pc.RamRatedMHz = 3200; pc.RamSticks = 1; pc.RamGB = 16;
            var fix = HardwareCheck.Run(pc).Where(f => f.Level == HardwareCheck.Level.Fix).ToList();
            Assert.Equal(new[] { "Memory below its rated speed", "One memory stick" }, fix.Select(f => f.Title));
            var advice = new List<string>();
            Modes.Advice(pc, advice);
            // Modes.Advice adds the text of each Fix finding, in the same order.
            Assert.Equal(fix.Select(f => f.Text), advice);

            // At rated speed with two sticks, no Fix finding remains.
            pc.RamMHz = 3200; pc.RamSticks = 2;
            Assert.DoesNotContain(HardwareCheck.Run(pc), f => f.Level == HardwareCheck.Level.Fix);
        }
    }
}
