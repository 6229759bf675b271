/*
 * Checks Bench's frame-time pipeline. ParseCsv turns capture-tool CSV lines into FrameData for one
 * executable. Analyze turns frames plus recording Conditions into a BenchRun with lows, spikes and
 * problems. Verdict names what limited a run, and Compare weighs two sets of runs against their
 * own run-to-run noise. Frames and Run build their inputs directly, so each asserted number can be
 * traced by hand.
 */
using System;
using System.Linq;
using NortaLor.Core;
using Xunit;

namespace NortaLor.Tests
{
    public class BenchTests
    {
        const string Fn = "FortniteClient-Win64-Shipping.exe";

        [Fact]
        public void ParseCsvReadsOldAndNewPresentMonColumns()
        {
            // PresentMon 1.x: MsBetweenPresents, a Dropped flag, other programs' rows.
            var old = Bench.ParseCsv(new[] {
                "Application,Dropped,TimeInSeconds,MsBetweenPresents,msGPUActive",
                Fn + ",0,1.0,10.0,9.5", "Discord.exe,0,1.005,16.6,1.0", Fn + ",1,1.01,10.0,9.5", Fn + ",0,1.02,12.5,12.0" }, Fn);
            // Only the game's rows with Dropped=0 survive: the other program's row and the 1.01 s
            // dropped row go, leaving the 10.0 and 12.5 ms frames.
            Assert.Equal(new[] { 10.0, 12.5 }, old.FrameMs);
            Assert.Equal(new[] { 9.5, 12.0 }, old.GpuBusyMs);
            Assert.Equal(new[] { 1.0, 1.02 }, old.StartS);
            Assert.Equal(Fn, old.App);

            // PresentMon 2.x: FrameTime wins over MsBetweenPresents, CPUStartTime is in ms.
            var now = Bench.ParseCsv(new[] { "Application,FrameType,CPUStartTime,MsBetweenPresents,FrameTime,MsGPUBusy", Fn + ",Application,1500,20.0,16.0,15.5" });
            Assert.Equal(new[] { 16.0 }, now.FrameMs);
            // CPUStartTime 1500 ms becomes a start of 1.5 s.
            Assert.Equal(new[] { 1.5 }, now.StartS);

            // A header with neither MsBetweenPresents nor FrameTime gives no frame-time column,
            // and the parser rejects it with FormatException.
            Assert.Throws<FormatException>(() => Bench.ParseCsv(new[] { "Application,TimeInSeconds", Fn + ",1.0" }));
        }

        [Fact]
        public void StoredRunWithoutGpuDataOrProblemsReadsBackUnmeasuredAndUsable()
        {
            // The stored JSON has no GPU share and no problems. It reads back as -1 (unmeasured)
            // and usable, with the process filled in as the game's executable.
            var r = Cyletix.Core.Json.Read<BenchRun>("{\"Id\":\"a\",\"Conditions\":{}}");

            Assert.True(r.Usable);
            Assert.Equal(-1, r.GpuBoundShare);
            Assert.Equal(Fn, r.Conditions.Process);
        }

        /// <summary>
        /// Appends frames from (count, milliseconds) pairs in order; for example, (60, 50) adds
        /// sixty 50 ms frames, 3 s in all.
        /// </summary>
        static FrameData Frames(params (int n, double ms)[] parts)
        {
            var d = new FrameData();
            foreach (var (n, ms) in parts) d.FrameMs.AddRange(Enumerable.Repeat(ms, n));
            return d;
        }

        [Fact]
        public void AnalyzeSkipsWarmUpMeasuresLowsAndSpikesAndFlagsUnfitRuns()
        {
            // 3 s of slow loading frames, then 25.75 s: 2500 frames of 10 ms and 25 of 30 ms.
            var r = Bench.Analyze(Frames((60, 50), (2500, 10), (25, 30)), new Conditions());

            // The 60 warm-up frames are gone: 2500 × 10 ms + 25 × 30 ms = 25.75 s over 2525
            // frames.
            Assert.Equal(2525, r.Frames);
            Assert.Equal(25.75, r.Seconds, 6);
            // The 1% low stays at the 10 ms level, 100 FPS, while the 0.1% low reaches the 30 ms
            // frames, 1000 / 30 ≈ 33.3 FPS.
            Assert.Equal(100, r.Low1, 6);
            Assert.Equal(1000 / 30.0, r.Low01, 6);
            Assert.Equal(25, r.Spikes);
            Assert.True(r.Usable);
            // Without GPU data the verdict cannot name a limit.
            Assert.Equal(Limit.Unknown, r.Verdict.Limit);

            // These numbers fit the first 3 s being skipped. 1500 × 10 ms is 15 s, leaving 12 s.
            // 700 × 40 ms is 28 s, leaving 25 s, or 625 frames. 100 × 10 ms lasts 1 s, so nothing
            // remains.
            Assert.StartsWith("Too short: 12 s", Assert.Single(Bench.Analyze(Frames((1500, 10)), new Conditions()).Problems));
            Assert.StartsWith("Too few frames (625)", Assert.Single(Bench.Analyze(Frames((700, 40)), new Conditions()).Problems));
            Assert.StartsWith("Recorded on battery", Assert.Single(Bench.Analyze(Frames((2500, 10)), new Conditions { OnBattery = true }).Problems));
            Assert.StartsWith("No frames", Assert.Single(Bench.Analyze(Frames((100, 10)), new Conditions()).Problems));
        }

