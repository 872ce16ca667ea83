namespace LoopLagLimiter
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Reflection;
    using HarmonyLib;
    using UnityEngine;

    internal static class LoadManager
    {
        public static float HeavyEndedAt = float.NegativeInfinity;
        private static readonly Dictionary<string, bool> isRock = new Dictionary<string, bool>();

        private static float rockCredit;
        private static Type maulingRockType;
        private static bool maulingRockLooked;
        private static float sceneStart;
        private static int warnTick;
        private static float nextWarnAt;
        private static bool teleporterWasCharged;
        private static MethodInfo sendBroadcast;
        private static Type simpleMsgType;

        // FPS is sampled every frame, so heavy load is detected no matter how long the dip lasts. The FPS
        // estimate comes from a frame-time average that a single spike barely moves.
        private static long lastTs = Stopwatch.GetTimestamp();
        private static double avgFrameMs = 16;
        private static float belowSince = -1f;
        private static float aboveSince = -1f;

        public static bool HeavyLoad { get; private set; }

        public static bool IsMaulingRock(GameObject prefab, string key)
        {
            bool r;
            // Results are cached per key, including false, so the component lookup runs once per
            // key; the key alone decides the cache, not the prefab passed later.
            if (isRock.TryGetValue(key, out r)) return r;
            if (!maulingRockLooked)
            {
                // The type lookup is tried only once; if not found, only the name prefix is used
                // for the rest of the session.
                maulingRockLooked = true;
                maulingRockType = TypeFinder.Find("MaulingRock") ?? TypeFinder.Find("RoR2.MaulingRock");
            }
            r = key.StartsWith("SMMaulingRock", StringComparison.Ordinal) ||
                (maulingRockType != null && !ReferenceEquals(prefab.GetComponent(maulingRockType), null));
            isRock[key] = r;
            return r;
        }

        // Sky Meadow rocks are suppressed during heavy load and admitted back gradually once it clears.
        public static bool RockAllowed()
        {
            if (!Plugin.PauseSkyMeadowRocks.Value) return true;
            if (HeavyLoad)
            {
                Limiter.CountPublic("Sky Meadow rock not fired (heavy load)");
                return false;
            }
            float ramp = Plugin.RockRampSeconds.Value;
            float since = Time.realtimeSinceStartup - HeavyEndedAt;
            // HeavyEndedAt starts at negative infinity, so before any heavy period "since" is
            // infinite and rocks are always allowed.
            if (ramp <= 0f || since >= ramp) return true;
            // Credit grows by the fraction of the ramp already elapsed, so the admit rate climbs
            // from almost none to every rock. Example: ramp 10 s, 2.5 s after load ended, each
            // call adds 0.25 and every fourth rock fires.
            rockCredit += Math.Max(0f, since / ramp);
            if (rockCredit >= 1f)
            {
                rockCredit -= 1f;
                return true;
            }
            Limiter.CountPublic("Sky Meadow rock not fired (ramping back up)");
            return false;
        }

        // Runs every frame.
        public static void OnFrame()
        {
            long now = Stopwatch.GetTimestamp();
            double dt = (now - lastTs) * 1000.0 / Stopwatch.Frequency;
            lastTs = now;
            if (dt > 5000) dt = 5000; // caps how far a single hitch can move the average

            // Exponential average weighted by the frame's own length: a 16 ms frame moves it about
            // 1.6%, a 500 ms hitch moves it halfway, and any frame of 1000 ms or more (capped at
            // 5000) replaces it outright.
            avgFrameMs += (dt - avgFrameMs) * Math.Min(1.0, dt / 1000.0);

            float t = Time.realtimeSinceStartup;
            int thr = Plugin.HeavyLoadFps.Value;
            // The first 10 s of a scene, and a threshold of zero or less, always count as normal
            // load; scene loading stutters would otherwise trigger it.
            if (thr <= 0 || t - sceneStart < 10f) { SetHeavy(false); return; }

            // Math.Max keeps fps at or below 1000 even if the average falls under 1 ms. Example:
            // avgFrameMs 40 gives 25 FPS.
            double fps = 1000.0 / Math.Max(1.0, avgFrameMs);
            if (fps < thr)
            {
                aboveSince = -1f;
                if (belowSince < 0f) belowSince = t;
                // 2s of low FPS is enough to switch to heavy load.
                if (!HeavyLoad && t - belowSince >= 2f) SetHeavy(true);
            }
            else if (fps > thr + 5)
            {
                belowSince = -1f;
                if (aboveSince < 0f) aboveSince = t;
                if (HeavyLoad && t - aboveSince >= 3f) SetHeavy(false);
            }
        }

        private static void SetHeavy(bool v)
        {
            // Only real transitions act, so repeated calls from OnFrame neither re-trigger the
            // sweep nor reset the rock ramp.
            if (HeavyLoad == v) return;
            HeavyLoad = v;
            if (v)
            {
                // Sweep the pickups already on the ground right away.
                sweepNow = true;
                sweepTicks = 0;
            }
            else
            {
                // Starts the rock ramp from this moment and drops leftover credit so no burst of
                // rocks follows.
                HeavyEndedAt = Time.realtimeSinceStartup;
                rockCredit = 0f;
            }
            Plugin.Log.LogInfo(v
                ? "Heavy load detected (below " + Plugin.HeavyLoadFps.Value + " FPS): gold nuggets and physics pickups paused and cleared, item drops queue past the limit."
                : "Heavy load over: gold nuggets and item drops back to normal" + (queue.Count > 0 ? " (" + queue.Count + " queued items will drop over the next few seconds)." : "."));
        }

        // Warns while items are still waiting, but only where it matters: someone near the teleporter or
        // a stage exit. A new charge also warns once even if everyone is already standing there.
        public static void WarnTick()
        {
            if (queue.Count == 0 || !Plugin.WarnBeforeLeaving.Value) return;
            // Checks only every 30th call; the counter is advanced before the server test, so
            // clients still count.
            if (++warnTick % 30 != 0 || !Limiter.IsServer()) return;
            try
            {
                float now = Time.realtimeSinceStartup;
                List<Vector3> targets = new List<Vector3>();
                bool charged = false;

                Type tpType = TypeFinder.Find("RoR2.TeleporterInteraction");
                if (tpType != null)
                {
                    PropertyInfo pi = tpType.GetProperty("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    Component tp = pi == null ? null : pi.GetValue(null, null) as Component;
                    if (!ReferenceEquals(tp, null) && tp)
                    {
                        object c = Probes.Member(tp, "isCharged");
                        if (c is bool && (bool)c)
                        {
                            charged = true;
                            targets.Add(tp.transform.position);
                        }
                    }
                }
                Type exitType = TypeFinder.Find("RoR2.SceneExitController");
                if (exitType != null)
                {
                    foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(exitType))
                    {
                        Component c = o as Component;
                        if (ReferenceEquals(c, null) || !c) continue;
                        // Skips an exit controller sitting on the teleporter object, so an
                        // uncharged teleporter never counts as an exit target.
                        if (tpType != null && !ReferenceEquals(c.gameObject.GetComponent(tpType), null)) continue; // the teleporter is handled above
                        targets.Add(c.transform.position);
                    }
                }

                // Edge is true only on the call where the teleporter turns charged, so that
                // warning ignores distance and the 15 s cooldown.
                bool edge = charged && !teleporterWasCharged;
                teleporterWasCharged = charged;

                bool near = edge || targets.Count > 0 && PlayerNear(targets, Plugin.WarnRadius.Value);
                // Outside the edge case, a warning needs a player within range and at least 15 s
                // since the last one.
                if (!near || !edge && now < nextWarnAt) return;
                nextWarnAt = now + 15f;
                // Big and loud, in plain English, so a player standing at the teleporter actually registers it.
                Broadcast("<size=150%><b><color=#FF2A2A>WAIT! " + queue.Count + " item" + (queue.Count == 1 ? " has" : "s have") + " not dropped yet (item queue). Leaving now loses " + (queue.Count == 1 ? "it" : "them") + ".</color></b></size>");
            }
            catch (Exception e) { Plugin.Log.LogDebug("Queue warning: " + e.Message); }
        }

        private static bool PlayerNear(List<Vector3> targets, float radius)
        {
            Type t = TypeFinder.Find("RoR2.CharacterBody");
            PropertyInfo pi = t == null ? null : t.GetProperty("readOnlyInstancesList", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            IEnumerable list = pi == null ? null : pi.GetValue(null, null) as IEnumerable;
            if (list == null) return false;
            // Squared distances are compared so no square root is needed; a negative radius still
            // squares to a positive range.
            float r2 = radius * radius;
            foreach (object o in list)
            {
                Component c = o as Component;
                if (ReferenceEquals(c, null) || !c) continue;
                object ctrl = Probes.Member(c, "isPlayerControlled");
                // Only bodies that report isPlayerControlled as a true bool count; a missing
                // member skips the body.
                if (!(ctrl is bool) || !(bool)ctrl) continue;
                Vector3 p = c.transform.position;
                foreach (Vector3 tgt in targets)
                    if ((p - tgt).sqrMagnitude <= r2) return true;
            }
            return false;
        }

        // Whole-server chat broadcast.
        private static void Broadcast(string text)
        {
            // The chat lookup is cached only on success; when it fails, every call retries and
            // logs the message instead.
            if (sendBroadcast == null)
            {
                Type chat = TypeFinder.Find("RoR2.Chat");
                simpleMsgType = chat == null ? null : chat.GetNestedType("SimpleChatMessage", BindingFlags.Public | BindingFlags.NonPublic);
                Type baseMsg = chat == null ? null : (chat.GetNestedType("ChatMessageBase", BindingFlags.Public | BindingFlags.NonPublic) ?? TypeFinder.Find("RoR2.ChatMessageBase"));
                if (chat != null && baseMsg != null)
                    sendBroadcast = chat.GetMethod("SendBroadcastChat", BindingFlags.Public | BindingFlags.Static, null, new Type[] { baseMsg }, null);
                if (sendBroadcast == null || simpleMsgType == null)
                {
                    Plugin.Log.LogWarning("Queue warning: chat API not found. " + text);
                    return;
                }
            }
            object msg = Activator.CreateInstance(simpleMsgType);
            FieldInfo bt = AccessTools.Field(simpleMsgType, "baseToken");
            // Without the baseToken field nothing is sent and nothing is counted.
            if (bt == null) return;
            bt.SetValue(msg, text);
            sendBroadcast.Invoke(null, new object[] { msg });
            Limiter.CountPublic("Warned players: items still queued");
        }

        public static void OnSceneChange()
        {
            HeavyEndedAt = float.NegativeInfinity;
            rockCredit = 0f;
            teleporterWasCharged = false;
            nextWarnAt = 0f;
            sceneStart = Time.realtimeSinceStartup;
            belowSince = aboveSince = -1f;
            HeavyLoad = false;
            // Queued drops are never carried across scenes; the drop arguments refer to the old
            // stage.
            if (queue.Count > 0)
                Plugin.Log.LogInfo(queue.Count + " queued item drop(s) were left behind with the stage (same as items left on the ground).");
            queue.Clear();
            // Counters reset with the scene because objects destroyed by scene unload may not
            // report their removal in time.
            groundItems = 0;
            airDroplets = 0;
        }

        // ----------------------------------------------------------------------------------------
        // Pickups are checked as they come to life, and those already on the ground are swept once
        // heavy load starts.
        // ----------------------------------------------------------------------------------------
        // Types whose every instance is a ground pickup and nothing else; safe to enumerate and sweep.
        private static readonly List<Type> sweepTypes = new List<Type>();

        // Components that belong to players or to many non-pickups; an object holding one is never removed.
        private static readonly string[] neverTouch = new string[] { "GenericPickupController", "PickupDropletController", "PickupPickerController", "CharacterBody", "CharacterMaster", "HealthComponent" };

        public static void Install(Harmony h)
        {
            // Physics pickups are checked when they come to life.
            foreach (string t in new string[] { "RoR2.MoneyPickup", "RoR2.HealthPickup", "RoR2.AmmoPickup", "RoR2.BuffPickup",
                "RoR2.GravitatePickup", "RoR2.VelocityRandomOnStart" })
                HookMessage(h, t, "PhysicsPickupPostfix");
            // Only these four are swept. GravitatePickup and VelocityRandomOnStart are hooked at
            // spawn but can sit on non-pickup objects, so enumerating them could reach unrelated
            // objects.
            foreach (string t in new string[] { "RoR2.MoneyPickup", "RoR2.HealthPickup", "RoR2.AmmoPickup", "RoR2.BuffPickup" })
            {
                Type tt = TypeFinder.Find(t);
                if (tt != null) sweepTypes.Add(tt);
            }

            // Count what actually exists rather than what was thrown: every pickup / droplet announces
            // itself when it comes to life.
            HookMessage(h, "RoR2.GenericPickupController", "PickupStartPostfix");
            HookMessage(h, "RoR2.PickupDropletController", "DropletStartPostfix");

            // Cap on airborne item droplets: every non-generic, void CreatePickupDroplet overload is patched
            // (the queue releases through the same methods).
            Type drop = TypeFinder.Find("RoR2.PickupDropletController");
            if (drop != null)
            {
                HarmonyMethod pre = new HarmonyMethod(typeof(LoadManager).GetMethod("DropPrefix", BindingFlags.Static | BindingFlags.NonPublic));
                // Low priority lets other mods' prefixes run first, so a drop they cancel is not
                // queued here.
                pre.priority = Priority.Low;
                HarmonyMethod fin = new HarmonyMethod(typeof(LoadManager).GetMethod("DropFinalizer", BindingFlags.Static | BindingFlags.NonPublic));
                int patched = 0;
                foreach (MethodInfo m in drop.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Only void overloads are patched because a queued call cannot hand a return
                    // value back to its caller.
                    if (m.Name != "CreatePickupDroplet" || m.ReturnType != typeof(void)) continue;
                    if (m.ContainsGenericParameters) continue; // open generics cannot be patched
                    try
                    {
                        h.Patch(original: m, prefix: pre, finalizer: fin);
                        patched++;
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("Item queue: " + e.Message); }
                }
                Plugin.Log.LogInfo("Item drop queue hooked " + patched + " CreatePickupDroplet overload(s).");
            }
        }

        // Adds the postfix to the first of Start, OnEnable or Awake that the type declares.
        private static void HookMessage(Harmony h, string typeName, string postfix)
        {
            Type t = TypeFinder.Find(typeName);
            if (t == null)
            {
                Plugin.Log.LogDebug("LoadManager: " + typeName + " not found");
                return;
            }
            foreach (string name in new string[] { "Start", "OnEnable", "Awake" })
            {
                MethodInfo m = AccessTools.DeclaredMethod(t, name, Type.EmptyTypes, null);
                if (m == null) continue;
                try
                {
                    HarmonyMethod post = new HarmonyMethod(typeof(LoadManager).GetMethod(postfix, BindingFlags.Static | BindingFlags.NonPublic));
                    h.Patch(original: m, postfix: post);
                }
                catch (Exception e) { Plugin.Log.LogWarning("LoadManager could not hook " + typeName + "." + name + ": " + e.Message); }
                // Returns after the first declared method, even if patching it failed, so a type
                // is hooked at most once.
                return;
            }
        }

        // "money", "pickup" or null (not a pickup, or something that must never be touched).
        private static string Classify(GameObject root)
        {
            // Children are scanned too, so a blocking component anywhere in the hierarchy protects
            // the whole object.
            Component[] comps = root.transform.GetComponentsInChildren(typeof(Component));
            if (comps == null) comps = root.transform.GetComponents(typeof(Component));
            if (comps == null) return null;
            bool money = false;
            bool pickup = false;
            foreach (Component c in comps)
            {
                if (ReferenceEquals(c, null)) continue;
                string n = c.GetType().Name;
                foreach (string never in neverTouch)
                    if (n == never) return null;
                if (n == "MoneyPickup") money = true;
                else if (n == "GravitatePickup" || n.EndsWith("Pickup", StringComparison.Ordinal)) pickup = true;
            }
            // A BonusMoneyPack root counts as gold by name alone, without a MoneyPickup component.
            if (money || root.name.StartsWith("BonusMoneyPack", StringComparison.Ordinal)) return "money";
            return pickup ? "pickup" : null;
        }

        private static void PhysicsPickupPostfix(Component __instance)
        {
            try
            {
                if (!Limiter.IsServer() || ReferenceEquals(__instance, null) || !__instance) return;
                TryRemove(RootOf(__instance), false);
            }
            catch { }
        }

        private static GameObject RootOf(Component c)
        {
            // Removal works on the hierarchy root, so the whole pickup goes, not just the child
            // holding the component.
            return !ReferenceEquals(c.transform, null) && !ReferenceEquals(c.transform.root, null) ? c.transform.root.gameObject : c.gameObject;
        }

        // Removes a pickup at spawn or, when sweeping, one already on the ground. Gold goes during heavy load
        // or when every player is at maximum money; physics pickups only during heavy load.
        private static readonly HashSet<GameObject> killedThisFrame = new HashSet<GameObject>();
        private static int killedFrame = -1;

        private static bool TryRemove(GameObject root, bool sweep)
        {
            if (ReferenceEquals(root, null) || !root) return false;
            // The set of removed objects lives for one frame only, so it cannot keep destroyed
            // objects alive across frames.
            if (killedFrame != Time.frameCount) { killedFrame = Time.frameCount; killedThisFrame.Clear(); }
            if (killedThisFrame.Contains(root)) return false; // already gone this frame; avoids double-counting the sweep
            string kind = Classify(root);
            if (kind == null) return false;
            string why;
            if (kind == "money")
            {
                if (!Plugin.PauseGoldNuggets.Value) return false;
                // Money that could never be collected anyway is removed even without heavy load.
                bool capsOnly = AllPlayersMaxMoney();
                // Gold removal needs heavy load or every player at the money cap; spawn and sweep
                // follow the same rule.
                if (!HeavyLoad && !capsOnly) return false;
                why = sweep
                    ? (capsOnly ? "Gold nugget removed from the ground (money already at maximum)" : "Gold nugget removed from the ground (heavy load)")
                    : (capsOnly ? "Gold nugget skipped (money already at maximum)" : "Gold nugget skipped (heavy load)");
            }
            else
            {
                if (!Plugin.PausePhysicsPickups.Value || !HeavyLoad) return false;
                why = (sweep ? "Physics pickup removed from the ground (heavy load): " : "Physics pickup skipped (heavy load): ") + Probes.Clean(root.name);
            }
            killedThisFrame.Add(root);
            Limiter.KillPublic(root);
            Limiter.CountPublic(why);
            return true;
        }

        // Sweeps right when heavy load starts, then every 60 ticks while it lasts.
        private static int sweepTicks = 0;
        private static bool sweepNow = false;

        public static void SweepTick()
        {
            if (!HeavyLoad || sweepTypes.Count == 0) return;
            if (!sweepNow)
            {
                // Without a pending immediate sweep, only every 60th tick goes on; sweepNow from
                // SetHeavy skips the wait.
                if (++sweepTicks < 60) return;
            }
            sweepNow = false;
            sweepTicks = 0;
            // The tick counter is reset before the config checks, so disabling sweeping still
            // keeps the 60-tick rhythm.
            if (!Plugin.SweepPickupsOnHeavyLoad.Value || !Limiter.IsServer()) return;
            if (!Plugin.PauseGoldNuggets.Value && !Plugin.PausePhysicsPickups.Value) return;
            int removed = 0;
            try
            {
                foreach (Type t in sweepTypes)
                {
                    UnityEngine.Object[] objs = UnityEngine.Object.FindObjectsOfType(t);
                    if (objs == null) continue;
                    foreach (UnityEngine.Object o in objs)
                    {
                        Component c = o as Component;
                        if (ReferenceEquals(c, null) || !c) continue;
                        if (TryRemove(RootOf(c), true)) removed++;
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Pickup sweep failed: " + e.Message); }
            if (removed > 0) Plugin.Log.LogInfo("Heavy load: removed " + removed + " pickup(s) already on the ground.");
        }

        // True when there is at least one player and every player is at the signed int32 max: whatever gold
        // is on the ground then is only spawn load.
        private static bool AllPlayersMaxMoney()
        {
            if (!Plugin.PreventMoneyOverflow.Value) return false;
            Type cm = TypeFinder.Find("RoR2.CharacterMaster");
            PropertyInfo pi = cm == null ? null : cm.GetProperty("readOnlyInstancesList", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            IEnumerable list = pi == null ? null : pi.GetValue(null, null) as IEnumerable;
            if (list == null) return false;
            int players = 0;
            foreach (object o in list)
            {
                // Masters without playerCharacterMasterController are skipped, so monsters never
                // affect the result.
                if (o == null || Probes.Member(o, "playerCharacterMasterController") == null) continue;
                players++;
                uint m;
                // One player below int.MaxValue, or unreadable money, cancels the check.
                if (!Limiter.TryGetMoney(o, out m) || m < int.MaxValue) return false;
            }
            // With no players found this returns false, so an empty list never removes gold.
            return players > 0;
        }



        private static void Track(Component c, bool droplet)
        {
            try
            {
                if (ReferenceEquals(c, null) || !c) return;
                GameObject g = c.gameObject;
                // One tracker per object, so a second Start hook on the same object cannot count
                // it twice.
                if (!ReferenceEquals(g.GetComponent(typeof(CountTracker)), null)) return;
                CountTracker t = g.AddComponent<CountTracker>();
                if (!ReferenceEquals(t, null)) t.Begin(droplet);
            }
            catch { }
        }

        private static void PickupStartPostfix(Component __instance) { Track(__instance, false); }

        private static void DropletStartPostfix(Component __instance) { Track(__instance, true); }
        public static int ItemsOnGround { get { return groundItems + airDroplets; } }
        public static int Queued { get { return queue.Count; } }

        // ---------------------------------------------------------------------------------------
        // Cap on airborne item droplets, with the overflow held and dropped once the scene settles.
        // ---------------------------------------------------------------------------------------
        private static readonly Queue<Pending> queue = new Queue<Pending>();
        private sealed class Pending { public MethodBase Method; public object[] Args; public float Gap; }
        private static int pendingFrame = -1;
        private static float pendingFixed = -1f;
        private static int pendingThisTick;
        private static float lastDropAt = float.NegativeInfinity;     // sim time of the last drop seen
        private static float lastReleaseAt = float.NegativeInfinity;  // sim time of the last released drop
        private static int depth;          // >0 while one of our own calls runs (queued releases or passthrough), so a
        private static bool releasing;     // re-entrant call is never queued again
        private static int groundItems;
        private static int airDroplets;

        // Counted by existence rather than by building: a component enables itself when its object comes to
        // life (and again after a respawn), and SetActive off counts it back out.
        internal sealed class CountTracker : MonoBehaviour
        {
            public bool Droplet;
            private bool counted;
            private bool started;

            public void Begin(bool droplet)
            {
                Droplet = droplet;
                Set(true);
            }

            /// <summary>
            /// OnEnable also fires during AddComponent, before Begin sets Droplet; "started"
            /// ignores that call so the first count goes to the right counter.
            /// </summary>
            void OnEnable() { if (!counted && started) Set(true); }
            void OnDisable() { Set(false); }

            void Set(bool alive)
            {
                started = true;
                if (alive == counted) return;
                counted = alive;
                // Clamped at zero because the counters are reset on scene change while old
                // trackers may still disable later.
                if (Droplet) LoadManager.airDroplets = Math.Max(0, LoadManager.airDroplets + (alive ? 1 : -1));
                else LoadManager.groundItems = Math.Max(0, LoadManager.groundItems + (alive ? 1 : -1));
            }
        }
        private static bool DropPrefix(MethodBase __originalMethod, object[] __args, out bool __state)
        {
            __state = false;
            try
            {
                // Nested calls through our own releases pass through but still raise depth, so the
                // finalizer balances them.
                if (releasing || depth > 0) { depth++; __state = true; return true; } // our own releases / passthroughs: never queue, keep counts
                int max = Plugin.MaxItemsOnGround.Value;
                bool held = max > 0 && HeavyLoad && Limiter.IsServer();
                if (held)
                {
                    int frame = Time.frameCount; float t = Time.fixedTime;
                    // pendingThisTick counts drops allowed earlier in the same frame and physics
                    // step, since their droplets have not started yet and are not in
                    // ItemsOnGround.
                    if (frame != pendingFrame || t != pendingFixed) { pendingFrame = frame; pendingFixed = t; pendingThisTick = 0; }
                    // At or past the cap, or while anything is already waiting, hold the whole drop call; it
                    // runs once the backlog has come down (FIFO).
                    if (ItemsOnGround + pendingThisTick >= max || queue.Count > 0)
                    {
                        // The gap to the previous drop is kept, clamped to 0 to 2 s, so releases
                        // reproduce the original spacing without long stalls.
                        float drift = Math.Max(0f, Math.Min(2f, t - lastDropAt));
                        lastDropAt = t;
                        // Arguments are cloned because Harmony may reuse the array after the
                        // prefix returns.
                        queue.Enqueue(new Pending { Method = __originalMethod, Args = (object[])__args.Clone(), Gap = drift });
                        Limiter.CountPublic("Item drop queued (too many items on the ground)");
                        return false;
                    }
                    pendingThisTick++;
                }
                lastDropAt = Time.fixedTime;
                depth++; __state = true;
            }
            catch { }
            return true;
        }

        // Always balance the guard, even if the original call threw; a leaked depth would silently disable
        // the cap.
        private static Exception DropFinalizer(Exception __exception, bool __state)
        {
            // Only calls whose prefix raised depth lower it; a queued call returns false with
            // __state false and leaves depth alone.
            if (__state) depth = Math.Max(0, depth - 1);
            return __exception;
        }

        public static void Tick()
        {
            if (queue.Count == 0) return;
            // Off the server the queue cannot be released, so it is discarded rather than held.
            if (!Limiter.IsServer()) { Plugin.Log.LogInfo(queue.Count + " queued item drop(s) discarded: the run ended."); queue.Clear(); return; }
            int max = Plugin.MaxItemsOnGround.Value;
            float sim = Time.fixedTime;
            if (sim < lastReleaseAt) lastReleaseAt = float.NegativeInfinity; // fixedTime can go back, which would otherwise block the next release
            float rate = Plugin.QueuedItemsPerSecond.Value;
            int room = 0;
            while (queue.Count > 0)
            {
                // room counts releases made in this tick, whose droplets are not yet counted in
                // ItemsOnGround.
                if (HeavyLoad && max > 0 && ItemsOnGround + room >= max) break; // still at/over the cap: keep holding
                Pending p = queue.Peek();
                float gap = p.Gap;                        // spacing it originally had from the previous drop
                // Example: rate 4 per second makes releases at least 0.25 s apart once heavy load
                // is over, even if the original gap was shorter.
                if (!HeavyLoad && rate > 0f) gap = Math.Max(gap, 1f / rate); // under heavy load the cap is the throttle
                if (sim - lastReleaseAt < gap) break;     // sim-time guard against bursts
                queue.Dequeue();
                lastReleaseAt = sim; room++;
                // releasing makes the prefix pass the replayed call through instead of queuing it
                // again.
                releasing = true;
                try { p.Method.Invoke(null, p.Args); }
                catch (Exception e) { Plugin.Log.LogWarning("Queued item drop failed: " + (e.InnerException ?? e).Message); }
                finally { releasing = false; }
            }
        }
    }
}
