using System;
using System.Collections.Generic;
using System.Linq;

namespace NortaLor.Core
{
    /// <summary>The plans of the mode pages: which catalog entries a mode takes, and what happens to each on this
    /// PC. Engine.ApplyMode runs the items that will apply.</summary>
    public static class Modes
    {
        /// <summary>0 Delay: every entry that lowers latency (no V-Sync queue, one queued frame, full refresh rate,
        /// power and USB saving off).</summary>
        public static ModePlan PlanZeroDelay(SystemProfile pc, Plan plan, Engine engine) =>
            Build("zero-delay", "0 Delay", "The lowest input latency settings can give on this PC: no V-Sync queue, one queued frame, full refresh rate, power and USB saving off.",
                Catalog.All.Where(o => o.Effects.HasFlag(Effect.Latency)), pc, plan, engine,
                "In Fortnite, turn NVIDIA Reflex (On + Boost) or AMD Anti-Lag on: it keeps the render queue empty while you play.");

        /// <summary>Max FPS: GPU work (Fortnite and graphics entries, then the suggested Potato level) for a GPU-limited
        /// PC, the work next to the game (background and power entries) for a CPU-limited one, both when the limit
        /// is unclear. The last benchmark decides; without one, the hardware.</summary>
        public static ModePlan PlanMaxFps(SystemProfile pc, Plan plan, Engine engine, BenchVerdict last)
        {
            var limit = last?.Limit ?? Guess(pc);
            bool gpu = limit != Limit.Cpu, cpu = limit != Limit.Gpu;
            // The Potato level goes last: it writes keys of the Fortnite entries, which would otherwise come back
            // AlreadySet and be left out of the run that Restore previous undoes.
            var opts = Catalog.All.Where(o =>
                gpu && (o.Area == Area.Fortnite || o.Area == Area.Graphics) && o.Effects.HasFlag(Effect.Fps) ||
                cpu && (o.Area == Area.Background || o.Area == Area.Power) && (o.Effects & (Effect.Fps | Effect.Lows | Effect.Resources)) != 0)
                .Concat(new[] { Potato.Get(Potato.Suggest(pc, last)) });
            string why = limit == Limit.Gpu ? "your GPU limits Fortnite, so these lower the GPU's work."
                : limit == Limit.Cpu ? "your CPU limits Fortnite, so these lower the work next to the game."
                : "these lower both the GPU's work and the work next to the game.";
            return Build("max-fps", "Max FPS", (last != null ? "Planned from your last benchmark: " : "Planned from your hardware (no benchmark yet): ") + why,
                opts, pc, plan, engine,
                limit == Limit.Gpu ? "The GPU is the limit: 3D resolution and the Potato levels change FPS the most; Windows settings barely do."
                : limit == Limit.Cpu ? "The CPU is the limit: graphics settings barely change FPS. Performance Mode, fewer apps next to Fortnite and fast dual-channel memory help most."
                : null);
        }

        /// <summary>Advanced Performance: the Pro entries.</summary>
        public static ModePlan PlanAdvanced(SystemProfile pc, Plan plan, Engine engine) =>
            Build("advanced", "Advanced Performance", "The Pro options: driver, power and background settings for experienced players. The optional ones are worth measuring with the A/B test.",
                Catalog.All.Where(o => o.Plan == Plan.Pro), pc, plan, engine,
                "Measure each optional change with the A/B test in Pro Tools: some help only on some PCs.");

        /// <summary>The hardware advice of the Home page: the hardware check's Fix findings, so the two never
        /// disagree.</summary>
        public static void Advice(SystemProfile pc, List<string> advice) =>
            advice.AddRange(HardwareCheck.Run(pc).Where(f => f.Level == HardwareCheck.Level.Fix).Select(f => f.Text));

        /// <summary>Without a benchmark: integrated graphics or a GPU with 4 GB or less is taken as the limit, else
        /// a CPU with four cores or fewer; anything else stays unknown and gets both kinds of entries.</summary>
        static Limit Guess(SystemProfile pc) =>
            pc.MainGpu != null && (pc.MainGpu.Integrated || pc.MainGpu.VramMB <= 4096) ? Limit.Gpu
            : pc.Cores > 0 && pc.Cores <= 4 ? Limit.Cpu : Limit.Unknown;

        static ModePlan Build(string mode, string title, string summary, IEnumerable<Optimization> opts,
            SystemProfile pc, Plan plan, Engine engine, string note)
        {
            var mp = new ModePlan { Mode = mode, Title = title, Summary = summary };
            // No one-time jobs: Restore previous must be able to put back everything a mode did. From each
            // exclusive group only one entry, the first that fits this PC, since applying one undoes the other.
            foreach (var o in opts.Where(o => !o.IsOneTime).GroupBy(o => o.Exclusive ?? o.Id)
                         .Select(g => g.FirstOrDefault(o => o.NotFor(pc) == null) ?? g.First()))
                mp.Items.Add(Item(o, pc, plan, engine));
            if (note != null) mp.Notes.Add(note);
            Advice(pc, mp.Notes);
            return mp;
        }

        /// <summary>The engine's own checks decide the state, in the engine's order; what passes them is already
        /// set, optional (its Conditional says to measure it) or applied.</summary>
        static PlanItem Item(Optimization o, SystemProfile pc, Plan plan, Engine engine)
        {
            var blocked = Engine.Blocked(o, pc, plan, out var why);
            // PlanState names its blocked states after the engine's outcomes.
            if (blocked != null) return new PlanItem { Opt = o, State = (PlanState)Enum.Parse(typeof(PlanState), blocked.Value.ToString()), Reason = why };
            if (engine.IsInPlace(o, pc)) return new PlanItem { Opt = o, State = PlanState.AlreadySet };
            return (o.Conditional ?? "").IndexOf("measure", StringComparison.OrdinalIgnoreCase) >= 0
                ? new PlanItem { Opt = o, State = PlanState.Optional, Reason = o.Conditional }
                : new PlanItem { Opt = o, State = PlanState.WillApply };
        }
    }
}