        [Fact]
        public void VerdictNamesWhatLimitsTheRun()
        {
            // Builds a verdict from the GPU-bound share, the average FPS, an optional frame cap
            // and the RAM used out of 16 GB.
            BenchVerdict V(double share, double fps = 100, double? cap = null, double ramGB = 4) =>
                Bench.Verdict(new BenchRun { AvgFps = fps, GpuBoundShare = share, Usage = new Usage { RamUsedGB = ramGB, RamTotalGB = 16 } }, cap);

            // 235 FPS against a 240 cap counts as capped, while 200 FPS against the same cap is
            // judged by the GPU share instead.
            Assert.Equal(Limit.Capped, V(0.9, 235, 240).Limit);
            Assert.Equal(Limit.Gpu, V(0.9, 200, 240).Limit);
            Assert.Equal(Limit.Unknown, V(-1).Limit);
            Assert.Equal(Limit.Gpu, V(0.75).Limit);
            Assert.Equal(Limit.Cpu, V(0.30).Limit);
            // 15.2 of 16 GB is 95%, which appends the memory advice to the verdict text.
            var mixed = V(0.5, ramGB: 15.2);
            Assert.Equal(Limit.Mixed, mixed.Limit);
            Assert.EndsWith("Memory was 95% full: close programs or add RAM; this causes stutter.", mixed.Text);
        }

        /// <summary>
        /// Lows scale with the average FPS, so changing fps moves the average, the 1% low and the
        /// 0.1% low by the same percentage.
        /// </summary>
        static BenchRun Run(double fps, double stdev = 2, int hz = 144) => new BenchRun
        {
            AvgFps = fps, Low1 = fps * 0.7, Low01 = fps * 0.5, StdevMs = stdev, Spikes = 10, Seconds = 60,
            Conditions = new Conditions { DisplayHz = hz }
        };

        [Fact]
        public void CompareCallsAChangeOnlyOutsideTheNoise()
        {
            // A 2% gain stays inside the noise. With one run per side, the summary also asks for
            // three runs each.
            var small = Bench.Compare(new[] { Run(100) }, new[] { Run(102) });
            Assert.Equal("No measurable difference: every change is within the normal run-to-run variation. " +
                "Based on one run per side; record 3 of each for a firmer result.", small.Summary);

            // 108 against 100 is 8% better on the average and the 1% low, while a stdev rising
            // from 2 to 3 ms counts as worse.
            var c = Bench.Compare(new[] { Run(100) }, new[] { Run(108, stdev: 3) });
            Assert.StartsWith("Better: Average FPS, 1% low. Worse: Frame-time variation (ms). ", c.Summary);

            // Three runs a side spread by 10% make the noise 20%: the same 8% is no longer a change.
            var spread = Bench.Compare(new[] { Run(90), Run(100), Run(110) }, new[] { Run(108), Run(108), Run(108) });
            Assert.Equal("No measurable difference: every change is within the normal run-to-run variation.", spread.Summary);
            // The first delta's noise of 20% matches the 90–110 spread around a mean of 100.
            Assert.Equal(20, spread.Deltas[0].NoisePct, 6);

            // Runs recorded at different display refresh rates are flagged as not comparable
            // instead of being compared.
            var hz = Bench.Compare(new[] { Run(100) }, new[] { Run(150, hz: 240) });
            Assert.False(hz.Comparable);
            Assert.Contains("The refresh rate changed between the runs (144 Hz / 240 Hz).", hz.NotComparable);
            Assert.StartsWith("These runs are not comparable", hz.Summary);
        }
    }
}
