/*
 * Builds a plain-text diagnostics report from a FrameStats snapshot, covering either one frame or
 * a window of frames. Build writes a header, then script timings from the deep profile, probe
 * timings with their top sources, Unity error counts and session-wide suppression and limit
 * counters, and finally a live census of what exists in the scene. The census resolves game types
 * by name at runtime through TypeFinder and reads their members by reflection through
 * Probes.Member. A type that cannot be resolved is reported as "(type not found)" rather than
 * stopping the report, and each census list is trimmed to its largest groups.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace LoopLagLimiter {
    internal static class ReportBuilder {
        public static string Build(FrameStats s, string title, bool isWindow) {
            StringBuilder b = new StringBuilder();
            b.AppendLine("==================== LoopLagLimiter diagnostics " + Plugin.VERSION + " ====================");
            b.AppendLine(title);
            b.AppendLine(string.Format("Real time {0:yyyy-MM-dd HH:mm:ss}, frame #{1}, game time {2:0.0}s",
                DateTime.Now, Time.frameCount, Time.time));
            if (isWindow) {
                // Window mode reports the average per frame, guarded so that zero frames gives 0
                // instead of a division by zero; for example, 120 frames totalling 2400 ms print
                // as avg 20.0 ms/frame.
                b.AppendLine(string.Format("Window: {0} frames, {1:0} ms total, avg {2:0.0} ms/frame, worst {3:0} ms, {4} physics ticks",
                    s.Frames, s.FrameMs, s.Frames > 0 ? s.FrameMs / s.Frames : 0, s.WorstFrameMs, s.FixedSteps));
            } else {
                // Single-frame mode reads three GC generation deltas, so s.GcDelta needs at least
                // three entries here. The heap figure is bytes divided by 1048576 (for example,
                // 524288000 bytes prints as 500 MB), and passing false means no collection is
                // forced just to measure it.
                b.AppendLine(string.Format("Frame time {0:0} ms, physics ticks this frame {1}, GC collections gen0/1/2: {2}/{3}/{4}, heap {5:0} MB",
                    s.FrameMs, s.FixedSteps, s.GcDelta[0], s.GcDelta[1], s.GcDelta[2], GC.GetTotalMemory(false) / 1048576.0));
            }
            // Percentages are against s.FrameMs: the window total or the single frame.
            double frame = s.FrameMs;

            if (s.Deep.Count > 0) {
                // Covered time is the sum over all deep entries, not just the 25 printed. For
                // example, 30 ms covered out of a 40 ms frame prints 75% with 10 ms remaining.
                // Math.Max clamps the remainder to 0 when covered time exceeds frame time, and a
                // zero frame time prints 0% instead of dividing.
                long covered = s.Deep.Values.Sum(x => x.Ticks);
                double coveredMs = Ticks.Ms(covered);
                b.AppendLine();
                b.AppendLine(string.Format("-- Deep profile: script Update/FixedUpdate/LateUpdate total {0:0} ms ({1:0}% of frame time). Remaining {2:0} ms is engine work (physics, rendering, GC, loading) or coroutines.",
                    coveredMs, frame > 0 ? coveredMs * 100 / frame : 0, Math.Max(0, frame - coveredMs)));
                foreach (KeyValuePair<string, SrcStat> kv in s.Deep.OrderByDescending(x => x.Value.Ticks).Take(25))
                    b.AppendLine(string.Format("  {0,9:0.0} ms {1,8} calls  {2}", Ticks.Ms(kv.Value.Ticks), kv.Value.Calls, kv.Key));
            } else if (!Deep.Enabled) {
                b.AppendLine("(Deep profile is off. Press F10 before reproducing to also see which component's Update is slow.)");
            }

            b.AppendLine();
            b.AppendLine("-- Probes (inclusive times; probes nest, so do not add them up):");
            // Keeps only probe indices with calls or throttled skips, largest time first, so a
            // probe that was only throttled still gets a row at 0 ms. This indexes s.Probes up to
            // Probes.Count, so the snapshot array must be at least that long.
            List<int> rows = Enumerable.Range(0, Probes.Count).Where(i => s.Probes[i].Calls > 0 || s.Probes[i].Skipped > 0)
                .OrderByDescending(i => s.Probes[i].Ticks).ToList();
            if (rows.Count == 0) b.AppendLine("  (no probe activity)");
            foreach (int i in rows) {
                ProbeStat p = s.Probes[i];
                b.AppendLine(string.Format("  {0,9:0.0} ms {1,8} calls{2}  {3}", Ticks.Ms(p.Ticks), p.Calls,
                    p.Skipped > 0 ? " (" + p.Skipped + " throttled)" : "", Probes.NameOf(i)));
                // Up to six sources per probe are listed, with ties on time broken by call count.
                foreach (KeyValuePair<string, SrcStat> kv in p.Sources.OrderByDescending(x => x.Value.Ticks).ThenByDescending(x => x.Value.Calls).Take(6))
                    b.AppendLine(string.Format("      {0,9:0.0} ms {1,8}x{2}  {3}", Ticks.Ms(kv.Value.Ticks), kv.Value.Calls,
                        kv.Value.Skipped > 0 ? " (" + kv.Value.Skipped + " throttled)" : "", kv.Key));
            }

            if (s.UnityErrors > 0) {
                b.AppendLine();
                b.AppendLine("-- Unity errors/exceptions logged: " + s.UnityErrors);
                foreach (KeyValuePair<string, int> kv in s.ErrorKinds.OrderByDescending(x => x.Value).Take(8))
                    b.AppendLine(string.Format("  {0,6}x  {1}", kv.Value, kv.Key));
            }
            // Fixes.Counts and Limiter.Counts are read directly rather than from the snapshot, so
            // they cover the whole session, not the frame or window being reported.
            if (Fixes.Counts.Count > 0)
                b.AppendLine("-- Exceptions suppressed by LoopLagLimiter this session: " + string.Join(", ", Fixes.Counts.Select(kv => kv.Key + " x" + kv.Value).ToArray()));
            if (Limiter.Counts.Count > 0) {
                b.AppendLine("-- Limits applied this session:");
                foreach (KeyValuePair<string, int> kv in Limiter.Counts.OrderByDescending(x => x.Value).Take(12))
                    b.AppendLine(string.Format("  {0,8}x  {1}", kv.Value, kv.Key));
            }

            b.AppendLine();
            b.AppendLine("-- What exists right now:");
            // If any census step throws, the remaining census steps are skipped, but the report is
            // still completed and returned with the error message in place.
            try { Census(b); } catch (Exception e) { b.AppendLine("  census failed: " + e.Message); }
            b.AppendLine("=====================================================================");
            return b.ToString();
        }

        // Live census of the objects that currently exist in the game.
        private static void Census(StringBuilder sb) {
            // Only character bodies get the per-team breakdown; the other types get just totals
            // and name groups.
            CountByName(sb, "RoR2.CharacterBody", "Character bodies", true);
            CountByName(sb, "RoR2.Projectile.ProjectileController", "Projectiles", false);
            CountByName(sb, "RoR2.GenericPickupController", "Item pickups on the ground", false);
            CountByName(sb, "RoR2.PickupDropletController", "Pickup droplets in the air", false);
            CountByName(sb, "RoR2.EffectComponent", "Active effects (VFX)", false);
            CountByName(sb, "RoR2.DotController", "DoT controllers", false);
            CountByName(sb, "RoR2.Deployable", "Deployables (turrets, drones, minions)", false);
            Orbs(sb);
            Physics(sb);
            Directors(sb);
            Inspect(sb);
        }

        /// <summary>
        /// Returns null when the type name cannot be resolved and an empty array when it resolves
        /// but has no live instances, letting callers tell "(type not found)" apart from a count of
        /// 0.
        /// </summary>
        private static Object[] Find(string typeName) {
            Type t = TypeFinder.Find(typeName);
            return t != null ? Object.FindObjectsOfType(t) : null;
        }

        private static void CountByName(StringBuilder sb, string typeName, string label, bool teams) {
            Object[] a = Find(typeName);
            if (a == null) { sb.AppendLine("  " + label + ": (type not found)"); return; }
            sb.Append(string.Format("  {0}: {1}", label, a.Length));
            if (a.Length == 0) { sb.AppendLine(); return; }
            if (teams) {
                // Team is read as teamComponent.teamIndex through reflection, and a null result is
                // grouped under "?".
                IEnumerable<string> byTeam = a.GroupBy(o => Convert.ToString(Probes.Member(Probes.Member(o, "teamComponent"), "teamIndex") ?? "?"))
                    .Select(g => g.Key + " " + g.Count());
                sb.Append("  (by team: " + string.Join(", ", byTeam.ToArray()) + ")");
            }
            sb.AppendLine();
            // Objects are grouped by Probes.ObjName, and the eight most common names are listed.
            foreach (IGrouping<string, Object> g in a.GroupBy(Probes.ObjName).OrderByDescending(g => g.Count()).Take(8))
                sb.AppendLine(string.Format("      {0,6}  {1}", g.Count(), g.Key));
        }

        // Orbs in flight, per OrbManager list, by orb type and with how many have lost their target.
        private static void Orbs(StringBuilder sb) {
            Type t = TypeFinder.Find("RoR2.Orbs.OrbManager");
            if (t == null) return;
            // The instance may be a field or a property and may not be public.
            object inst = null;
            // The static field is tried first; the property is consulted only when no such field
            // exists or it holds null.
            FieldInfo fInst = t.GetField("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (fInst != null) inst = fInst.GetValue(null);
            if (inst == null) {
                PropertyInfo pInst = t.GetProperty("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (pInst != null) inst = pInst.GetValue(null, null);
            }
            if (inst == null) { sb.AppendLine("  Orbs: (no OrbManager)"); return; }
            // Every instance field holding an ICollection is treated as an orb list and reported
            // separately; fields that are not collections are skipped.
            foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)) {
                ICollection c = f.GetValue(inst) as ICollection;
                if (c == null) continue;
                sb.AppendLine("  Orbs in OrbManager." + f.Name + ": " + c.Count);
                if (c.Count == 0) continue;
                Dictionary<string, int> byType = new Dictionary<string, int>();
                int dead = 0;
                foreach (object o in c) {
                    // Null entries are tallied under "null" instead of throwing on GetType.
                    Plugin.Inc(byType, o == null ? "null" : o.GetType().Name);
                    try {
                        UnityEngine.Object target = Probes.Member(o, "target") as UnityEngine.Object;
                        // ReferenceEquals catches a true null, while the Unity bool conversion
                        // catches a destroyed object. A target that is not a UnityEngine.Object
                        // also becomes null through the as cast and is counted as dead.
                        if (ReferenceEquals(target, null) || !target) dead++;
                    } catch { }
                }
                if (dead > 0) sb.AppendLine("      (" + dead + " of these have no target or a destroyed target)");
                foreach (KeyValuePair<string, int> kv in byType.OrderByDescending(x => x.Value).Take(8))
                    sb.AppendLine(string.Format("      {0,6}  {1}", kv.Value, kv.Key));
            }
        }

        // Rigidbodies (with how many are awake) and colliders that exist right now.
        private static void Physics(StringBuilder sb) {
            Object[] bodies = Find("UnityEngine.Rigidbody");
            if (bodies != null) {
                // IsSleeping is looked up by reflection; if it is not found, the awake count stays
                // 0 rather than being skipped.
                MethodInfo isSleeping = AccessTools.Method(TypeFinder.Find("UnityEngine.Rigidbody"), "IsSleeping");
                int awake = 0;
                if (isSleeping != null)
                    foreach (Object o in bodies) { try { if (!(bool)isSleeping.Invoke(o, null)) awake++; } catch { } }
                sb.AppendLine(string.Format("  Rigidbodies: {0} ({1} awake)", bodies.Length, awake));
                foreach (IGrouping<string, Object> g in bodies.GroupBy(Probes.ObjName).OrderByDescending(g => g.Count()).Take(5))
                    sb.AppendLine(string.Format("      {0,6}  {1}", g.Count(), g.Key));
                // The same grouping is recomputed, and only the two largest name groups get the
                // detailed breakdown from Describe.
                foreach (IGrouping<string, Object> g in bodies.GroupBy(Probes.ObjName).OrderByDescending(g => g.Count()).Take(2))
                    Describe(sb, g.Key, g.Cast<Component>().ToList());
            }
            Object[] cols = Find("UnityEngine.Collider");
            // Colliders are only counted, not grouped.
            if (cols != null) sb.AppendLine("  Colliders: " + cols.Length);
        }

        // What one of the over-represented objects actually is: which components are on it
        // and which scene and parent it stands under, with how many per group.
        private static void Describe(StringBuilder sb, string name, List<Component> items) {
            if (items.Count == 0) return;
            sb.AppendLine("    About '" + name + "' (" + items.Count + "):");
            try {
                Component sample = items[0];
                // The component list comes from the first item only, as a sample of the group.
                Component[] comps = sample.GetComponents(typeof(Component));
                sb.AppendLine("      components: " + string.Join(", ",
                    (comps ?? new Component[0]).Select(c => object.ReferenceEquals(c, null) ? "null" : c.GetType().Name).ToArray()));
            } catch (Exception e) { sb.AppendLine("      components: ? " + e.Message); }
            try {
                // Scene lookups that throw are grouped under "?" so that one bad item does not
                // lose the whole line.
                IEnumerable<string> byScene = items.GroupBy(c => { try { Scene sc = c.gameObject.scene; return sc.name ?? "?"; } catch { return "?"; } })
                    .Select(g => "'" + g.Key + "' " + g.Count());
                sb.AppendLine("      scene: " + string.Join(", ", byScene.ToArray()));
                IEnumerable<string> byParent = items.GroupBy(c => {
                        // Parents are shown as transform paths, so items re-created under the same
                        // subtree collapse into one group; the five most common groups are kept.
                        try { Transform t = c.transform.parent; return object.ReferenceEquals(t, null) ? "(no parent)" : Path(t); } catch { return "?"; }
                    }).OrderByDescending(g => g.Count()).Take(5)
                    .Select(g => g.Count() + " under " + g.Key);
                sb.AppendLine("      parents: " + string.Join("; ", byParent.ToArray()));
                // This uses activeSelf, so objects that are hidden only because an ancestor is
                // inactive are not counted here.
                int off = items.Count(c => { try { return !c.gameObject.activeSelf; } catch { return false; } });
                if (off > 0) sb.AppendLine("      inactive: " + off);
            } catch (Exception e) { sb.AppendLine("      ? " + e.Message); }
        }

        // Path string of a transform, from the scene root down, so a group of objects can be
        // recognized as one re-created subtree instead of a loose set of names.
        private static string Path(Transform t) {
            List<string> parts = new List<string>();
            // The loop walks at most six levels upward, inserting at the front so the result reads
            // from the root down. For example, an object with eight ancestors yields "..."
            // followed by the six nearest names.
            for (int i = 0; i < 6 && !object.ReferenceEquals(t, null); t = t.parent, i++) parts.Insert(0, Probes.Clean(t.gameObject.name));
            if (!object.ReferenceEquals(t, null)) parts.Insert(0, "...");
            return string.Join("/", parts.ToArray());
        }

        // For every configured type: how many there are, which names they go under and, where they have one, the root object they sit in.
        private static void Inspect(StringBuilder sb) {
            // The config value is a semicolon-separated list of type names. A null value is
            // treated as empty, and blank entries are skipped after trimming.
            foreach (string typeName in (Plugin.InspectTypes.Value ?? "").Split(';')) {
                string one = typeName.Trim();
                if (one.Length == 0) continue;
                Object[] a = Find(one);
                if (a == null) { sb.AppendLine("  " + one + ": (type not found)"); continue; }
                sb.AppendLine(string.Format("  {0} components: {1}", one, a.Length));
                foreach (IGrouping<string, Object> g in a.GroupBy(Probes.ObjName).OrderByDescending(g => g.Count()).Take(8)) {
                    string where = string.Empty;
                    try {
                        // If the object is not a Component, sample is null and the exception is
                        // swallowed, leaving the root note empty. For a top-level object, root is
                        // its own transform, so no root note is added.
                        Component sample = g.First() as Component;
                        Transform root = sample.transform.root;
                        if (!object.ReferenceEquals(root, null) && !ReferenceEquals(root, sample.transform)) where = "  (root: " + Probes.Clean(root.gameObject.name) + ")";
                    } catch { }
                    sb.AppendLine(string.Format("      {0,6}  {1}{2}", g.Count(), g.Key, where));
                }
            }
        }

        /// <summary>
        /// Unlike CountByName, this prints nothing at all when the type is missing or has no
        /// instances.
        /// </summary>
        private static void Directors(StringBuilder sb) {
            Object[] dirs = Find("RoR2.CombatDirector");
            if (dirs == null || dirs.Length == 0) return;
            sb.AppendLine("  Combat directors: " + dirs.Length);
            // Directors are ranked by monsterCredit, with a missing value treated as 0.0. The top
            // six are listed, and a disabled Behaviour is marked as such.
            foreach (Object d in dirs.OrderByDescending(x => Convert.ToDouble(Probes.Member(x, "monsterCredit") ?? 0.0)).Take(6)) {
                Behaviour b = d as Behaviour;
                sb.AppendLine(string.Format("      credits {0,12:0.0}  {1}{2}",
                    Convert.ToDouble(Probes.Member(d, "monsterCredit") ?? 0.0), Probes.ObjName(d), !ReferenceEquals(b, null) && !b.enabled ? " (disabled)" : ""));
            }
        }
    }
}
