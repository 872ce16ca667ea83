// Stand-in for the Unity engine (UnityEngine.dll): time, the frame loop, logging and input.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        internal static double now, fixedNow;
        /// <summary>
        /// This is always the frame's time here, even inside FixedUpdate, where Unity returns
        /// fixedTime instead.
        /// </summary>
        public static float time { get { return (float)now; } }
        /// <summary>
        /// This also stays the frame's step during FixedUpdate, where Unity gives fixedDeltaTime.
        /// </summary>
        public static float deltaTime { get; internal set; }
        public static float fixedTime { get { return (float)fixedNow; } }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    /// <summary>The engine's own part of a frame, which the host drives (stand-in only).</summary>
    public static class FrameLoop
    {
        /// <summary>Runs one frame that took the given real seconds.</summary>
        public static void Run(float realSeconds)
        {
            Time.realtimeSinceStartup += realSeconds;
            Time.deltaTime = Math.Min(realSeconds, Time.maximumDeltaTime);
            Time.now += Time.deltaTime;
            Starts();
            while (Time.fixedNow + Time.fixedDeltaTime <= Time.now + 1e-6)
            {
                Time.fixedNow += Time.fixedDeltaTime;
                Send("FixedUpdate");
            }
            Time.frameCount++;
            Starts();
            Send("Update");
            Send("LateUpdate");
            Input.down.Clear();
        }

        private static MonoBehaviour[] Live()
        {
            return GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components)
                .OfType<MonoBehaviour>().Where(b => b.awoken && b.enabled).ToArray();
        }

        private static void Starts()
        {
            foreach (var b in Live())
                if (!b.started && b) { b.started = true; b.Send("Start"); }
        }

        private static void Send(string message)
        {
            foreach (var b in Live())
                if (b && b.started && b.enabled && b.gameObject.activeInHierarchy) b.Send(message);
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Raise(string condition, string stackTrace, LogType type) { logMessageReceived?.Invoke(condition, stackTrace, type); }
    }

    public static class Debug
    {
        public static void Log(object message) { Application.Raise(Convert.ToString(message), Environment.StackTrace, LogType.Log); }
        public static void LogWarning(object message) { Application.Raise(Convert.ToString(message), Environment.StackTrace, LogType.Warning); }
        public static void LogError(object message) { Application.Raise(Convert.ToString(message), Environment.StackTrace, LogType.Error); }
        public static void LogException(Exception e) { Application.Raise(e.GetType().Name + ": " + e.Message, e.StackTrace, LogType.Exception); }
    }

    public enum KeyCode
    {
        None = 0, F9 = 290, F10 = 291, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
        /// <summary>
        /// In this stub it is the same as GetKeyDown: true only in the frame after Press. Unity's
        /// GetKey stays true for every frame the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) { return down.Contains(key); }
        /// <summary>Stand-in only: the key counts as pressed (and held) during the next frame.</summary>
        public static void Press(KeyCode key) { down.Add(key); }
    }
}
