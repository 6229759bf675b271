using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace NortaLor.Core
{
    // Benchmarks Fortnite from PresentMon recordings, which hold the frame times the game presented.
    //
    // For every run it computes fair metrics: average FPS, how long 1% and 0.1% of frames took, how badly frame time
    // varies frame to frame (smooth vs stuttering), spikes per minute, and whether the PC was limited by the GPU or by
    // the game / CPU. Two runs can then be compared, and a change is only called a change when it is clearly larger
    // than the run-to-run variation.
    public static class Bench
    {
        /// <summary>
        /// Frames are dropped from the front until their summed time reaches this many seconds, so
        /// the cut falls on the first frame that crosses it, not exactly at three seconds.
        /// </summary>
        public const double WarmupSeconds = 3;
        public const double MinSeconds = 20;     // anything shorter is too noisy to compare
        public const int MinFrames = 1000;

        private static readonly string[] FrameCols = { "FrameTime", "MsBetweenPresents", "msBetweenPresents" };
        private static readonly string[] GpuCols = { "GPUBusy", "MsGPUBusy", "msGPUActive", "MsGPUActive" };
        private static readonly string[] TimeCols = { "CPUStartTime", "TimeInSeconds", "CPUStartQPCTime" };

        /// <summary>
        /// Quotes only toggle the in-field state and are never kept; a doubled quote inside a
        /// quoted field does not survive as a literal quote.
        /// </summary>
        private static List<string> SplitCsv(string line)
        {
            var cols = new List<string>();
            var cur = new StringBuilder();
            bool quoted = false;
            foreach (char c in line)
            {
                if (c == '"') quoted = !quoted;
                else if (c == ',' && !quoted) { cols.Add(cur.ToString()); cur.Clear(); }
                else cur.Append(c);
            }
            cols.Add(cur.ToString());
            return cols;
        }

        // Reads a PresentMon CSV. The format has drifted between PresentMon versions ("FrameTime" vs
        // "MsBetweenPresents", GPU busy coming and going), so columns are matched by name. When a process name is
        // given, only that application's rows are kept.
        public static FrameData ParseCsv(IEnumerable<string> lines, string process = null)
        {
            var data = new FrameData();
            List<string> head = null;
            // Reads head from the enclosing method, so it may only run after the header row has
            // been stored.
            int Find(string[] names)
            {
                foreach (string n in names)
                {
                    // Headers are trimmed and compared without case, and the candidate names are
                    // tried in array order, so an earlier name wins when a file carries several.
                    int i = head.FindIndex(h => string.Equals(h.Trim(), n, StringComparison.OrdinalIgnoreCase));
                    if (i >= 0) return i;
                }
                return -1;
            }
            int frameCol = -1, gpuCol = -1, timeCol = -1, appCol = -1, droppedCol = -1;
            foreach (string raw in lines)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var c = SplitCsv(raw.TrimEnd('\r'));
                // The first non-blank line is always taken as the header, whatever it holds.
                if (head == null)
                {
                    head = c;
                    frameCol   = Find(FrameCols);
                    gpuCol     = Find(GpuCols);
                    timeCol    = Find(TimeCols);
                    appCol     = Find(new[] { "Application" });
                    droppedCol = Find(new[] { "Dropped", "FrameType" });
                    if (frameCol < 0)
                        throw new FormatException("This file has no frame time column (FrameTime / MsBetweenPresents): " +
                            "is it a PresentMon recording?");
                    continue;
                }
                // Rows too short to hold the frame time column are skipped; the other columns are
                // range-checked one by one because they may be missing from a short row.
                if (c.Count <= frameCol) continue;
                // With no Application column the process filter cannot apply, and every row is
                // kept.
                if (process != null && appCol >= 0 && appCol < c.Count &&
                    !string.Equals(c[appCol], process, StringComparison.OrdinalIgnoreCase)) continue;

                // Frames PresentMon flagged as dropped were never shown; counting them would make the run look faster than
                // the screen was, so they are thrown out.
                if (droppedCol >= 0 && droppedCol < c.Count &&
                    head[droppedCol].Equals("Dropped", StringComparison.OrdinalIgnoreCase) &&
                    c[droppedCol].Trim() == "1") continue;

                // A row whose frame time does not parse is skipped entirely, so none of its other
                // columns are recorded.
                if (!double.TryParse(c[frameCol], NumberStyles.Float, CultureInfo.InvariantCulture, out double ft)) continue;
                if (ft <= 0 || ft > 5000) continue;  // a stalled capture, not a frame

                data.FrameMs.Add(ft);
                if (gpuCol >= 0 && gpuCol < c.Count && double.TryParse(c[gpuCol], NumberStyles.Float, CultureInfo.InvariantCulture, out double gb))
                    data.GpuBusyMs.Add(gb);
                // CPUStartTime is divided by 1000 to turn it into seconds (e.g. 12500 becomes
                // 12.5), while the other time columns are stored as read.
                if (timeCol >= 0 && timeCol < c.Count && double.TryParse(c[timeCol], NumberStyles.Float, CultureInfo.InvariantCulture, out double st))
                    data.StartS.Add(head[timeCol].Equals("CPUStartTime", StringComparison.OrdinalIgnoreCase) ? st / 1000.0 : st);
                // The App name comes from the first kept row that has one.
                if (data.App == "" && appCol >= 0 && appCol < c.Count) data.App = c[appCol];
            }
            // When any kept frame lacked a parseable GPU value, the lists would no longer line up
            // by index, so the GPU data is dropped as a whole.
            if (data.GpuBusyMs.Count != data.FrameMs.Count) data.GpuBusyMs.Clear();  // GPU-bound share needs a column for every frame
            return data;
        }

        // Linear interpolation over a sorted list.
        public static double Percentile(List<double> sorted, double p)
        {
            if (sorted.Count == 0) return 0;
            double rank = (sorted.Count - 1) * p / 100.0;
            int lo = (int)Math.Floor(rank), hi = (int)Math.Ceiling(rank);
            return sorted[lo] + (sorted[hi] - sorted[lo]) * (rank - lo);
        }

        /// <summary>
        /// A null Conditions or Usage is replaced with a default instance, so Verdict and Check can
        /// read them without null tests.
        /// </summary>
        public static BenchRun Analyze(FrameData d, Conditions c, Usage u = null, string label = "", double? capFps = null)
        {
            var run = new BenchRun
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 12),
                Label = label, At = DateTime.UtcNow,
                Conditions = c ?? new Conditions(), Usage = u ?? new Usage()
            };

            // First seconds: loading and shader compilation, which says nothing about how the settings feel.
            int skip = 0; double acc = 0;
            while (skip < d.FrameMs.Count && acc < WarmupSeconds * 1000) { acc += d.FrameMs[skip]; skip++; }
            var ft  = d.FrameMs.Skip(skip).ToList();
            // GPU values are only kept when they line up with the frames one to one; an empty list
            // then leaves GpuBoundShare at whatever BenchRun starts it as.
            var gpu = d.GpuBusyMs.Count == d.FrameMs.Count ? d.GpuBusyMs.Skip(skip).ToList() : new List<double>();

            run.Frames  = ft.Count;
            run.Seconds = ft.Sum() / 1000.0;
            // Returns before the lows are computed, which would otherwise divide by a zero
            // percentile.
            if (run.Frames == 0)
            {
                run.Problems.Add("No frames were recorded for Fortnite. Was it running in front?");
                return run;
            }
            run.AvgFps = run.Frames / run.Seconds;

            var sorted = ft.OrderBy(x => x).ToList();
            run.MedianMs = Percentile(sorted, 50);
            run.P99Ms    = Percentile(sorted, 99);
            run.P999Ms   = Percentile(sorted, 99.9);
            // For example, a 99th-percentile frame time of 12.5 ms gives a 1% low of 80 FPS.
            run.Low1     = 1000.0 / run.P99Ms;    // the FPS 99% of the time is above
            run.Low01    = 1000.0 / run.P999Ms;

            double mean = ft.Average();
            // This is the population deviation, dividing by n rather than n - 1.
            run.StdevMs = Math.Sqrt(ft.Sum(x => (x - mean) * (x - mean)) / ft.Count);
            // A spike is any frame over twice the median frame time; with a 10 ms median, that
            // means every frame above 20 ms.
            run.Spikes  = ft.Count(x => x > 2.0 * run.MedianMs);

            if (gpu.Count > 0)
                run.GpuBoundShare = Enumerable.Range(0, ft.Count).Count(i => gpu[i] >= 0.9 * ft[i]) / (double)ft.Count;

            // Only the first of the two length problems is reported, because a run that is too
            // short usually also has too few frames.
            if (run.Seconds < MinSeconds)
                run.Problems.Add("Too short: " + run.Seconds.ToString("0") + " s recorded, at least " + MinSeconds + " s are needed.");
            else if (run.Frames < MinFrames)
                run.Problems.Add("Too few frames (" + run.Frames + "): at least " + MinFrames + " are needed.");
            if (run.Conditions.OnBattery)
                run.Problems.Add("Recorded on battery: laptops slow down on battery, so plug in and record again.");

            run.Verdict = Verdict(run, capFps);
            return run;
        }

        /// <summary>Is this run limited by the GPU, the CPU or the game itself? This tells you which kind of tweak
        /// can help at all.</summary>
        public static BenchVerdict Verdict(BenchRun r, double? capFps)
        {
            var v = new BenchVerdict { AvgFps = r.AvgFps };
            // Within 3% of the cap counts as capped; for a 240 FPS cap that means 232.8 FPS or
            // more.
            if (capFps != null && capFps > 0 && r.AvgFps >= capFps * 0.97)
            {
                v.Limit = Limit.Capped;
                v.Text  = "Your frame cap (" + capFps.Value.ToString("0") + " FPS) is the limit: the PC delivers what you allowed. " +
                          "Raise or remove the cap to see what it can do.";
                return v;
            }
            // A negative share stands for "not measured"; this check must stay ahead of the
            // thresholds, or a negative value would pass the <= 0.30 test and be called
            // CPU-limited.
            if (r.GpuBoundShare < 0)
            {
                v.Limit = Limit.Unknown;
                v.Text  = "PresentMon did not report GPU busy time on this system, so the limit could not be measured.";
                return v;
            }
            if (r.GpuBoundShare >= 0.75)
            {
                v.Limit = Limit.Gpu;
                v.Text  = "GPU-limited (" + Pct(r.GpuBoundShare) + " of frames): lower graphics settings, 3D resolution or " +
                          "Potato builds raise FPS here; CPU or Windows changes help little.";
            }
            else if (r.GpuBoundShare <= 0.30)
            {
                v.Limit = Limit.Cpu;
                v.Text  = "CPU / game-limited (the GPU waited in " + Pct(1 - r.GpuBoundShare) + " of frames): Performance Mode, " +
                          "fewer background apps, the power mode and RAM speed matter here; lower graphics settings help little.";
            }
            else
            {
                v.Limit = Limit.Mixed;
                v.Text  = "Changes between GPU- and CPU-limited (GPU busy in " + Pct(r.GpuBoundShare) + " of frames), " +
                          "typical for busy fights. Both kinds of changes can help a little.";
            }
            // Memory pressure only adds a note; it never changes the limit the text reports.
            if (r.Usage != null && r.Usage.RamTotalGB > 0 && r.Usage.RamUsedGB / r.Usage.RamTotalGB > 0.90)
                v.Text += " Memory was " + Pct(r.Usage.RamUsedGB / r.Usage.RamTotalGB) +
                          " full: close programs or add RAM; this causes stutter.";
            return v;
        }
        static string Pct(double x) { return (x * 100).ToString("0") + "%"; }

        // ---- Comparing two runs ------------------------------------------

        // Things that make a comparison meaningless: different refresh rate (the frame budget changes), different
        // resolution, different map or route. A slower run in a busier scene says nothing about a tweak.
        public static List<string> Check(IList<BenchRun> a, IList<BenchRun> b)
        {
            var problems = new List<string>();
            var all = a.Concat(b).ToList();
            // Problems from individual runs are carried over once each, so a shared warning is not
            // repeated.
            foreach (var r in all) foreach (var p in r.Problems) if (!problems.Contains(p)) problems.Add(p);

            if (all.Select(r => r.Conditions.DisplayHz).Distinct().Count() > 1)
                problems.Add("The refresh rate changed between the runs (" +
                    string.Join(" / ", all.Select(r => r.Conditions.DisplayHz + " Hz").Distinct()) + ").");
            // Runs whose resolution or scene is empty are left out of these checks, so a blank
            // value never conflicts with a filled one.
            if (all.Select(r => r.Conditions.Resolution).Where(x => x != "").Distinct().Count() > 1)
                problems.Add("Fortnite's resolution changed between the runs.");
            if (all.Select(r => r.Conditions.Scene).Where(x => x != "").Distinct().Count() > 1)
                problems.Add("The runs were recorded in different scenes; use the same map and route.");

            double ta = a.Average(r => r.Seconds), tb = b.Average(r => r.Seconds);
            // Flags averages more than 1.5 times apart, for example 40 s against 20 s.
            if (ta > 0 && tb > 0 && Math.Max(ta, tb) / Math.Min(ta, tb) > 1.5)
                problems.Add("The recordings have very different lengths (" + ta.ToString("0") + " s vs " +
                    tb.ToString("0") + " s).");
            return problems;
        }

        // The run-to-run noise, from the runs themselves: a change smaller than this is not a change.
        static double Noise(IList<BenchRun> a, IList<BenchRun> b, Func<BenchRun, double> f, double floor)
        {
            // The coefficient of variation of one side in percent: the sample standard deviation
            // over the mean, times 100. It is 0 for fewer than two runs or for a mean that is not
            // positive.
            Func<IList<BenchRun>, double> one = s =>
            {
                if (s.Count < 2) return 0;
                double m = s.Average(f);
                if (m <= 0) return 0;
                return Math.Sqrt(s.Sum(r => (f(r) - m) * (f(r) - m)) / (s.Count - 1)) / m * 100.0;
            };
            // The noise is double the larger side's variation, and never below the floor; with one
            // run per side that leaves only the floor. Example: a spread of 2% on one side against
            // 4% on the other gives 8%.
            return Math.Max(floor, 2.0 * Math.Max(one(a), one(b)));
        }

        public sealed class Delta
        {
            public string Metric;
            public double Before, After, ChangePct, NoisePct;
            public bool HigherIsBetter;
            public string Verdict;   // Better / Worse / No measurable difference
        }

        public sealed class Comparison
        {
            public List<string> NotComparable = new List<string>();
            public List<Delta> Deltas = new List<Delta>();
            public string Summary = "";
            public bool Comparable { get { return NotComparable.Count == 0; } }
        }

        public static Comparison Compare(IList<BenchRun> before, IList<BenchRun> after)
        {
            var c = new Comparison();
            if (before.Count == 0 || after.Count == 0)
            {
                c.NotComparable.Add("Record a run before and a run after.");
                c.Summary = "Not enough runs.";
                return c;
            }
            c.NotComparable.AddRange(Check(before, after));

            Action<string, Func<BenchRun, double>, bool, double> add = (name, f, higher, floor) =>
            {
                // Each side is averaged across its runs; with no before value, the change is
                // reported as 0.
                double b = before.Average(f), afterv = after.Average(f);
                var d = new Delta
                {
                    Metric = name, Before = b, After = afterv, HigherIsBetter = higher,
                    ChangePct = b == 0 ? 0 : (afterv - b) / b * 100.0,
                    NoisePct  = Noise(before, after, f, floor)
                };
                // A change exactly equal to the noise still counts as no difference.
                if (Math.Abs(d.ChangePct) <= d.NoisePct) d.Verdict = "No measurable difference";
                else d.Verdict = (d.ChangePct > 0) == higher ? "Better" : "Worse";
                c.Deltas.Add(d);
            };
            // Floors are per metric: percentiles and spike counts are noisier than average FPS.
            add("Average FPS",          r => r.AvgFps, true,  3);
            add("1% low",               r => r.Low1,   true,  6);
            add("0.1% low",             r => r.Low01,  true,  10);
            add("Frame-time variation (ms)", r => r.StdevMs, false, 10);
            add("Spikes per minute",    r => r.Seconds > 0 ? r.Spikes / r.Seconds * 60.0 : 0, false, 25);

            // Deltas are computed even when runs are not comparable, but the summary then
            // withholds any verdict.
            if (!c.Comparable) { c.Summary = "These runs are not comparable, so no result is given: " + string.Join(" ", c.NotComparable); return c; }
            var better = c.Deltas.Where(d => d.Verdict == "Better").Select(d => d.Metric).ToList();
            var worse  = c.Deltas.Where(d => d.Verdict == "Worse").Select(d => d.Metric).ToList();
            if (better.Count == 0 && worse.Count == 0)
                c.Summary = "No measurable difference: every change is within the normal run-to-run variation.";
            else
                c.Summary = (better.Count > 0 ? "Better: " + string.Join(", ", better) + ". " : "") +
                            (worse.Count > 0 ? "Worse: " + string.Join(", ", worse) + ". " : "") +
                            "Everything else is within the normal variation.";
            if (before.Count < 2 || after.Count < 2)
                c.Summary += " Based on one run per side; record 3 of each for a firmer result.";
            return c;
        }
    }
}
