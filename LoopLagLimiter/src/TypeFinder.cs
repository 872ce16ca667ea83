/*
 * Resolves types by full name across all loaded non-dynamic assemblies and caches each result.
 * FindIn tries one given assembly first and falls back to that global search.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace LoopLagLimiter
{
    internal static class TypeFinder
    {
        /// <summary>
        /// Misses are cached as null, so a name not found once keeps returning null, even if a
        /// later-loaded assembly defines it.
        /// </summary>
        private static readonly Dictionary<string, Type> cache = new Dictionary<string, Type>();

        /// <summary>Type.GetType is unreliable for assemblies loaded in a non-default load context (BepInEx).</summary>
        public static Type Find(string fullName)
        {
            if (string.IsNullOrEmpty(fullName)) return null;
            if (cache.TryGetValue(fullName, out Type t)) return t;
            t = null;
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.IsDynamic) continue;
                // The first assembly in load order that has the type wins. An assembly that throws
                // is treated as not having it.
                try { t = a.GetType(fullName, false); } catch { t = null; }
                if (t != null) break;
            }
            cache[fullName] = t;
            return t;
        }

        public static Type FindIn(Assembly asm, string fullName)
        {
            // A null assembly goes straight to the global search.
            if (asm == null) return Find(fullName);
            try { return asm.GetType(fullName, false) ?? Find(fullName); }
            catch { return Find(fullName); }
        }
    }
}
