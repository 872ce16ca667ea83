using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using LoopLagLimiter;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LoopLagLimiter.Tests
{
    /// <summary>Joins the plugin once, as the example host does, over a config file written in the old section layout.</summary>
    public sealed class GameFixture : ILogListener
    {
        public static readonly List<string> Log = new List<string>();
        public static string Root;
        public static LoopLagLimiter.Plugin Plugin;

        public GameFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "LoopLagLimiterTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Root, "config"));
            File.WriteAllText(Path.Combine(Root, "config", LoopLagLimiter.Plugin.GUID + ".cfg"),
                "[0. Troubleshooting]\nStartup trace logging = true\n\n[2. Limits]\nMax visual effects per tick = 60\n\n" +
                "[5. Diagnostics]\nEnable diagnostics = true\n\n[6. Heavy load]\nMax items on the ground = 40\n");
            BepInEx.Logging.Logger.Listeners.Add(this);
            Plugin = Host.Start(Root);
            Host.Frames(0.1f);
        }

        public void LogEvent(object sender, LogEventArgs e) { lock (Log) Log.Add("[" + e.Level + ":" + e.Source.SourceName + "] " + e.Data); }
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }

    [Collection("game")]
    public abstract class GameTest
    {
        protected GameTest(GameFixture fixture) { }

        /// <summary>Log lines written since the mark.</summary>
        protected static string[] LogSince(int mark) { lock (GameFixture.Log) return GameFixture.Log.Skip(mark).ToArray(); }
        protected static int Mark() { lock (GameFixture.Log) return GameFixture.Log.Count; }

        /// <summary>Sets a setting until the returned scope ends.</summary>
        protected static IDisposable Set<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            entry.Value = value;
            return new Undo(() => entry.Value = old);
        }

        private sealed class Undo : IDisposable
        {
            private readonly Action undo;
            public Undo(Action undo) { this.undo = undo; }
            public void Dispose() { undo(); }
        }

        protected static int Count(string key) { int n; Limiter.Counts.TryGetValue(key, out n); return n; }

        protected static T Spawn<T>(string name, Vector3 position = default) where T : Component
        {
            var go = new GameObject(name);
            go.transform.position = position;
            return go.AddComponent<T>();
        }

        /// <summary>A prefab as the game keeps it: inactive, copied by Instantiate.</summary>
        protected static GameObject Prefab(string name, params Type[] components)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            foreach (var t in components) go.AddComponent(t);
            return go;
        }

        /// <summary>Fires the prefab as the game does; returns how many projectiles it made.</summary>
        protected static int Fire(GameObject prefab, int times)
        {
            int before = UnityEngine.Object.FindObjectsOfType(typeof(ProjectileController)).Length;
            for (int i = 0; i < times; i++) ProjectileManager.instance.FireProjectile(new FireProjectileInfo { projectilePrefab = prefab });
            return UnityEngine.Object.FindObjectsOfType(typeof(ProjectileController)).Length - before;
        }

        protected static CharacterBody Body(string name, TeamIndex team, float health, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            go.AddComponent<TeamComponent>().teamIndex = team;
            go.AddComponent<HealthComponent>().health = health;
            return go.AddComponent<CharacterBody>();
        }

        /// <summary>
        /// Heavy load as the plugin detects it: a fresh stage, the 10 s start grace, one frame of a
        /// real second (the frame-time average takes it whole), then 2 s more below the threshold.
        /// </summary>
        protected static void EnterHeavyLoad(Action onStage = null)
        {
            Host.LoadStage("heavy");
            onStage?.Invoke();
            Host.Frames(10.1f);
            Thread.Sleep(1100);
            FrameLoop.Run(Host.Tick);
            Host.Frames(2.1f);
            Assert.True(LoadManager.HeavyLoad);
        }
    }
}
