using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace LoopLagLimiter
{
    /// <summary>
    /// The deep profile: times the declared Update, FixedUpdate and LateUpdate of every
    /// MonoBehaviour in every loaded assembly, under "Type.Method". Its patches live under a
    /// Harmony id of their own, so turning it off removes only them.
    /// </summary>
    internal static class Deep
    {
        private static readonly string[] Messages = { "Update", "FixedUpdate", "LateUpdate" };
        private static readonly Dictionary<MethodBase, string> keyOf = new Dictionary<MethodBase, string>();
        private static readonly HashSet<string> split = new HashSet<string>();
        private static Harmony harmony;

        public static bool Enabled { get; private set; }

        public static void Enable()
        {
            if (harmony == null) harmony = new Harmony(Plugin.GUID + ".deep");
            split.Clear();
            foreach (string s in (Plugin.DeepSplitTypes.Value ?? string.Empty).Split(';'))
                if (s.Trim().Length > 0) split.Add(s.Trim());

            HarmonyMethod prefix = new HarmonyMethod(typeof(Deep).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic));
            HarmonyMethod finalizer = new HarmonyMethod(typeof(Deep).GetMethod("Finalizer", BindingFlags.Static | BindingFlags.NonPublic));
            // As in Probes, the span covers other mods' patches on the same method.
            prefix.priority = Priority.First;
            finalizer.priority = Priority.Last;

            int patched = 0;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.IsDynamic) continue;
                Type[] types;
                try { types = a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                catch { continue; }
                foreach (Type t in types)
                {
                    if (t == null || t.ContainsGenericParameters || !t.IsSubclassOf(typeof(MonoBehaviour))) continue;
                    foreach (string name in Messages)
                    {
                        MethodInfo m = AccessTools.DeclaredMethod(t, name, Type.EmptyTypes);
                        if (m == null || m.IsAbstract) continue;
                        // Methods that can't be patched are skipped.
                        try
                        {
                            harmony.Patch(m, prefix: prefix, finalizer: finalizer);
                            keyOf[m] = t.FullName + "." + name;
                            patched++;
                        }
                        catch { }
                    }
                }
            }
            Enabled = true;
            Plugin.Log.LogInfo("Deep profile ON: timing " + patched + " Update/FixedUpdate/LateUpdate methods.");
        }

        public static void Disable()
        {
            harmony.UnpatchAll(harmony.Id);
            keyOf.Clear();
            Enabled = false;
            Plugin.Log.LogInfo("Deep profile OFF: its patches were removed.");
        }

        // 0 = not measured (another thread, or a report is being written).
        static void Prefix(out long __state)
        {
            __state = Plugin.Reporting || Thread.CurrentThread.ManagedThreadId != Plugin.MainThreadId ? 0L : Stopwatch.GetTimestamp();
        }

        static void Finalizer(MethodBase __originalMethod, object __instance, long __state)
        {
            if (__state == 0L) return;
            long ticks = Stopwatch.GetTimestamp() - __state;
            string key;
            if (!keyOf.TryGetValue(__originalMethod, out key)) return;
            // Types named in the split setting are broken down per object.
            if (split.Contains(__originalMethod.DeclaringType.FullName)) key += " [" + Probes.ObjName(__instance) + "]";
            Add(Frame.Current.Deep, key, ticks);
            Add(Frame.Window.Deep, key, ticks);
        }

        private static void Add(Dictionary<string, SrcStat> d, string key, long ticks)
        {
            SrcStat s;
            if (!d.TryGetValue(key, out s)) d[key] = s = new SrcStat();
            s.Calls++;
            s.Ticks += ticks;
        }
    }
}
