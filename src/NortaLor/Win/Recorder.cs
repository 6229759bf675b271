/*
 * Captures per-frame timing of the running game with a bundled PresentMon executable and, in
 * parallel, samples whole-machine CPU, busiest-core, GPU, RAM and VRAM load once a second. Tool()
 * checks the copy on disk against PresentMonSha256 through Npi.Hash and rewrites it from the
 * embedded stream when it is missing or differs, and Record() calls it before launching anything.
 * Record() starts a timed capture, polls the process each second until it exits, is cancelled or
 * overruns, then passes the CSV it wrote to Bench.ParseCsv. The nested Sampler is built before the
 * process starts, sampled on every poll and disposed once its result has been read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NortaLor.Core;

namespace NortaLor.Win
{
    /// <summary>
    /// Records a game session under PresentMon and samples CPU / GPU / RAM / VRAM while they happen — the
    /// data behind the bench page. PresentMon ships inside the app; it is written out on first use and its
    /// hash checked before it is ever started.
    /// </summary>
    public sealed class Recorder
    {
        /// <summary>
        /// Expected Npi.Hash of the executable; Tool compares against it both before and after
        /// rewriting the file.
        /// </summary>
        public const string PresentMonSha256 = "690533cf5c2591ef571a3037aa4c205c8e75860ef3f56927bf3a98acf7198485";
        readonly string toolDir, workDir;
        /// <summary>
        /// Factory for the embedded copy; a null stream means the build carries no executable and
        /// Tool throws FileNotFoundException.
        /// </summary>
        readonly Func<Stream> bundled;

        public Recorder(string toolDir, string workDir, Func<Stream> bundledPresentMon)
        { this.toolDir = toolDir; this.workDir = workDir; bundled = bundledPresentMon; }

        public string Tool()
        {
            Directory.CreateDirectory(toolDir);
            var path = Path.Combine(toolDir, "PresentMon-2.3.0-x64.exe");
            // A missing file and a file whose hash differs are handled the same way: the embedded
            // copy is written over it.
            if (!File.Exists(path) || Npi.Hash(path) != PresentMonSha256)
            {
                using var s = bundled();
                if (s == null) throw new FileNotFoundException("PresentMon is missing from this build.");
                using var f = File.Create(path);
                s.CopyTo(f);
            }
            // Checked again after writing, so a bad embedded stream is never run; the file is
            // deleted so the next call writes it again.
            if (Npi.Hash(path) != PresentMonSha256)
            {
                try { File.Delete(path); } catch { }
                throw new InvalidOperationException("PresentMon did not pass its checksum, so it was not run.");
            }
            return path;
        }

        public async Task<(FrameData frames, Usage usage)> Record(int seconds, Action<int> progress, CancellationToken stop)
        {
            if (!Detect.FortniteRunning())
                throw new InvalidOperationException("Start Fortnite first, then press Record and switch to the game.");
            var tool = Tool();
            Directory.CreateDirectory(workDir);
            var csv = Path.Combine(workDir, "run-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".csv");
            var args = "--process_name " + Fn.Exe + " --output_file \"" + csv + "\" " +
                       "--timed " + seconds + " --terminate_after_timed --no_console_stats " +
                       "--stop_existing_session --session_name NortaLorBench --terminate_on_proc_exit";
            // Both streams are redirected so that their text can be quoted if the capture produces
            // no file.
            var psi = new ProcessStartInfo(tool, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using var usage = new Sampler();
            using (var p = Process.Start(psi))
            {
                // Both pipes are drained concurrently from the start, so a full output buffer
                // cannot stall the process while the loop waits for it to exit.
                var err = p.StandardError.ReadToEndAsync();
                var outp = p.StandardOutput.ReadToEndAsync();
                var t0 = DateTime.UtcNow;
                // One pass per second: take a usage sample, report elapsed whole seconds, wait.
                // With seconds = 60 the process is killed once more than 90 seconds have gone by,
                // and whatever CSV exists is still parsed.
                while (!p.HasExited)
                {
                    // Cancellation kills the process and throws, so a partly written CSV is never
                    // parsed.
                    if (stop.IsCancellationRequested) { try { p.Kill(); } catch { } throw new OperationCanceledException("Recording stopped."); }
                    usage.Sample();
                    progress?.Invoke((int)(DateTime.UtcNow - t0).TotalSeconds);
                    await Task.Delay(1000).ConfigureAwait(false);
                    if ((DateTime.UtcNow - t0).TotalSeconds > seconds + 30) { try { p.Kill(); } catch { } break; }
                }
                if (!File.Exists(csv))
                    throw new InvalidOperationException("PresentMon recorded nothing" + Msg(err.Result + outp.Result) + ". It needs administrator rights and Fortnite in front.");
            }
            var frames = Bench.ParseCsv(File.ReadLines(csv), Fn.Exe);
            return (frames, usage.Result());
        }

        /// <summary>
        /// Keeps only the last line of the tool's output as a hint. For example, "warn\nAccess
        /// denied\n" becomes " (Access denied)", and empty or null text adds nothing to the
        /// message.
        /// </summary>
        static string Msg(string t) { t = (t ?? "").Trim(); return t == "" ? "" : " (" + t.Split('\n').Last().Trim() + ")"; }

        /// <summary>
        /// Whole-machine CPU/GPU/RAM/VRAM, sampled at a steady beat from when the run starts until PresentMon
        /// is done with Fortnite. GPU load is the sum of the 3D engines' utilisation, capped at 100.
        /// </summary>
        sealed class Sampler : IDisposable
        {
            PerformanceCounter cpu;
            List<PerformanceCounter> cores, gpu;
            PerformanceCounter vram;
            double ramTotal;
            /// <summary>
            /// One list per metric, filled once per Sample call; coreMax holds the busiest logical
            /// processor's load for each beat.
            /// </summary>
            readonly List<double> cpuS = new List<double>(), coreMax = new List<double>(), gpuS = new List<double>(), ram = new List<double>(), vramS = new List<double>();

            public Sampler()
            {
                // Each counter is primed with one NextValue, because a rate counter reports 0
                // until it has two readings to compare. A counter that fails to open stays null
                // and its metric is skipped.
                try { cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total"); cpu.NextValue(); } catch { cpu = null; }
                try
                {
                    cores = new PerformanceCounterCategory("Processor").GetInstanceNames()
                        .Where(n => n != "_Total").Select(n => new PerformanceCounter("Processor", "% Processor Time", n)).ToList();
                    cores.ForEach(c => c.NextValue());
                }
                catch { cores = null; }
                try
                {
                    var cat = new PerformanceCounterCategory("GPU Engine");
                    // Only GPU engine instances whose name contains engtype_3D are kept; the
                    // category is read once, so engines that appear later are not counted.
                    gpu = cat.GetInstanceNames().Where(n => n.Contains("engtype_3D")).Select(n => new PerformanceCounter("GPU Engine", "Utilization Percentage", n)).ToList();
                    gpu.ForEach(g => g.NextValue());
                }
                catch { gpu = null; }
                try
                {
                    var names = new PerformanceCounterCategory("GPU Adapter Memory").GetInstanceNames();
                    // Only the first adapter instance is read for VRAM.
                    if (names.Length > 0) vram = new PerformanceCounter("GPU Adapter Memory", "Dedicated Usage", names[0]);
                }
                catch { vram = null; }
            }

            public void Sample()
            {
                try { if (cpu != null) cpuS.Add(cpu.NextValue()); } catch { }
                try { if (cores != null && cores.Count > 0) coreMax.Add(cores.Max(c => c.NextValue())); } catch { }
                // An engine that fails to read counts as 0 instead of dropping the whole beat. For
                // example, readings of 70 and 45 sum to 115 and are stored as 100.
                try { if (gpu != null && gpu.Count > 0) gpuS.Add(Math.Min(100, gpu.Sum(g => { try { return g.NextValue(); } catch { return 0f; } }))); } catch { }
                // Values from Native.Memory are stored exactly as returned; only the last total is
                // kept.
                try { var m = Native.Memory(); ramTotal = m.Total; ram.Add(m.Used); } catch { }
                // Dedicated usage in bytes divided by 2^30 gives GiB.
                try { if (vram != null) vramS.Add(vram.NextValue() / 1073741824.0); } catch { }
            }

            // Closes every counter the sampler opened once the recording is done.
            public void Dispose() { cpu?.Dispose(); vram?.Dispose(); cores?.ForEach(c => c.Dispose()); gpu?.ForEach(g => g.Dispose()); }

            public Usage Result()
            {
                // Drop the first beat or two: the counters read 0 until they have a second sample to diff.
                double Avg(IEnumerable<double> x) { var l = x.ToList(); return l.Count == 0 ? -1 : l.Average(); }
                // An average is -1 when no samples remain after skipping two. A three-beat run
                // therefore averages a single sample. RAM and VRAM report their peak, or 0 when
                // nothing was read.
                return new Usage
                {
                    CpuAvg = Avg(cpuS.Skip(2)),
                    CpuMaxThread = Avg(coreMax.Skip(2)),
                    GpuAvg = Avg(gpuS.Skip(2)),
                    RamUsedGB = ram.Count > 0 ? ram.Max() : 0,
                    RamTotalGB = ramTotal,
                    VramUsedGB = vramS.Count > 0 ? vramS.Max() : 0
                };
            }
        }
    }
}
