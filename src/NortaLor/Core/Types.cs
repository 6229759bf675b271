/*
 * Shared vocabulary for the engine: enums that classify steps, results and plans, plus the
 * IPlatform interface through which the engine reads, writes and runs steps on the operating
 * system.
 */
using System;

namespace NortaLor.Core
{
    /// <summary>The section of the program a step belongs to.</summary>
    public enum Area
    {
        Fortnite,
        Graphics,
        Latency,
        Power,
        Background,
        Display,
        Input,
        Network,
        Privacy,
        Maintenance,
        Troubleshooting,
        Appearance
    }

    /// <summary>What a step is expected to improve.</summary>
    [Flags]
    public enum Effect
    {
        None = 0,
        Fps = 1,
        Lows = 2,
        Latency = 4,
        Stutter = 8,
        Resources = 16,
        Appearance = 32,
        Stability = 64,
        Network = 128,
        Privacy = 256,
        Disk = 512
    }

    public enum GameModeKind
    {
        Off,
        Boost,
        Beast
    }

    /// <summary>What the engine needs from the operating system.</summary>
    public interface IPlatform
    {
        Current Read(Step s);
        void Write(Step s, string value);
        string Run(Step s);
    }

    public enum Limit
    {
        Unknown,
        Gpu,
        Cpu,
        Mixed,
        Capped
    }

    public enum Outcome
    {
        Applied,
        AlreadySet,
        Done,
        NotForThisPc,
        Locked,
        Guided,
        CloseFortnite,
        NeedsAdmin,
        Failed,
        Restored,
        NothingToRestore
    }

    /// <summary>
    /// Order matters: State.Has compares with &gt;=, so each plan includes every plan declared
    /// before it, and Updater.Edition maps everything above Free to the same edition.
    /// </summary>
    public enum Plan
    {
        Free,
        Premium,
        Ultimate,
        Pro
    }

    /// <summary>
    /// Mirrors most Outcome values, but describes what a step would do before it runs, so it has
    /// Optional and WillApply instead of results such as Failed.
    /// </summary>
    public enum PlanState
    {
        WillApply,
        AlreadySet,
        Optional,
        NotForThisPc,
        Locked,
        Guided,
        CloseFortnite,
        NeedsAdmin
    }

    public enum Risk
    {
        Low,
        Medium,
        High
    }

    public enum StepKind
    {
        Registry,
        Power,
        PowerOverlay,
        Ini,
        Nvidia,
        RefreshRate,
        DxGlobal,
        Spi,
        Action,
        PowerPlan,
        Startup,
        Service,
        Task,
        Bcd
    }
}
