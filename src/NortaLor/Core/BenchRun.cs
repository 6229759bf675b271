using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace NortaLor.Core {

  // A benchmark run on THIS PC, used to compare optimizations on the same PC. Results depend on the PC, the settings and the scene: do not compare with other PCs.
  [DataContract]
  public sealed class BenchVerdict {
    /// <summary>
    /// Order values fix the element order in the serialized data.
    /// </summary>
    [DataMember(Order = 1)] public Limit Limit;
    [DataMember(Order = 2)] public double AvgFps;
    [DataMember(Order = 3)] public string Text = "";      // the short verdict text
  }

  [DataContract]
  public sealed class Usage {
    /// <summary>
    /// All members share Order 1; within the same order the serializer sorts them by name.
    /// </summary>
    [DataMember(Order = 1)] public double CpuAvg;         // whole PC CPU, percent
    [DataMember(Order = 1)] public double CpuMaxThread;   // the busiest core, percent
    [DataMember(Order = 1)] public double GpuAvg;
    [DataMember(Order = 1)] public double RamUsedGB, RamTotalGB;
    [DataMember(Order = 1)] public double VramUsedGB;
    [DataMember(Order = 1)] public double CpuTempC, GpuTempC;
  }

  // What the run was like. A comparison only counts between runs with the same conditions.
  [DataContract]
  public sealed class Conditions {
    [DataMember(Order = 1)] public int DisplayHz;         // refresh rate set in Windows, in Hz
    [DataMember(Order = 2)] public bool OnBattery;        // a run on battery is slower
    [DataMember(Order = 3)] public string Resolution = "";
    [DataMember(Order = 4)] public string FrameCap = "";
    [DataMember(Order = 5)] public string Scene = "";
    /// <summary>
    /// Defaults to the Fortnite client so a run that does not set Process still names what was
    /// measured.
    /// </summary>
    [DataMember(Order = 6)] public string Process = Fn.Exe;  // which program was measured
    [DataMember(Order = 7)] public string PowerMode = "";      // Windows power plan during the run
    // The data-contract serializer skips field initializers, so a stored part without some members gets the same defaults here.
    [OnDeserializing] void Defaults(StreamingContext c) { Resolution = FrameCap = Scene = PowerMode = ""; Process = Fn.Exe; }
  }

  [DataContract]
  public sealed class BenchRun {
    /// <summary>
    /// Id and Label share Order 1, so they are written alphabetically.
    /// </summary>
    [DataMember(Order = 1)] public string Id;
    [DataMember(Order = 1)] public string Label;          // what was being compared, e.g. "before" / "after Mouse optimization"
    [DataMember(Order = 2)] public DateTime At;
    [DataMember(Order = 3)] public double Seconds;
    [DataMember(Order = 4)] public int Frames;
    [DataMember(Order = 5)] public double AvgFps, Low1, Low01, MedianMs, StdevMs, P99Ms, P999Ms;
    [DataMember(Order = 6)] public int Spikes;
    /// <summary>
    /// Stays at -1 unless set, so a stored run without GPU data keeps that meaning.
    /// </summary>
    [DataMember(Order = 7)] public double GpuBoundShare = -1;   // share of frames where the GPU was busier than the CPU (-1 = PC did not report GPU load)
    /// <summary>
    /// Nested records start non-null, so stored runs without these parts still read as empty
    /// objects.
    /// </summary>
    [DataMember(Order = 8)] public Usage Usage = new Usage();
    [DataMember(Order = 9)] public Conditions Conditions = new Conditions();
    [DataMember(Order = 10)] public BenchVerdict Verdict = new BenchVerdict();
    [DataMember(Order = 11)] public List<string> Problems = new List<string>();
    [DataMember(Order = 12)] public string Group;   // runs with the same Group were measured in one session
    /// <summary>
    /// Not a DataMember: it is computed from Problems on every read and never stored.
    /// </summary>
    public bool Usable { get { return Problems.Count == 0; } }   // a run with problems keeps its numbers, but never becomes a comparison
    // The data-contract serializer skips field initializers, so a stored run without some parts gets the same defaults here.
    [OnDeserializing] void Defaults(StreamingContext c) { GpuBoundShare = -1; Usage = new Usage(); Conditions = new Conditions(); Verdict = new BenchVerdict(); Problems = new List<string>(); }
  }

  public sealed class FrameData {
    public List<double> FrameMs = new List<double>();       // shown-frame times, one per sample, ms
    /// <summary>
    /// A 0 here means no reading for that sample, not an idle GPU.
    /// </summary>
    public List<double> GpuBusyMs = new List<double>();     // GPU busy time per sample, ms (0 = not reported / not measured)
    public List<double> StartS = new List<double>();        // seconds since capture start
    public string App = "";
  }
}
