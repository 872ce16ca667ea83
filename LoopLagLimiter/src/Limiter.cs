/*
 * Applies runtime limits to the game through Harmony patches: it caps radial forces, orbs, camp
 * director credits, money, shop prices and projectile fires. Install must run first. It looks up
 * the game's types and members by name and keeps them in static fields, and the patch methods read
 * those fields later. Shared static dictionaries hold the live objects per prefab, the orb counts
 * and the fires made this tick; OnSceneChange clears them. Counts records every intervention under
 * its message text. Patch bodies catch their own exceptions, log them once through OnceError, and
 * in most cases let the original game method run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LoopLagLimiter
{
    // Every guard resolves the game's types by name at install time and
    // re-checks its config switch on each call.
    internal static class Limiter
    {
        /// <summary>
        /// NetworkServer.active, read by IsServer; it stays null when the networking type is not
        /// found, and IsServer then treats the process as the server.
        /// </summary>
        static PropertyInfo serverActive;
        /// <summary>
        /// NetworkServer.Destroy(GameObject), used by Kill to remove networked objects.
        /// </summary>
        static MethodInfo serverDestroy;
        /// <summary>
        /// Kill looks up this component type to decide whether an object is networked.
        /// </summary>
        static Type netIdentityType;
        /// <summary>
        /// Every list-typed instance field of the orb manager. It stays null when the manager type
        /// is missing, and OrbAllowed and OrbManagerPrefix then do nothing.
        /// </summary>
        static FieldInfo[] orbLists;
        /// <summary>
        /// Counts the manager's fixed updates; the dead-target sweep runs only on every fifth one.
        /// </summary>
        static int orbSweepTick;

        /// <summary>
        /// CombatDirector.monsterCredit; the director prefix is patched only when this is a float
        /// field.
        /// </summary>
        static FieldInfo creditField;

        public static void Install(Harmony h)
        {
            // If these lookups fail, IsServer returns true and Kill falls back to Object.Destroy,
            // so the guards still run in single-player setups.
            var ns = TypeFinder.Find("UnityEngine.Networking.NetworkServer");
            if (ns != null)
            {
                serverActive = AccessTools.Property(ns, "active");
                serverDestroy = AccessTools.Method(ns, "Destroy", new[] { typeof(GameObject) });
            }
            netIdentityType = TypeFinder.Find("UnityEngine.Networking.NetworkIdentity");

            // 1. Radial forces: live free-standing radial-force objects are
            //    capped per prefab; the surplus is the oldest ones.
            PatchFirst(h, "RoR2.RadialForce", new[] { "Start", "OnEnable", "Awake" }, null, "RadialForcePostfix");

            // 2. Orbs: live orbs are counted per type, and orbs whose target
            //    object was destroyed are dropped from the manager's lists.
            var orbManager = TypeFinder.Find("RoR2.Orbs.OrbManager");
            if (orbManager != null)
            {
                // Every instance field of the manager that holds a list.
                var lists = new List<FieldInfo>();
                // A field qualifies by being assignable to IList, whatever its element type; both
                // the recount and the dead-target sweep walk every qualifying field.
                foreach (var f in orbManager.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    if (typeof(IList).IsAssignableFrom(f.FieldType))
                        lists.Add(f);
                orbLists = lists.ToArray();
                // As a prefix, the recount and the sweep run before the manager's own FixedUpdate
                // body on each tick.
                PatchFirst(h, "RoR2.Orbs.OrbManager", new[] { "FixedUpdate" }, "OrbManagerPrefix", null);
            }

            // 3. Credit runaway: monster credits of camp directors (and,
            //    when enabled, the Halcyon tier-change wave director) are
            //    capped at the configured value (0 = no cap).
            var cd = TypeFinder.Find("RoR2.CombatDirector");
            if (cd != null)
            {
                creditField = AccessTools.Field(cd, "monsterCredit");
                // The type test matters because DirectorPrefix unboxes the value as float; any
                // other field type would throw on every director update.
                if (creditField != null && creditField.FieldType == typeof(float))
                    PatchFirst(h, "RoR2.CombatDirector", new[] { "FixedUpdate" }, "DirectorPrefix", null);
                else
                    Plugin.Log.LogWarning("Camp credit cap skipped: CombatDirector.monsterCredit not found");
            }

            // 4. Money past int.MaxValue: a gain that would push the counter
            //    past int.MaxValue is refused and the counter is set to
            //    int.MaxValue (RoR2.CharacterMaster.GiveMoney(uint)).
            var master = TypeFinder.Find("RoR2.CharacterMaster");
            // The lookup asks for the exact (uint) signature, so other GiveMoney overloads are
            // left unpatched.
            var giveMoney = master == null ? null : master.GetMethod(
                "GiveMoney",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null, new[] { typeof(uint) }, null);
            if (giveMoney != null)
            {
                try
                {
                    // The prefix is private and static, hence the Static | NonPublic lookup. A
                    // failed patch is logged and Install moves on to the next guard.
                    h.Patch(giveMoney, prefix: new HarmonyMethod(typeof(Limiter)
                        .GetMethod("GiveMoneyPrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                    Plugin.Log.LogInfo("Money overflow guard hooked CharacterMaster.GiveMoney.");
                }
                catch (Exception e) { Plugin.Log.LogWarning("Money overflow guard: " + e.Message); }
            }
            else Plugin.Log.LogWarning("Money overflow guard skipped: CharacterMaster.GiveMoney(uint) not found");

            // 5. Direct writes of the money property are clamped by a setter
            //    prefix. The periodic sweep backstops any other write path.
            var setMoney = master == null ? null : master.GetMethod(
                "set_money",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null, new[] { typeof(uint) }, null);
            if (setMoney != null)
            {
                try
                {
                    h.Patch(setMoney, prefix: new HarmonyMethod(typeof(Limiter)
                        .GetMethod("MoneySetterPrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                    Plugin.Log.LogInfo("Money overflow guard hooked CharacterMaster.money setter.");
                }
                catch (Exception e) { Plugin.Log.LogWarning("Money setter guard: " + e.Message); }
            }

            // 6. Negative shop prices: a purchase cost that wrapped negative
            //    is clamped to int.MaxValue, both where it is produced
            //    (Run.GetDifficultyScaledCost) and where it is assigned
            //    (PurchaseInteraction.set_Networkcost, set_cost, SetCost).
            int priceHooks = 0;
            // A single HarmonyMethod is reused for every matching GetDifficultyScaledCost
            // overload.
            var guardPost = new HarmonyMethod(typeof(Limiter).GetMethod(
                "ScaledCostPostfix", BindingFlags.Static | BindingFlags.NonPublic));
            var run = TypeFinder.Find("RoR2.Run");
            if (run != null)
            {
                var any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
                    | BindingFlags.Static | BindingFlags.DeclaredOnly;
                // DeclaredOnly limits the search to Run's own methods. Every non-generic overload
                // that returns int is patched, so priceHooks can rise by more than one here.
                foreach (var m in run.GetMethods(any))
                {
                    if (m.Name != "GetDifficultyScaledCost" || m.ReturnType != typeof(int)
                        || m.ContainsGenericParameters) continue;
                    try
                    {
                        h.Patch(m, postfix: guardPost);
                        priceHooks++;
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("Price guard: " + e.Message); }
                }
            }
            var costPrefix = new HarmonyMethod(typeof(Limiter).GetMethod(
                "CostSetterPrefix", BindingFlags.Static | BindingFlags.NonPublic));
            var pi = TypeFinder.Find("RoR2.PurchaseInteraction");
            if (pi != null)
            {
                var any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                foreach (var name in new[] { "set_Networkcost", "set_cost", "SetCost" })
                {
                    // Each name is looked up with a single int parameter. Names that are absent
                    // are skipped without a log line; only the final total is reported.
                    var m = pi.GetMethod(name, any, null, new[] { typeof(int) }, null);
                    if (m == null) continue;
                    try
                    {
                        h.Patch(m, prefix: costPrefix);
                        priceHooks++;
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("Price guard: " + e.Message); }
                }
            }
            // The total counts both cost producers and cost setters, so the warning appears only
            // when none of them could be hooked.
            if (priceHooks > 0)
                Plugin.Log.LogInfo("Price overflow guard hooked " + priceHooks + " method(s).");
            else Plugin.Log.LogWarning("Price overflow guard skipped: no cost methods found");

            // 7. Projectiles: every projectile is tracked while alive, and
            //    firing is refused once the configured per-tick, per-prefab
            //    or total caps are reached.
            PatchFirst(h, "RoR2.Projectile.ProjectileController", new[] { "Start", "Awake" }, null, "ProjectileStartPostfix");
            var firePrefix = new HarmonyMethod(typeof(Limiter).GetMethod(
                "FirePrefix", BindingFlags.Static | BindingFlags.NonPublic));
            // High priority puts this prefix ahead of lower-priority prefixes on the same fire
            // methods.
            firePrefix.priority = Priority.High;
            foreach (var m in ProjectileFireMethods())
            {
                try { h.Patch(m, prefix: firePrefix); }
                catch (Exception e) { Plugin.Log.LogWarning("Projectile cap: " + e.Message); }
            }
        }

        // Every void, non-generic overload of
        // ProjectileManager.FireProjectileServer. Falls back to any void
        // FireProjectile when the server variant is missing.
        internal static List<MethodInfo> ProjectileFireMethods()
        {
            // Two passes: FireProjectileServer overloads are preferred, and FireProjectile
            // overloads are collected only when the first pass found none.
            var found = new List<MethodInfo>();
            var manager = TypeFinder.Find("RoR2.Projectile.ProjectileManager");
            if (manager == null) return found;
            var all = manager.GetMethods(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
                | BindingFlags.Static | BindingFlags.DeclaredOnly);
            foreach (var m in all)
                if (m.Name == "FireProjectileServer" && m.ReturnType == typeof(void)
                    && !m.ContainsGenericParameters)
                    found.Add(m);
            if (found.Count == 0)
                foreach (var m in all)
                    if (m.Name == "FireProjectile" && m.ReturnType == typeof(void)
                        && !m.ContainsGenericParameters)
                        found.Add(m);
            return found;
        }

        /// <summary>
        /// Public wrappers that let other classes reach the private Count and Kill.
        /// </summary>
        internal static void CountPublic(string key) { Count(key); }
        internal static void KillPublic(GameObject go) { Kill(go); }
        /// <summary>
        /// Reads a master's money through the resolved accessor. It returns false, with money left
        /// at 0, when master is null, no accessor could be resolved, or the read throws.
        /// </summary>
        internal static bool TryGetMoney(object master, out uint money)
        {
            money = 0;
            // The first call decides the accessor, using this master's runtime type; later calls
            // reuse it whatever type they pass.
            if (master == null || !ResolveMoney(master.GetType())) return false;
            try { money = getMoney(master); return true; }
            catch { return false; }
        }

        /// <summary>
        /// Hooks only the first name in the list that exists on the type as a parameterless
        /// declared method. For example, with Start, OnEnable and Awake, if Start exists only Start
        /// is patched.
        /// </summary>
        static void PatchFirst(Harmony h, string typeName, string[] names,
            string prefix, string postfix)
        {
            var t = TypeFinder.Find(typeName);
            if (t == null) { Plugin.Log.LogWarning("Limiter skipped, type not found: " + typeName); return; }
            foreach (var name in names)
            {
                // DeclaredMethod with Type.EmptyTypes ignores inherited methods and any overload
                // that takes parameters.
                var m = AccessTools.DeclaredMethod(t, name, Type.EmptyTypes);
                if (m == null) continue;
                try
                {
                    h.Patch(m,
                        prefix: prefix == null ? null : new HarmonyMethod(typeof(Limiter)
                            .GetMethod(prefix, BindingFlags.Static | BindingFlags.NonPublic)),
                        postfix: postfix == null ? null : new HarmonyMethod(typeof(Limiter)
                            .GetMethod(postfix, BindingFlags.Static | BindingFlags.NonPublic)));
                    Plugin.Log.LogInfo("Limiter hooked " + typeName + "." + name);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Limiter could not hook " + typeName + "." + name + ": " + e.Message); }
                // The loop returns after the first attempt, whether or not it succeeded, so later
                // names are never tried once one exists.
                return;
            }
            Plugin.Log.LogWarning("Limiter skipped, no hookable method on " + typeName);
        }

        /// <summary>
        /// Keyed by message text, which usually includes the object name, so each prefab or
        /// director gets its own tally. OnSceneChange does not clear it.
        /// </summary>
        public static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();

        static void Count(string key)
        {
            int n;
            Counts.TryGetValue(key, out n);
            // TryGetValue leaves n at 0 for a new key, so the first count stores 1.
            Counts[key] = n + 1;
        }

        // ------------------------------------------------------------------
        // 3. Director credit caps (director lag, server only)
        // ------------------------------------------------------------------
        static void DirectorPrefix(Component __instance)
        {
            try
            {
                // The credit check runs only on the server and only after Install resolved the
                // field.
                if (creditField == null || ReferenceEquals(__instance, null) || !IsServer()) return;
                var credit = (float)creditField.GetValue(__instance);
                var cap = Plugin.MaxCampDirectorCredits.Value;
                // A cap of zero or below disables the check. With a cap of 5000, a credit of 4000
                // is left alone, while a credit of 12000 goes on to the name tests.
                if (cap <= 0 || credit <= cap) return;
                var name = __instance.gameObject.name ?? string.Empty;
                bool halcyon = Plugin.CapHalcyonWaveDirector.Value
                    && name.StartsWith("Activation and Tier Change Wave", StringComparison.OrdinalIgnoreCase);
                bool camp = halcyon;
                if (!halcyon)
                    foreach (var prefix in (Plugin.CampDirectorNames.Value ?? string.Empty).Split(';'))
                        if (prefix.Trim().Length > 0 && name.StartsWith(prefix.Trim(), StringComparison.OrdinalIgnoreCase))
                        { camp = true; break; }
                if (!camp) return;
                // The credit is replaced by the cap, not reduced by the excess, so the director
                // goes on from exactly the cap.
                creditField.SetValue(__instance, cap);
                Count("Camp director credits capped (" + name + ")");
                Plugin.Log.LogInfo(string.Format(
                    "LoopLagLimiter capped '{0}' monster credits from {1:0} to {2:0}.", name, credit, cap));
            }
            catch (Exception e) { OnceError("Camp credit cap", e); }
        }

        // ------------------------------------------------------------------
        // 4/5/6. Money and price overflow (server only)
        //   Money gains are stopped once the counter would pass
        //   int.MaxValue; the setter prefix clamps direct writes past it;
        //   negative purchase costs are clamped at the production paths
        //   (ScaledCostPostfix, CostSetterPrefix).
        // ------------------------------------------------------------------
        static PropertyInfo masterList;
        /// <summary>
        /// MoneySweep does its work only when this counter reaches a multiple of ten.
        /// </summary>
        static int moneySweepTick;
        static int inFlightTotal;
        // Accessors resolved once.
        static Func<object, uint> getMoney;
        static Action<object, uint> setMoney;
        /// <summary>
        /// Set before resolution is tried, so a type without a money member is probed only once. A
        /// null getMoney then turns off every money guard for the session.
        /// </summary>
        static bool moneyResolved;

        static bool ResolveMoney(Type t)
        {
            if (moneyResolved) return getMoney != null;
            moneyResolved = true;
            var prop = AccessTools.Property(t, "money");
            // The property is preferred only when it is a readable and writable uint. Writes
            // through it pass through the patched setter, but the values written here never exceed
            // int.MaxValue, so the setter prefix leaves them alone.
            if (prop != null && prop.PropertyType == typeof(uint) && prop.CanRead && prop.CanWrite)
            {
                getMoney = obj => (uint)prop.GetValue(obj, null);
                setMoney = (obj, v) => prop.SetValue(obj, v, null);
            }
            else
            {
                // Fall back to the backing field.
                var f = AccessTools.Field(t, "_money") ?? AccessTools.Field(t, "money");
                if (f != null && f.FieldType == typeof(uint))
                {
                    getMoney = obj => (uint)f.GetValue(obj);
                    setMoney = (obj, v) => f.SetValue(obj, v);
                }
            }
            // Logged once, because resolution happens only once.
            Plugin.Log.LogInfo(getMoney != null
                ? "Money guard: using CharacterMaster money (" + (prop != null ? "property" : "field") + ")."
                : "Money guard: CharacterMaster money (uint) not found; guard disabled.");
            return getMoney != null;
        }

        /// <summary>
        /// Returning false skips the original GiveMoney. Any early exit or exception returns true,
        /// so the game's own logic runs whenever the guard cannot decide.
        /// </summary>
        static bool GiveMoneyPrefix(object __instance, uint __0)
        {
            try
            {
                if (!Plugin.PreventMoneyOverflow.Value || __instance == null
                    || !ResolveMoney(__instance.GetType())) return true;
                var before = getMoney(__instance);
                // Widening to ulong keeps the sum from wrapping around in uint. For example,
                // 2,000,000,000 plus 100,000,000 is at most 2,147,483,647 and is allowed, while
                // 2,000,000,000 plus 200,000,000 goes past it.
                if (before + (ulong)__0 <= int.MaxValue) return true;
                // A counter below the limit is raised to exactly int.MaxValue. A counter already
                // at or above it is left as it is here, and the setter prefix and the sweep handle
                // values above it.
                if (before < int.MaxValue) setMoney(__instance, int.MaxValue);
                Count("Money gain stopped at the maximum (overflow prevented)");
                // The refused gain is never applied in part; apart from the raise to int.MaxValue,
                // the master's money stays the same.
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Through ref, the prefix rewrites the value the setter receives. For example,
        /// 3,000,000,000 becomes 2,147,483,647, and values at or below int.MaxValue pass unchanged.
        /// </summary>
        static void MoneySetterPrefix(ref uint __0)
        {
            if (__0 > int.MaxValue && Plugin.PreventMoneyOverflow.Value)
            {
                __0 = int.MaxValue;
                Count("Money clamped to the maximum (setter)");
            }
        }

        /// <summary>
        /// Rewrites the returned cost. Zero and positive costs pass, and any negative cost, such as
        /// -5, is returned as 2,147,483,647.
        /// </summary>
        static void ScaledCostPostfix(ref int __result)
        {
            if (__result < 0 && Plugin.PreventPriceOverflow.Value)
            {
                __result = int.MaxValue;
                Count("Price overflow fixed (scaled cost)");
            }
        }

        /// <summary>
        /// The same clamp as ScaledCostPostfix, applied to the argument before the cost is stored.
        /// </summary>
        static void CostSetterPrefix(ref int __0)
        {
            if (__0 < 0 && Plugin.PreventPriceOverflow.Value)
            {
                __0 = int.MaxValue;
                Count("Price overflow fixed (cost set)");
            }
        }

        // Backstop: on every tenth call, clamp any master whose money
        // escaped every other check.
        internal static void MoneySweep()
        {
            // The switch is checked before the tick counter, so while the guard is off no ticks
            // are counted.
            if (!Plugin.PreventMoneyOverflow.Value) return;
            // The tick advances before the server check, so on a client every tenth call still
            // reaches the check and then returns.
            if (++moneySweepTick % 10 != 0) return;
            if (!IsServer()) return;
            try
            {
                // The instance list is resolved lazily. While it cannot be found, masterList stays
                // null and the lookup is retried on the next tenth call.
                if (masterList == null)
                {
                    var mt = TypeFinder.Find("RoR2.CharacterMaster");
                    if (mt == null || !ResolveMoney(mt)) return;
                    masterList = mt.GetProperty("readOnlyInstancesList",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (masterList == null) return;
                }
                // readOnlyInstancesList is read as a static property and walked as a plain
                // IEnumerable, with no element type assumed.
                var masters = masterList.GetValue(null, null) as IEnumerable;
                if (masters == null) return;
                foreach (var master in masters)
                {
                    if (master == null) continue;
                    // getMoney is set here, because masterList is assigned only after ResolveMoney
                    // has succeeded.
                    if (getMoney(master) > int.MaxValue)
                    {
                        setMoney(master, int.MaxValue);
                        Count("Money clamped to the maximum (backstop)");
                    }
                }
            }
            catch (Exception e) { OnceError("Money sweep", e); }
        }

        // ------------------------------------------------------------------
        // 2. Orb accumulation (weapon lag, server only)
        // ------------------------------------------------------------------
        static readonly Dictionary<Type, int> orbCounts = new Dictionary<Type, int>();
        /// <summary>
        /// A per-list tally that is cleared and reused for each list, so a recount creates no new
        /// dictionaries.
        /// </summary>
        static readonly Dictionary<Type, int> orbScratch = new Dictionary<Type, int>();

        // Gates orb creation per type: the count only grows by adding, so
        // the gate holds between recounts. The manager's lists are recounted
        // on each of its fixed updates, taking the highest count any one
        // list holds for a type.
        internal static bool OrbAllowed(Type t)
        {
            var limit = Plugin.MaxAliveOrbsPerType.Value;
            // Without the manager's lists (limit hooks not installed) nothing recounts, so the
            // count would only grow; no cap applies then.
            if (limit <= 0 || t == null || orbLists == null) return true;
            int c;
            orbCounts.TryGetValue(t, out c);
            // With a limit of 50 and 50 already counted, the orb is refused. A refusal does not
            // raise the count.
            if (c >= limit) { Count("Orb not created, cap reached (" + t.Name + ")"); return false; }
            // Each allowed creation raises the count, so several creations between two recounts
            // all count against the limit.
            orbCounts[t] = c + 1;
            return true;
        }

        /// <summary>
        /// For each type it keeps the largest count found in any single list, not the sum. If list
        /// A holds 3 orbs of type X and list B holds 5, X counts as 5.
        /// </summary>
        static void RecountOrbs(object manager)
        {
            // Clearing first drops types that are no longer present, so their count starts again
            // from zero.
            orbCounts.Clear();
            foreach (var f in orbLists)
            {
                // Fields that hold null, or an object that is not an IList, are skipped.
                var list = f.GetValue(manager) as IList;
                if (list == null) continue;
                orbScratch.Clear();
                for (var i = 0; i < list.Count; i++)
                {
                    var orb = list[i];
                    if (orb == null) continue;
                    var t = orb.GetType();
                    int c;
                    orbScratch.TryGetValue(t, out c);
                    orbScratch[t] = c + 1;
                }
                foreach (var kv in orbScratch)
                {
                    int before;
                    orbCounts.TryGetValue(kv.Key, out before);
                    if (kv.Value > before) orbCounts[kv.Key] = kv.Value;
                }
            }
        }

        static void OrbManagerPrefix(object __instance)
        {
            if (orbLists == null || __instance == null) return;
            // The recount runs only while the cap is on. A recount error is logged once, and the
            // dead-target sweep still goes ahead.
            try { if (Plugin.MaxAliveOrbsPerType.Value > 0) RecountOrbs(__instance); }
            catch (Exception e) { OnceError("Orb count", e); }
            if (!Plugin.DropDeadTargetOrbs.Value) return;
            if (++orbSweepTick % 5 != 0) return;
            try
            {
                foreach (var f in orbLists)
                {
                    var list = f.GetValue(__instance) as IList;
                    if (list == null) continue;
                    // Walking backwards keeps RemoveAt from shifting entries that have not been
                    // visited yet.
                    for (var i = list.Count - 1; i >= 0; i--)
                    {
                        var orb = list[i];
                        if (orb == null) continue;
                        // Probes.Member reads the orb's target member; the result is used only if
                        // it is a UnityEngine.Object.
                        var target = Probes.Member(orb, "target") as Object;
                        // An orb with no target reference, or a target that is not a
                        // UnityEngine.Object, is kept. Unity's bool conversion is false for a
                        // destroyed object, so only a reference that exists but has been destroyed
                        // leads to removal.
                        if (ReferenceEquals(target, null) || target) continue;
                        list.RemoveAt(i);
                        Count("Orb dropped, target gone (" + orb.GetType().Name + ")");
                    }
                }
            }
            catch (Exception e) { OnceError("Orb sweep", e); }
        }

        // ------------------------------------------------------------------
        // Removal of surplus objects: networked objects are destroyed through
        // NetworkServer.Destroy, everything else through Object.Destroy.
        // ------------------------------------------------------------------
        static void Kill(GameObject go)
        {
            // ReferenceEquals catches a true null, and the bool conversion catches an object Unity
            // has already destroyed.
            if (ReferenceEquals(go, null) || !go) return;
            bool networked = false;
            if (netIdentityType != null)
            {
                var id = go.GetComponent(netIdentityType);
                networked = !ReferenceEquals(id, null) && id;
            }
            // When NetworkServer.Destroy could not be resolved, networked objects also go through
            // Object.Destroy.
            if (networked && serverDestroy != null)
                serverDestroy.Invoke(null, new object[] { go });
            else
                Object.Destroy(go);
        }

        /// <summary>
        /// Returns true when NetworkServer.active is unknown or cannot be read, so the guards act
        /// by default.
        /// </summary>
        internal static bool IsServer()
        {
            try { return serverActive == null || (bool)serverActive.GetValue(null, null); }
            catch { return true; }
        }

        // One FIFO of live objects per radial-force prefab. Destroyed entries
        // are dropped first; past the configured cap the oldest are removed.
        static readonly Dictionary<string, LinkedList<GameObject>> forces
            = new Dictionary<string, LinkedList<GameObject>>();

        /// <summary>
        /// Runs after whichever parameterless lifecycle method PatchFirst hooked on the
        /// radial-force type.
        /// </summary>
        static void RadialForcePostfix(Component __instance)
        {
            try
            {
                if (!IsServer() || ReferenceEquals(__instance, null) || !__instance) return;
                var go = __instance.gameObject;
                // Radial forces on child objects or on characters, masters and similar objects are
                // never tracked or capped.
                if (!IsFreeStandingEffect(go)) return;

                // The key is the name after Probes.Clean, so all instances whose cleaned names
                // match share one FIFO.
                var key = Probes.Clean(go.name);
                LinkedList<GameObject> list;
                if (!forces.TryGetValue(key, out list))
                    forces[key] = list = new LinkedList<GameObject>();

                // A destroyed object is dropped from the FIFO without
                // trying to destroy it again.
                for (var n = list.First; n != null;)
                {
                    var next = n.Next;
                    // Unity's bool conversion is false for a destroyed object, so destroyed
                    // entries are removed without calling Kill on them.
                    if (!n.Value) list.Remove(n);
                    n = next;
                }
                // A second call for an object already queued, for example after it is re-enabled,
                // does not add a duplicate or move it to the back.
                if (list.Contains(go)) return;
                list.AddLast(go);

                var cap = Plugin.MaxRadialForcesPerPrefab.Value;
                // With the cap off, objects are still queued, but none are ever removed.
                if (cap <= 0) return;

                // With a cap of 3, adding a fourth live object removes and kills the oldest,
                // leaving 3 that include the new one.
                while (list.Count > cap)
                {
                    var old = list.First.Value;
                    list.RemoveFirst();
                    Kill(old);
                    Count("RadialForce removed (" + key + ")");
                }
            }
            catch (Exception e) { OnceError("RadialForce cap", e); }
        }

        // Types that mark an object as belonging to the living game - a body,
        // master, health component, deployable or team component means the
        // object is not a free-standing effect. Resolved once.
        static readonly string[] livingTypes = {
            "RoR2.CharacterBody", "RoR2.CharacterMaster", "RoR2.HealthComponent",
            "RoR2.Deployable", "RoR2.TeamComponent" };
        /// <summary>
        /// Filled on the first call and never refreshed; names that do not resolve are left out of
        /// the array.
        /// </summary>
        static Type[] livingTypeCache;

        static Type[] LivingTypes()
        {
            if (livingTypeCache == null)
            {
                var list = new List<Type>();
                foreach (var n in livingTypes)
                {
                    var t = TypeFinder.Find(n);
                    if (t != null) list.Add(t);
                }
                livingTypeCache = list.ToArray();
            }
            return livingTypeCache;
        }

        // A root object carrying none of the living-game components.
        internal static bool IsFreeStandingEffect(GameObject go)
        {
            if (ReferenceEquals(go, null) || !go) return false;

            var t = go.transform;
            // An object with a parent is not a root object, so it does not count as free-standing.
            if (!ReferenceEquals(t, null) && !ReferenceEquals(t.parent, null)) return false;

            foreach (var type in LivingTypes())
            {
                var c = go.GetComponent(type);
                // Components that exist but have been destroyed do not mark the object as living.
                if (!ReferenceEquals(c, null) && c) return false;
            }
            return true;
        }


        // Resolved once per prefab: does it put a game character into the
        // world? Components of clones, summons, minions or masters count;
        // the name test is the second check. Never reject when in doubt.
        internal static bool SpawnsAllies(GameObject prefab, string key)
        {
            // The result is cached per key, including the true result from a failed check, so the
            // prefab is inspected only the first time a key is seen.
            bool hit;
            if (spawnsSomething.TryGetValue(key, out hit)) return hit;
            hit = false;
            string why = null;
            try
            {
                var tr = prefab.transform;
                var comps = ReferenceEquals(tr, null) ? null : tr.GetComponents(typeof(Component));
                if (comps != null)
                    foreach (var comp in comps)
                    {
                        if (ReferenceEquals(comp, null)) continue;
                        var n = comp.GetType().Name;
                        // A component whose type name contains Deployable is never a hit, even if
                        // the name also contains one of the words below.
                        if (Has(n, "Deployable")) continue;
                        // Matching is by case-insensitive substring. A name such as XSpawnBodyY is
                        // a hit, while a name containing Spawn with none of Body, Character or
                        // Ally is not.
                        if (Has(n, "Master") || Has(n, "Minion") || Has(n, "Summon")
                            || Has(n, "Clone") || (Has(n, "Spawn") && (Has(n, "Body") || Has(n, "Character") || Has(n, "Ally"))))
                        { hit = true; why = "component " + n; break; }
                    }
                // The name test runs only when no component matched, and it checks the key for
                // Clone, Summon or Minion.
                if (!hit && (Has(key, "Clone") || Has(key, "Summon") || Has(key, "Minion")))
                { hit = true; why = "name"; }
            }
            catch { hit = true; why = "error while checking (if in doubt, never block)"; }
            spawnsSomething[key] = hit;
            if (hit) Plugin.Log.LogInfo("Projectile '" + key + "' spawns a character (" + why + "); projectile caps and limits will never block it.");
            return hit;
        }

        /// <summary>
        /// Case-insensitive substring test, used for type names and keys.
        /// </summary>
        static bool Has(string s, string part)
        {
            return s.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// OnSceneChange does not clear this cache, so each key is classified once per session.
        /// </summary>
        static readonly Dictionary<string, bool> spawnsSomething = new Dictionary<string, bool>();

        // ------------------------------------------------------------------
        // 7. Projectile accumulation (server only)
        //    Live projectiles are counted per prefab and in total; firing is
        //    refused once the configured caps are reached.
        // ------------------------------------------------------------------

        // Counts every projectile instance through OnEnable/OnDisable, so a
        // pooled object shows up as alive while it is active. The tracker
        // carries its own flag and counts each transition exactly once.
        internal sealed class ProjectileTracker : MonoBehaviour
        {
            /// <summary>
            /// Key stays null until Begin runs. AddComponent on an active object calls OnEnable
            /// before Begin, and that call is ignored, so the first count comes from Begin.
            /// </summary>
            public string Key;
            /// <summary>
            /// True while this instance is counted as alive.
            /// </summary>
            bool counted;

            public void Begin(string key)
            {
                Key = key;
                Count(true);
            }

            void OnEnable() { if (Key != null) Count(true); }
            void OnDisable() { Count(false); }

            void Count(bool alive)
            {
                // Calls that repeat the current state do nothing, so two enables in a row, or
                // Begin followed by OnEnable, count only once.
                if (Key == null || alive == counted) return;
                counted = alive;
                int n;
                Limiter.AliveProjectiles.TryGetValue(Key, out n);
                // Both counters are floored at zero. For example, after OnSceneChange has cleared
                // them, a disable from a tracker still marked as counted would otherwise take them
                // to -1.
                Limiter.AliveProjectiles[Key] = Math.Max(0, n + (alive ? 1 : -1));
                Limiter.TotalAliveProjectiles = Math.Max(0, Limiter.TotalAliveProjectiles + (alive ? 1 : -1));
            }
        }

        /// <summary>
        /// Live projectile counts per cleaned prefab name, kept up to date by ProjectileTracker.
        /// </summary>
        public static readonly Dictionary<string, int> AliveProjectiles = new Dictionary<string, int>();
        public static int TotalAliveProjectiles;
        /// <summary>
        /// Fires allowed per key during the current frame and fixed-time pair; FirePrefix resets it
        /// when that pair changes.
        /// </summary>
        static readonly Dictionary<string, int> inFlight = new Dictionary<string, int>();
        /// <summary>
        /// The start values of -1 differ from any real frame and fixed time, so the first fire
        /// always starts a fresh tally.
        /// </summary>
        static int inFlightFrame = -1;
        static float inFlightFixed = -1f;

        static void ProjectileStartPostfix(Component __instance)
        {
            try
            {
                if (ReferenceEquals(__instance, null) || !__instance) return;
                var go = __instance.gameObject;
                // An object that already has a tracker is skipped, so a pooled object whose Start
                // or Awake runs again does not get a second one.
                if (!ReferenceEquals(go.GetComponent<ProjectileTracker>(), null)) return;
                var tracker = go.AddComponent<ProjectileTracker>();
                if (ReferenceEquals(tracker, null)) return;
                tracker.Begin(Probes.Clean(go.name));
            }
            catch (Exception e) { OnceError("Projectile tracker", e); }
        }

        /// <summary>
        /// The first argument is either the prefab GameObject itself or an object with a
        /// projectilePrefab member. Returning false skips the fire, and an exception lets the fire
        /// go ahead.
        /// </summary>
        static bool FirePrefix(object[] __args)
        {
            // Fires within one frame and fixed-update are counted as in
            // flight on top of the live projectiles.
            try
            {
                if (!IsServer()) return true;
                var fireInfo = __args != null && __args.Length > 0 ? __args[0] : null;
                var fireSource = fireInfo is GameObject ? fireInfo : Probes.Member(fireInfo, "projectilePrefab");
                var prefab = fireSource as GameObject;
                // Fires whose prefab cannot be identified are always allowed.
                if (ReferenceEquals(prefab, null) || !prefab) return true;
                var key = Probes.Clean(prefab.name);

                // The LoadManager check comes before the cap switches, so it applies even when
                // every projectile cap is off.
                if (LoadManager.IsMaulingRock(prefab, key) && !LoadManager.RockAllowed())
                    return false;

                // All projectile caps off: nothing more to check.
                if (Plugin.MaxAliveProjectilesPerPrefab.Value <= 0
                    && Plugin.MaxFiredPerKindPerTick.Value <= 0
                    && Plugin.MaxAliveProjectilesTotal.Value <= 0)
                    return true;

                // Projectiles that put characters into the world are never blocked.
                if (SpawnsAllies(prefab, key)) return true;

                var frame = Time.frameCount;
                var fixedTime = Time.fixedTime;
                // The tally resets when either value changes, because one frame can hold several
                // fixed updates and one fixed update can span several frames.
                if (frame != inFlightFrame || fixedTime != inFlightFixed)
                {
                    inFlight.Clear();
                    inFlightTotal = 0;
                    inFlightFrame = frame;
                    inFlightFixed = fixedTime;
                }
                int alive, pending;
                AliveProjectiles.TryGetValue(key, out alive);
                inFlight.TryGetValue(key, out pending);
                var cap = Plugin.MaxFiredPerKindPerTick.Value;
                // The per-tick cap counts only the fires made in this tick. With a cap of 10, the
                // eleventh fire of a key in the same tick is refused.
                if (cap > 0 && pending >= cap)
                { Count("Projectile not fired, per-tick fire cap reached (" + key + ")"); return false; }
                var budget = Plugin.MaxAliveProjectilesPerPrefab.Value;
                // The per-prefab cap counts live projectiles plus this tick's fires. With a budget
                // of 100, 95 alive and 5 pending, the fire is refused.
                if (budget > 0 && alive + pending >= budget)
                { Count("Projectile not fired, cap reached (" + key + ")"); return false; }
                // At the total cap, only prefabs holding at least a tenth
                // of the total are refused.
                var limit = Plugin.MaxAliveProjectilesTotal.Value;
                // With a limit of 500 and 500 counted in total, limit / 10 is 50, so a prefab with
                // 49 alive plus pending still fires and one with 50 is refused. Math.Max keeps the
                // share at least 1 for limits below 10.
                if (limit > 0 && TotalAliveProjectiles + inFlightTotal >= limit
                    && alive + pending >= Math.Max(1, limit / 10))
                { Count("Projectile not fired, total cap reached (" + key + ")"); return false; }
                // Only fires that pass every cap are added to the tally.
                inFlight[key] = pending + 1;
                inFlightTotal++;
            }
            catch (Exception e) { OnceError("Projectile cap", e); }
            return true;
        }

        static readonly HashSet<string> reported = new HashSet<string>();

        /// <summary>
        /// HashSet.Add returns false for a label already seen, so only the first exception for each
        /// label is logged. The set is never cleared, so this holds for the rest of the session.
        /// </summary>
        static void OnceError(string what, Exception e)
        {
            if (reported.Add(what)) Plugin.Log.LogError("LoopLagLimiter " + what + " failed (reported once): " + e);
        }

        // Per-run state is cleared with the scene.
        public static void OnSceneChange()
        {
            // Only the per-scene tallies are cleared. Counts, the ally-spawn cache, the error
            // labels and the tick counters carry over, and so does the counted flag on any tracker
            // that survives the scene change.
            orbCounts.Clear();
            inFlight.Clear();
            inFlightTotal = 0;
            forces.Clear();
            AliveProjectiles.Clear();
            TotalAliveProjectiles = 0;
        }
    }
}
