/*
 * Times calls to a list of engine methods and tags each call with a short label saying what caused
 * it: a source item, object or log source. Install adds the definitions in a fixed order, so each
 * definition's list index is the probe id used by every per-probe array. It then patches each
 * matching method with a Harmony prefix and finalizer. Prefix decides whether a call is measured,
 * nested inside another call of the same probe, cut by a cap, or ignored, and passes that choice
 * to Finalizer as a long: a Stopwatch timestamp, or -1, -2 or -3. Finalizer hands the elapsed
 * ticks to Record, which adds them to both the current-frame and window statistics.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LoopLagLimiter
{
    /// <summary>
    /// Instruments the engine hot paths and attributes their tick cost to a
    /// specific item, buff or source. Any type that the game version does not
    /// have is skipped, and those probes are simply unavailable for that version.
    /// </summary>
    internal static class Probes
    {
        /// <summary>
        /// The per-probe arrays below are sized by this and indexed by probe id, so the number of
        /// definitions must stay at or below it. Install adds 19.
        /// </summary>
        public const int MaxProbes = 24;

        /// <summary>
        /// One probe. Every declared method of the type whose name is in Methods is timed under the
        /// same id.
        /// </summary>
        private sealed class Def
        {
            public string Name;
            public string TypeName;
            public string[] Methods;
            // Invoked before the original method runs; null when the probe has
            // no attribution source of its own.
            public Func<object, object[], string> Attr;
            // Optional per-tick cap, in calls, for void methods only.
            public ConfigEntry<int> Cap;
        }

        /// <summary>
        /// The list index is the probe id. Install fills the list, and the order of the Add calls
        /// fixes the ids.
        /// </summary>
        private static readonly List<Def> defs = new List<Def>();
        /// <summary>
        /// Maps each patched method to its probe id. Several overloads, or differently named
        /// methods, can share one id. Prefix and Finalizer look the id up from __originalMethod.
        /// </summary>
        private static readonly Dictionary<MethodBase, int> probeOf = new Dictionary<MethodBase, int>();

        // Per-probe call stack. Calls nested inside the same probe are
        // attributed to the outer call's source.
        private static readonly int[] depth = new int[MaxProbes];
        /// <summary>
        /// Label of the outermost call in progress for each probe. Finalizer reads it and then
        /// clears it.
        /// </summary>
        private static readonly string[] currentSource = new string[MaxProbes];
        /// <summary>
        /// Calls counted in the current tick, used only by capped probes.
        /// </summary>
        private static readonly int[] tickCount = new int[MaxProbes];
        /// <summary>
        /// True only when every patched method of the probe returns void. It also stays true when
        /// nothing was patched, because Install starts from true.
        /// </summary>
        private static readonly bool[] returnsVoid = new bool[MaxProbes];
        /// <summary>
        /// The frame count and fixed time of the last tick seen. They start at -1 so the first
        /// capped call always resets the counters.
        /// </summary>
        private static int lastTickFrame = -1;
        private static float lastTickFixed = -1f;

        /// <summary>
        /// Gives "?" for an id past the definition count.
        /// </summary>
        public static string NameOf(int i) { return i < defs.Count ? defs[i].Name : "?"; }
        public static int Count { get { return defs.Count; } }

        /// <summary>
        /// Appends a definition. Its position becomes its probe id.
        /// </summary>
        private static void Add(string name, string type, string[] methods,
            Func<object, object[], string> attr = null, ConfigEntry<int> cap = null)
        {
            defs.Add(new Def { Name = name, TypeName = type, Methods = methods, Attr = attr, Cap = cap });
        }

        // ---- install ---------------------------------------------------------

        public static void Install(Harmony h)
        {
            // The first argument is a damage info object. DamageSource reads its attacker and
            // inflictor fields.
            Add("HealthComponent.TakeDamage", "RoR2.HealthComponent",
                new[] { "TakeDamage", "TakeDamageProcess" }, (i, a) => DamageSource(Arg(a, 0)));
            Add("GlobalEventManager.OnHitEnemy", "RoR2.GlobalEventManager",
                new[] { "OnHitEnemy", "ProcessHitEnemy" }, (i, a) => DamageSource(Arg(a, 0)));
            Add("GlobalEventManager.OnHitAll", "RoR2.GlobalEventManager",
                new[] { "OnHitAll", "OnHitAllProcess" }, (i, a) => DamageSource(Arg(a, 0)));
            // No Attr, so the call is timed but its label stays null, and Rec counts only totals.
            Add("GlobalEventManager.OnCharacterDeath", "RoR2.GlobalEventManager",
                new[] { "OnCharacterDeath" });

            // The label is the host GameObject name of the body being recalculated.
            Add("CharacterBody.RecalculateStats", "RoR2.CharacterBody",
                new[] { "RecalculateStats" }, (i, a) => ObjName(i));
            Add("CharacterBody.OnInventoryChanged", "RoR2.CharacterBody",
                new[] { "OnInventoryChanged" }, (i, a) => ObjName(i));

            // The label is the runtime type name of the orb passed in.
            Add("OrbManager.AddOrb", "RoR2.Orbs.OrbManager", new[] { "AddOrb" },
                (i, a) => TypeName(Arg(a, 0)));
            Add("OrbManager.FixedUpdate", "RoR2.Orbs.OrbManager", new[] { "FixedUpdate" });

            Add("ProjectileManager.FireProjectile", "RoR2.Projectile.ProjectileManager",
                new[] { "FireProjectile", "FireProjectileServer" }, (i, a) => ProjectileSource(a));
            Add("BulletAttack.Fire", "RoR2.BulletAttack", new[] { "Fire" },
                (i, a) => ObjName(Member(i, "owner")));
            // Member returns null for a missing or null inflictor, so the attacker is used
            // instead.
            Add("BlastAttack.Fire", "RoR2.BlastAttack", new[] { "Fire" },
                (i, a) => ObjName(Member(i, "inflictor") ?? Member(i, "attacker")));
            Add("OverlapAttack.Fire", "RoR2.OverlapAttack", new[] { "Fire" },
                (i, a) => ObjName(Member(i, "attacker")));

            // The client side: spawning an effect prefab.
            Add("EffectManager.SpawnEffect", "RoR2.EffectManager",
                new[] { "SpawnEffect" }, (i, a) => EffectSource(Arg(a, 0)));

            Add("DotController.InflictDot", "RoR2.DotController", new[] { "InflictDot" });
            Add("PickupDroplet.Create", "RoR2.PickupDropletController",
                new[] { "CreatePickupDroplet" });
            Add("GenericPickup.AttemptGrant", "RoR2.GenericPickupController",
                new[] { "AttemptGrant" });
            Add("CombatDirector.FixedUpdate", "RoR2.CombatDirector",
                new[] { "FixedUpdate" }, (i, a) => ObjName(i));
            Add("CombatDirector.Spawn", "RoR2.CombatDirector",
                new[] { "AttemptSpawnOnTarget", "Spawn" }, (i, a) => ObjName(i));
            // LogSource expects the second argument to be a LogEventArgs and gives "?" otherwise.
            Add("BepInEx log write", "BepInEx.Logging.Logger", new[] { "InternalLogEvent" },
                (i, a) => LogSource(Arg(a, 1)));

            // Prefix and Finalizer are private statics found by name, so renaming either method
            // breaks this lookup.
            HarmonyMethod prefix = new HarmonyMethod(typeof(Probes).GetMethod("Prefix",
                BindingFlags.Static | BindingFlags.NonPublic));
            HarmonyMethod finalizer = new HarmonyMethod(typeof(Probes).GetMethod("Finalizer",
                BindingFlags.Static | BindingFlags.NonPublic));
            // Highest priority for the prefix and lowest for the finalizer, so patches from other
            // mods on the same method run inside the timed span.
            prefix.priority = Priority.First;
            finalizer.priority = Priority.Last;

            int patched = 0;
            for (int d = 0; d < defs.Count; d++)
            {
                Def def = defs[d];
                // A missing type skips the definition, but its id stays taken and Count still
                // includes it.
                Type t = TypeFinder.Find(def.TypeName);
                if (t == null)
                {
                    Plugin.Log.LogWarning("Probe skipped, type not found: " + def.TypeName);
                    continue;
                }
                bool allVoid = true;
                int found = 0;
                // DeclaredOnly excludes inherited methods. Both static and instance methods are
                // searched.
                MethodInfo[] ms = t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
                for (int m = 0; m < ms.Length; m++)
                {
                    MethodInfo mi = ms[m];
                    // Exact, case-sensitive name match against the definition's list.
                    if (Array.IndexOf(def.Methods, mi.Name) < 0) { continue; }
                    // Abstract and open generic methods have no body that can be patched.
                    if (mi.IsAbstract || mi.ContainsGenericParameters) { continue; }
                    try
                    {
                        h.Patch(mi, prefix: prefix, finalizer: finalizer);
                        // The mapping is stored only after Patch succeeds, so a failed hook leaves
                        // no entry.
                        probeOf[mi] = d;
                        // A single overload that returns a value turns the cap off for every
                        // overload of this probe.
                        if (mi.ReturnType != typeof(void)) { allVoid = false; }
                        found++;
                        patched++;
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Could not probe " + def.TypeName + "." + mi.Name + ": " + e.Message);
                    }
                }
                returnsVoid[d] = allVoid;
                if (found == 0)
                {
                    Plugin.Log.LogWarning("Probe skipped, no methods found: " + def.Name);
                }
            }
            Plugin.Log.LogInfo("Probes installed on " + patched + " methods.");
        }

        public static void ResetTickCounters()
        {
            // Clears the counts of all probes, not just one.
            for (int i = 0; i < tickCount.Length; i++) { tickCount[i] = 0; }
        }

        // ---- the patch methods -----------------------------------------------

        // -3 = the call is not measured (probe bug, or skipped before the
        // stopwatch start), so the finalizer must not touch the call depth.
        static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args, out long __state)
        {
            // Set before the try so the out parameter has a value even if PrefixImpl throws before
            // setting it.
            __state = -3L;
            try
            {
                return PrefixImpl(__originalMethod, __instance, __args, ref __state);
            }
            catch
            {
                // Any exception lets the original method run unmeasured. The -3 keeps Finalizer
                // from touching the depth.
                __state = -3L;
                return true;
            }
        }

        /// <summary>
        /// The return value tells Harmony whether the original method runs.
        /// </summary>
        static bool PrefixImpl(MethodBase __originalMethod, object __instance, object[] __args, ref long __state)
        {
            // The report's own work must not be attributed, and only the
            // engine's main thread runs the game.
            if (Plugin.Reporting || Thread.CurrentThread.ManagedThreadId != Plugin.MainThreadId)
            {
                // __state is still -3 here, so Finalizer ignores this call.
                return true;
            }
            int id;
            if (!probeOf.TryGetValue(__originalMethod, out id))
            {
                return true;
            }

            // The depth is above zero only while an outer call of this probe is in progress. For
            // example, if TakeDamage calls TakeDamageProcess, the outer call sets depth to 1. The
            // inner call raises it to 2 with state -1, and its finalizer drops it back to 1. The
            // outer finalizer then records the whole span once.
            if (depth[id] > 0)
            {
                // A probed method called itself again. This frame goes to the
                // same bucket, so its cost is not counted twice.
                depth[id]++;
                __state = -1L;
                return true;
            }

            Def def = defs[id];
            string src = null;
            // With attribution switched off, the label stays null and only the totals grow.
            if (def.Attr != null && Plugin.AttributeSources.Value)
            {
                // A throwing attribution function records the label "?" instead of failing the
                // call.
                try { src = def.Attr(__instance, __args); }
                catch { src = "?"; }
            }

            // Per-tick cap: a method that ran more often than the cap allows this
            // tick is skipped outright. Only methods that return nothing qualify:
            // skipping one of those cannot corrupt a caller.
            if (def.Cap != null && def.Cap.Value > 0 && returnsVoid[id])
            {
                int frame = Time.frameCount;
                float fixedTime = Time.fixedTime;
                // Fixed updates that run within one rendered frame have different fixed times, so
                // each one starts a new tick. The tick fields are shared, so a change resets the
                // counts of every probe.
                if (frame != lastTickFrame || fixedTime != lastTickFixed)
                {
                    lastTickFrame = frame;
                    lastTickFixed = fixedTime;
                    ResetTickCounters();
                }
                // For example, with a cap of 50, calls 1 to 50 run. From call 51 on, each call is
                // skipped with state -2 until the tick changes.
                int n = ++tickCount[id];
                if (n > def.Cap.Value)
                {
                    // A skipped call is recorded with zero ticks and counted under Skipped.
                    Record(id, src, 0, true);
                    __state = -2L;
                    return false;
                }
            }

            // Marks the outer call, so calls nested inside it take the -1 path.
            depth[id] = 1;
            currentSource[id] = src;
            // A raw Stopwatch timestamp. Elapsed ticks are in Stopwatch.Frequency units.
            __state = Stopwatch.GetTimestamp();
            return true;
        }

        /// <summary>
        /// Returns the original exception, so a throwing method still throws after being measured.
        /// </summary>
        static Exception Finalizer(Exception __exception, MethodBase __originalMethod, long __state)
        {
            if (__state == -3L || __state == -2L)
            {
                return __exception;   // not counted (not measured, or cap-skipped)
            }
            int id;
            // __state carries only a timestamp or a marker, not the id, so the id is looked up
            // again.
            if (!probeOf.TryGetValue(__originalMethod, out id))
            {
                return __exception;
            }
            if (__state == -1L)
            {
                depth[id]--;          // a nested probed call: depth-only
                return __exception;
            }
            // Cleared before Record, so a failure while recording cannot leave the probe marked as
            // nested.
            depth[id] = 0;
            try
            {
                // The elapsed time includes nested calls of the same probe and everything the
                // method calls. Errors while recording are swallowed.
                Record(id, currentSource[id], Stopwatch.GetTimestamp() - __state, false);
            }
            catch
            {
            }
            currentSource[id] = null;
            return __exception;
        }

        // ---- recording, called from the game's own ticks ----------------------

        // Record() runs on the engine's main thread, once per measured or
        // cap-skipped call.
        private static void Record(int id, string src, long ticks, bool skipped)
        {
            // The same call is added to both the current-frame and the window statistics.
            Rec(Frame.Current.Probes[id], src, ticks, skipped);
            Rec(Frame.Window.Probes[id], src, ticks, skipped);
        }

        private static void Rec(ProbeStat p, string src, long ticks, bool skipped)
        {
            // Skipped calls add no ticks and no call count.
            if (skipped) { p.Skipped++; }
            else { p.Calls++; p.Ticks += ticks; }
            // Unlabeled calls count only toward the probe totals.
            if (src == null) { return; }

            SrcStat s;
            if (!p.Sources.TryGetValue(src, out s))
            {
                // Past 400 distinct sources, new ones are pooled together.
                if (p.Sources.Count >= 400) { src = "(other)"; }
                if (!p.Sources.TryGetValue(src, out s))
                {
                    s = new SrcStat();
                    p.Sources[src] = s;
                }
            }
            if (skipped) { s.Skipped++; }
            else { s.Calls++; s.Ticks += ticks; }
        }

        // ---- attribution helpers -----------------------------------------------

        private static object Arg(object[] a, int i)
        {
            // Null when the argument array is missing or too short.
            return a != null && a.Length > i ? a[i] : null;
        }

        private static string TypeName(object o)
        {
            return o == null ? "null" : o.GetType().Name;
        }

        // Unity objects: the name of the object or, for a component, of its
        // host GameObject, without the "(Clone)" suffix.
        internal static string ObjName(object o)
        {
            // Null gives "none". Other non-Unity objects give their runtime type name.
            if (o == null) { return "none"; }
            UnityEngine.Object uo = o as UnityEngine.Object;
            if (!ReferenceEquals(uo, null))
            {
                // Unity's bool conversion is false for a destroyed object even when the reference
                // is not null.
                if (!uo) { return "(destroyed)"; }
                Component c = uo as Component;
                // For a component, the label is its host GameObject's name.
                string n = !ReferenceEquals(c, null) ? c.gameObject.name : uo.name;
                return Clean(n);
            }
            return o.GetType().Name;
        }

        internal static string Clean(string n)
        {
            if (n == null) { return "null"; }
            // "(Clone)" is 7 characters, so "Missile(Clone)" becomes "Missile".
            return n.EndsWith("(Clone)", StringComparison.Ordinal) ? n.Substring(0, n.Length - 7) : n;
        }

        private static string DamageSource(object damageInfo)
        {
            if (damageInfo == null) { return "null"; }
            object inflictor = Member(damageInfo, "inflictor");
            object attacker = Member(damageInfo, "attacker");
            string a = ObjName(attacker);
            UnityEngine.Object ui = inflictor as UnityEngine.Object;
            // Only a live Unity inflictor that is not the attacker itself is added. For example,
            // attacker "Body" with inflictor "Bomb(Clone)" gives "Body via Bomb".
            if (!ReferenceEquals(ui, null) && ui && !ReferenceEquals(inflictor, attacker))
            {
                string infName = ObjName(inflictor);
                // An inflictor with the same name as the attacker adds nothing.
                if (infName != a) { return a + " via " + infName; }
            }
            return a;
        }

        // FireProjectile(GameObject prefab, ...) and
        // FireProjectileServer(ProjectileSpawnInfo info): the item is the prefab.
        private static string ProjectileSource(object[] a)
        {
            object o = Arg(a, 0);
            // A GameObject is named directly. Any other object is read through its
            // projectilePrefab member.
            if (o is GameObject) { return ObjName(o); }
            if (o != null) { return ObjName(Member(o, "projectilePrefab")); }
            return "null";
        }

        // EffectManager.SpawnEffect(EffectIndex, EffectData, sendToClients):
        // the effect asset name when the catalog is up to resolve it.
        private static string EffectSource(object first)
        {
            // A GameObject argument is named directly.
            if (first is GameObject) { return ObjName(first); }
            if (first != null)
            {
                try
                {
                    // The catalog lookup is tried only until it fails. After a failure, calls skip
                    // reflection and go straight to the fallback label.
                    if (effectDefGetter == null && !effectLookupFailed)
                    {
                        Type cat = TypeFinder.Find("RoR2.EffectCatalog");
                        effectDefGetter = cat == null ? null : AccessTools.Method(cat, "GetEffectDef");
                        effectLookupFailed = effectDefGetter == null;
                    }
                    if (effectDefGetter != null)
                    {
                        // The first argument is passed as the only argument to GetEffectDef.
                        object def = effectDefGetter.Invoke(null, new[] { first });
                        // Tries prefab first, then prefabName.
                        object prefab = Member(def, "prefab") ?? Member(def, "prefabName");
                        if (prefab != null)
                        {
                            // A string prefab name is used as it stands. An object is named with
                            // ObjName.
                            return prefab is string ? (string)prefab : ObjName(prefab);
                        }
                    }
                }
                catch
                {
                    // Any failure turns off catalog lookups from then on, because nothing in this
                    // class clears the flag.
                    effectLookupFailed = true;
                }
                // Uses the argument's ToString, so an index of 12 gives "EffectIndex 12".
                return "EffectIndex " + first;
            }
            return "null";
        }

        // Attributing log writes to their source is the way to find a mod that
        // logs a lot.
        private static string LogSource(object args)
        {
            LogEventArgs e = args as LogEventArgs;
            if (e == null || e.Source == null) { return "?"; }
            // For example, a source named "Foo" at the Warning level gives "Foo [Warning]".
            return e.Source.SourceName + " [" + e.Level + "]";
        }

        // ---- member getter cache (no lookup per call) -------------------------

        private static readonly Dictionary<Type, Dictionary<string, Func<object, object>>> getters
            = new Dictionary<Type, Dictionary<string, Func<object, object>>>();
        private static MethodInfo effectDefGetter;
        private static bool effectLookupFailed;

        // The value of a field or a non-indexed getter property, or null when the
        // member does not exist or cannot be read. Looked up once per (type, name).
        internal static object Member(object o, string name)
        {
            // A null object gives null without touching the cache.
            if (o == null) { return null; }
            Type t = o.GetType();
            Dictionary<string, Func<object, object>> map;
            // Keyed by the runtime type, so each derived type builds its own map.
            if (!getters.TryGetValue(t, out map))
            {
                map = new Dictionary<string, Func<object, object>>();
                getters[t] = map;
            }
            Func<object, object> get;
            if (!map.TryGetValue(name, out get))
            {
                // Fields are tried before properties. Static members fall through to the next
                // option.
                FieldInfo f = AccessTools.Field(t, name);
                if (f != null && !f.IsStatic)
                {
                    get = d => f.GetValue(d);
                }
                else
                {
                    PropertyInfo p = AccessTools.Property(t, name);
                    // Only readable, non-indexed instance properties qualify.
                    if (p != null && p.GetIndexParameters().Length == 0 && p.CanRead && !p.GetGetMethod(true).IsStatic)
                    {
                        get = d => p.GetValue(d, null);
                    }
                    else
                    {
                        // A missing member is cached as a getter that returns null, so each miss
                        // costs one lookup per type and name.
                        get = d => null;
                    }
                }
                map[name] = get;
            }
            // After the first lookup, each read is one cached delegate call using reflection.
            return get(o);
        }
    }
}
