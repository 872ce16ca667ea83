using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace LoopLagLimiter
{
    /// <summary>
    /// Gasoline's on-kill explosion (GlobalEventManager.ProcIgniteOnKill) runs inside the death
    /// that triggered it, so chained kills nest it deeper and deeper. Past the configured depth the
    /// call is queued with its arguments and run on a later physics tick as a fresh chain. Host only.
    /// </summary>
    internal static class ChainGuard
    {
        private sealed class Pending { public MethodBase Method; public object[] Args; }
        private static readonly Queue<Pending> queue = new Queue<Pending>();
        private static int depth;          // nesting of the explosion call right now

        public static int Queued { get { return queue.Count; } }

        public static void Install(Harmony h)
        {
            Type gem = TypeFinder.Find("RoR2.GlobalEventManager");
            MethodInfo m = gem == null ? null : gem.GetMethod("ProcIgniteOnKill",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
            // Only a static void method can be queued and replayed without a caller waiting for it.
            if (m == null || m.ReturnType != typeof(void))
            {
                Plugin.Log.LogWarning("Gasoline chain guard skipped: GlobalEventManager.ProcIgniteOnKill not found");
                return;
            }
            try
            {
                h.Patch(m,
                    prefix: new HarmonyMethod(typeof(ChainGuard).GetMethod("ChainPrefix", BindingFlags.Static | BindingFlags.NonPublic)),
                    finalizer: new HarmonyMethod(typeof(ChainGuard).GetMethod("ChainFinalizer", BindingFlags.Static | BindingFlags.NonPublic)));
                Plugin.Log.LogInfo("Gasoline chain guard hooked GlobalEventManager.ProcIgniteOnKill.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Gasoline chain guard: " + e.Message); }
        }

        private static bool ChainPrefix(MethodBase __originalMethod, object[] __args, out bool __state)
        {
            __state = false;
            try
            {
                int max = Plugin.MaxOnKillChainDepth.Value;
                // A call that would nest deeper than the setting is held for the next tick.
                if (max > 0 && depth >= max && Limiter.IsServer())
                {
                    // Arguments are cloned because Harmony may reuse the array after the prefix
                    // returns.
                    queue.Enqueue(new Pending { Method = __originalMethod, Args = (object[])__args.Clone() });
                    Limiter.CountPublic("Gasoline explosion deferred (chain deeper than " + max + ")");
                    return false;
                }
            }
            catch { }
            depth++; __state = true;
            return true;
        }

        // Always balances the depth, even if the explosion threw.
        private static Exception ChainFinalizer(Exception __exception, bool __state)
        {
            if (__state) depth = Math.Max(0, depth - 1);
            return __exception;
        }

        // Runs once per physics tick: the oldest queued explosions, each as a fresh chain (it may
        // queue deeper calls again).
        public static void Drain()
        {
            int max = Plugin.MaxDeferredProcsPerTick.Value;
            for (int i = 0; i < max && queue.Count > 0; i++)
            {
                Pending p = queue.Dequeue();
                try { p.Method.Invoke(null, p.Args); }
                catch (Exception e) { Plugin.Log.LogWarning("Queued Gasoline explosion failed: " + (e.InnerException ?? e).Message); }
            }
        }

        public static void OnSceneChange()
        {
            // The queued arguments refer to the old stage, so they are dropped with it.
            if (queue.Count > 0)
                Plugin.Log.LogInfo(queue.Count + " queued Gasoline explosion(s) were dropped with the stage.");
            queue.Clear();
        }
    }
}
