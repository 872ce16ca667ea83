using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LoopLagLimiter
{
    /// <summary>
    /// Hard per-second ceilings on how many orbs and projectiles the limited
    /// items may create, plus a per-tick cap on visual effects. Unlike the budget
    /// in Limiter.cs, these are fixed numbers the player sets per item. Host
    /// only, and every suppressed proc is counted by Limiter.CountPublic.
    /// </summary>
    internal static class ProcLimits
    {
        // The limited items, in table order.
        internal sealed class Limit
        {
            public string Label;
            public string[] Keys;
            public ConfigEntry<int> PerSecond;
        }
        public static readonly List<Limit> Limits = new List<Limit>();

        // Binds one per-second setting for each limited item.
        public static void Bind(ConfigFile cfg)
        {
            Add(cfg, "5. Proc limits", "Sentient Meat Hook", "hook orbs (BounceOrb)", "BounceOrb");
            Add(cfg, "5. Proc limits", "Polylute", "lightning orbs (VoidLightningOrb)", "VoidLightningOrb");
            Add(cfg, "5. Proc limits", "Ukulele", "chain lightning orbs", "LightningOrb.Ukulele");
            Add(cfg, "5. Proc limits", "Plasma Shrimp", "missile orbs (MissileVoidOrb)", "MissileVoidOrb");
            Add(cfg, "5. Proc limits", "Charged Perforator", "lightning strikes (SimpleLightningStrikeOrb)", "SimpleLightningStrikeOrb");
            Add(cfg, "5. Proc limits", "AtG Missile", "missiles (MissileProjectile)", "MissileProjectile");
            Add(cfg, "5. Proc limits", "Sticky Bomb", "bombs (StickyBomb)", "StickyBomb");
            Add(cfg, "5. Proc limits", "Molten Perforator", "fireballs (FireMeatBall)", "FireMeatBall");
            Add(cfg, "5. Proc limits", "Ceremonial Dagger", "daggers (DaggerProjectile)", "DaggerProjectile");
            Add(cfg, "5. Proc limits", "Bundle of Fireworks", "fireworks (FireworkProjectile, tripled by Pocket I.C.B.M.)", "FireworkProjectile");
        }

        private static void Add(ConfigFile cfg, string section, string item, string what, params string[] keys)
        {
            ConfigEntry<int> e = cfg.Bind(section, item + " per second", 0,
                "0 = no limit. At most this many " + item + " " + what +
                " may be created per second (host only). Covers every copy of the item, " +
                "including modded quality tiers. Fewer procs means less damage.");
            Limits.Add(new Limit { Label = item, Keys = keys, PerSecond = e });
            foreach (string k in keys) { byKey[k] = e; }
        }

        // The engine patches:
        //   -> OrbManager.AddOrb(Orb), instance overloads with one parameter
        //   -> the projectile fire methods Limiter.ProjectileFireMethods() names
        //   -> EffectManager.SpawnEffect, static void overloads (visual effect cap)
        public static void Install(Harmony h)
        {
            // OrbManager.AddOrb(Orb): the key is the concrete orb type's own name.
            Type omt = TypeFinder.Find("RoR2.Orbs.OrbManager");
            if (omt != null)
            {
                MethodInfo[] ms = omt.GetMethods(BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.Instance | BindingFlags.DeclaredOnly);
                for (int i = 0; i < ms.Length; i++)
                {
                    MethodInfo m = ms[i];
                    // Only void single-argument overloads are gated, since returning false from a
                    // non-void prefix would leave its result at the default.
                    if (m.Name != "AddOrb" || m.ReturnType != typeof(void)) { continue; }
                    if (m.GetParameters().Length != 1) { continue; }
                    Patch(h, m, "OrbPrefix");
                }
            }

            foreach (MethodInfo m in Limiter.ProjectileFireMethods())
            {
                Patch(h, m, "ProjectilePrefix");
            }

            // Visual effect cap: every static, non-generic void SpawnEffect
            // overload is gated.
            Type em = TypeFinder.Find("RoR2.EffectManager");
            if (em != null)
            {
                foreach (MethodInfo m in em.GetMethods(BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != "SpawnEffect" || m.ReturnType != typeof(void) || m.ContainsGenericParameters) { continue; }
                    Patch(h, m, "EffectPrefix");
                }
            }
        }

        // The patch prefixes return false to skip the original method (Harmony
        // convention).
        private static void Patch(Harmony h, MethodBase m, string prefix)
        {
            try
            {
                HarmonyMethod pre = new HarmonyMethod(typeof(ProcLimits).GetMethod(
                    prefix, BindingFlags.Static | BindingFlags.NonPublic));
                // High priority places this gate ahead of normal-priority prefixes, so a skipped
                // orb or projectile never reaches them.
                pre.priority = Priority.High;
                h.Patch(m, prefix: pre);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Proc limit could not hook " +
                    m.DeclaringType.Name + "." + m.Name + ": " + e.Message);
            }
        }

        // ---- per-key fixed-rate gate -------------------------------------------

        private static int LimitFor(string key)
        {
            ConfigEntry<int> e;
            // A positive built-in setting overrides the extra list for the same key; a 0 setting
            // falls through to the extra list.
            if (byKey.TryGetValue(key, out e) && e.Value > 0) { return e.Value; }
            ParseExtra();
            int v;
            return extra.TryGetValue(key, out v) ? v : 0;
        }

        private static void ParseExtra()
        {
            string s = Plugin.ExtraProcLimits.Value ?? string.Empty;
            // Parsing reruns only when the setting's string instance changes, so the string is not
            // split on every proc.
            if (ReferenceEquals(s, extraParsedFrom)) { return; }
            extraParsedFrom = s;
            extra.Clear();
            string[] parts = s.Split(';');
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i];
                int eq = p.IndexOf('=');
                int n;
                // Entries without a name before '=', or with a count that is not positive, are
                // ignored; "BounceOrb=3;x" keeps only BounceOrb.
                if (eq > 0 && int.TryParse(p.Substring(eq + 1).Trim(), out n) && n > 0)
                {
                    extra[p.Substring(0, eq).Trim()] = n;
                }
            }
        }

        // Token bucket in fixed-update time: at most 'limit' creations per
        // second. Capacity == limit absorbs a burst while holding the sustained
        // rate to the limit.
        private static bool Allow(string key)
        {
            int limit = LimitFor(key);
            if (limit <= 0) { return true; }
            float now = Time.fixedTime;
            float[] b;
            if (!buckets.TryGetValue(key, out b))
            {
                // A new bucket starts full, so the first burst of up to 'limit' creations is
                // allowed at once.
                b = new float[] { limit, now };
                buckets[key] = b;
            }
            float dt = now - b[1];
            // fixedTime can move backwards, for example across a reload, so negative elapsed time
            // is clamped and no tokens are added.
            if (dt < 0f) { dt = 0f; }
            // Refill is dt times limit; with limit 4 and 0.5 s elapsed, 2 tokens come back, up to
            // a ceiling of 4.
            b[0] = Math.Min(limit, b[0] + dt * limit);
            b[1] = now;
            // The 0.999 threshold lets float rounding during refill still grant the last whole
            // token.
            if (b[0] >= 0.999f)
            {
                b[0] = Math.Max(0f, b[0] - 1f);
                return true;
            }
            Limiter.CountPublic("Proc limited (" + key + ")");
            return false;
        }

        // ---- patches (RoR2.Orbs.OrbManager.AddOrb(Orb)) ------------------------

        // Lightning orbs share one Orb class and are told apart by their
        // lightningType field, so their key is "LightningOrb." plus that value.
        private static FieldInfo lightningTypeField;

        static bool OrbPrefix(object[] __args)
        {
            try
            {
                if (!Limiter.IsServer()) { return true; }
                object orb = __args != null && __args.Length > 0 ? __args[0] : null;
                if (orb == null) { return true; }
                // Orbs rejected by the shared limiter are dropped before the per-item rate is
                // checked, and use no token.
                if (!Limiter.OrbAllowed(orb.GetType())) { return false; }
                string key = orb.GetType().Name;
                if (key == "LightningOrb")
                {
                    // The field is cached from the first LightningOrb seen; the key holds the
                    // field's value as text, as in "LightningOrb.Ukulele".
                    if (lightningTypeField == null)
                    {
                        lightningTypeField = AccessTools.Field(orb.GetType(), "lightningType");
                    }
                    if (lightningTypeField != null)
                    {
                        key = "LightningOrb." + lightningTypeField.GetValue(orb);
                    }
                }
                return Allow(key);
            }
            catch { return true; }
        }

        // ---- patches (projectile fire methods) ---------------------------------

        static bool ProjectilePrefix(object[] __args)
        {
            try
            {
                if (!Limiter.IsServer()) { return true; }
                object spawnInfo = __args != null && __args.Length > 0 ? __args[0] : null;
                // Named FireProjectile overloads pass the GameObject directly;
                // FireProjectileServer passes a ProjectileSpawnInfo.
                object prefab = spawnInfo is GameObject ? spawnInfo : Probes.Member(spawnInfo, "projectilePrefab");
                GameObject go = prefab as GameObject;
                // A missing or destroyed prefab is let through, because it cannot be keyed.
                if (ReferenceEquals(go, null) || !go) { return true; }
                string key = Probes.Clean(go.name);
                // Projectiles that spawn allies are never rate limited.
                if (Limiter.SpawnsAllies(go, key)) { return true; }
                return Allow(key);
            }
            catch { return true; }
        }

        // ---- patches (EffectManager.SpawnEffect) -------------------------------

        // At most MaxEffectsPerTick visual effects may be spawned per tick; the
        // tick changes whenever the frame count or the fixed time does. The cap
        // is uniform across effects.
        private static int effectTickFrame = -1;
        private static float effectTickFixed = -1f;
        private static int effectTickCount;

        static bool EffectPrefix()
        {
            try
            {
                int max = Plugin.MaxEffectsPerTick.Value;
                if (max <= 0) { return true; }
                int frame = Time.frameCount;
                float fixedTime = Time.fixedTime;
                if (frame != effectTickFrame || fixedTime != effectTickFixed)
                {
                    effectTickFrame = frame;
                    effectTickFixed = fixedTime;
                    effectTickCount = 0;
                }
                // With a cap of 50, effects 1 to 50 in a tick are spawned and the rest are dropped
                // and counted.
                if (++effectTickCount <= max) { return true; }
                Limiter.CountPublic("Visual effect skipped (per-tick cap)");
                return false;
            }
            catch { return true; }
        }

        // ---- lifecycle ---------------------------------------------------------

        // Buckets are reset on a scene change; the parsed extra limits live on
        // (ParseExtra short-circuits on the unchanged string).
        public static void OnSceneChange()
        {
            // Tokens from the last scene are discarded, so each key's bucket starts full again in
            // the new scene.
            buckets.Clear();
        }

        private static string extraParsedFrom;
        /// <summary>
        /// Keys match case-insensitively, so "bounceorb" in the extra list reaches the same limit
        /// as "BounceOrb".
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<int>> byKey
            = new Dictionary<string, ConfigEntry<int>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, int> extra
            = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, float[]> buckets = new Dictionary<string, float[]>();
    }
}
