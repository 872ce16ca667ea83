using System.Collections.Generic;
using System.Diagnostics;

namespace LoopLagLimiter
{
    /// <summary>Accumulated time for one probe, by caller source (decode with Ticks.Ms).</summary>
    internal sealed class SrcStat { public int Calls; public long Ticks; public int Skipped; }

    /// <summary>Accumulated time for one probe: total plus a breakdown by caller method.</summary>
    internal sealed class ProbeStat
    {
        /// <summary>
        /// Calls, Ticks and Skipped are totals across every source; Sources splits them by caller.
        /// </summary>
        public int Calls;
        public long Ticks;
        public int Skipped;
        public readonly Dictionary<string, SrcStat> Sources = new Dictionary<string, SrcStat>();

        public void Clear()
        {
            Calls = 0; Ticks = 0; Skipped = 0;
            // The dictionary is cleared only when it is non-empty, so an already-empty window
            // skips the call.
            if (Sources.Count > 0) Sources.Clear();
        }
    }

    /// <summary>Everything measured about one window of frames.</summary>
    internal sealed class FrameStats
    {
        public double FrameMs;
        public double WorstFrameMs;
        public int Frames;
        public int FixedSteps;
        public int UnityErrors;
        /// <summary>
        /// Index 0, 1 and 2 hold the collection counts for GC generations 0, 1 and 2.
        /// </summary>
        public readonly int[] GcDelta = new int[3];             // gen 0/1/2 collections this window
        public readonly Dictionary<string, int> ErrorKinds = new Dictionary<string, int>();
        /// <summary>
        /// There are a fixed 24 probe slots, all created in the constructor, so indexing never hits
        /// null.
        /// </summary>
        public readonly ProbeStat[] Probes = new ProbeStat[LoopLagLimiter.Probes.MaxProbes];
        // Detail rows that do not fit the coarse probe table above.
        public readonly Dictionary<string, SrcStat> Deep = new Dictionary<string, SrcStat>();

        public FrameStats()
        {
            for (int i = 0; i < Probes.Length; i++) Probes[i] = new ProbeStat();
        }

        /// <summary>
        /// Every slot is reset in place rather than replaced, so references to Probes and the
        /// dictionaries stay valid.
        /// </summary>
        public void Clear()
        {
            FrameMs = 0; WorstFrameMs = 0; Frames = 0; FixedSteps = 0; UnityErrors = 0;
            for (int i = 0; i < 3; i++) GcDelta[i] = 0;
            if (ErrorKinds.Count > 0) ErrorKinds.Clear();
            for (int i = 0; i < Probes.Length; i++) Probes[i].Clear();
            if (Deep.Count > 0) Deep.Clear();
        }
    }

    /// <summary>The window currently collecting versus the last completed window.</summary>
    internal static class Frame
    {
        /// <summary>
        /// Current keeps collecting frames while Window holds the last finished window for display.
        /// </summary>
        public static FrameStats Current = new FrameStats();
        public static FrameStats Window = new FrameStats();
    }

    internal static class Ticks
    {
        /// <summary>Convert accumulated Stopwatch ticks to milliseconds.</summary>
        public static double Ms(long t) => t * 1000.0 / Stopwatch.Frequency;
    }
}
