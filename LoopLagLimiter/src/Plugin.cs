/*
 * Entry point that binds every setting, carries over values kept under older section names, and
 * then installs the Harmony hook groups that the troubleshooting switches allow. It also wires the
 * scene-load and setting-change events. BindConfig has to run before MigrateRenamedSections,
 * because the migration walks the Options list that binding fills. Both run before the installers,
 * so those installers see the migrated values. Each physics tick, FixedUpdate drives the queued
 * chain work, the money sweep and the load manager. When diagnostics are on, Update measures each
 * frame's time and GC counts into Frame.Current and Frame.Window, and a slow frame or the report
 * key writes a report to the log and to a file under the BepInEx root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LoopLagLimiter
{
    /// <summary>
    /// The soft dependency only makes BepInEx load this plugin after the Risk of Options plugin
    /// when that plugin is present; the game still starts without it, and any failure to register
    /// with it is caught further down in Awake.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also identifies the Harmony instance created in Awake, so every patch made by
        /// the installers is owned by this one id.
        /// </summary>
        public const string GUID = "com.Zenvinor.LoopLagLimiter";
        /// <summary>
        /// NAME names the report folder under the BepInEx root as well as appearing in the load
        /// message.
        /// </summary>
        public const string NAME = "LoopLagLimiter";
        public const string VERSION = "1.2.0";

        /// <summary>
        /// Assigned at the start of Awake and static so other classes can log through it; it is
        /// null before Awake runs.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Recorded in Awake from the thread that runs Awake; OnUnityLog counts only messages
        /// raised on this thread.
        /// </summary>
        internal static int MainThreadId;
        /// <summary>
        /// True only while WriteReport runs; OnUnityLog returns at once while it is set, so errors
        /// raised while a report is built are not added to the stats being reported.
        /// </summary>
        internal static bool Reporting;

        private Harmony harmony;
        /// <summary>
        /// A copy of DiagnosticsEnabled taken once in Awake, where the probes and the log listener
        /// are installed, so changing that setting later has no effect until restart.
        /// </summary>
        private bool diagnostics;
        /// <summary>
        /// Stopwatch timestamp of the previous Update; it is reset after a deep-profile toggle and
        /// after each report so that time is not counted into the next frame's duration.
        /// </summary>
        private long lastFrameTs;
        /// <summary>
        /// Counts report files saved this session, both to stop at MaxReportFiles and as the last
        /// part of each file name.
        /// </summary>
        private int reportsWritten;
        /// <summary>
        /// Set by the sceneLoaded handler and consumed and cleared by the next Update, so the long
        /// frame caused by a scene load never produces a stall report.
        /// </summary>
        private bool sceneLoadedThisFrame;
        private string reportDir;
        /// <summary>
        /// Counts LateUpdate calls while startup tracing is on, stopping at 400.
        /// </summary>
        private int traceFrames;

        // --- troubleshooting, general and limits (sections 0-2) ---
        internal static ConfigEntry<bool> InstallLimits;
        internal static ConfigEntry<bool> InstallProcLimits;
        internal static ConfigEntry<bool> RegisterRiskOfOptions;
        internal static ConfigEntry<bool> StartupTrace;
        /// <summary>
        /// Read by ApplyCatchUpCap in Start, after every scene load and whenever this setting
        /// changes.
        /// </summary>
        internal static ConfigEntry<float> MaxCatchUpSeconds;
        internal static ConfigEntry<int> MaxRadialForcesPerPrefab;
        internal static ConfigEntry<bool> DropDeadTargetOrbs;
        internal static ConfigEntry<int> MaxCampDirectorCredits;
        internal static ConfigEntry<string> CampDirectorNames;
        internal static ConfigEntry<int> MaxAliveProjectilesPerPrefab;
        internal static ConfigEntry<int> MaxAliveProjectilesTotal;
        internal static ConfigEntry<int> MaxEffectsPerTick;
        internal static ConfigEntry<int> MaxOnKillChainDepth;
        internal static ConfigEntry<int> MaxAliveOrbsPerType;
        internal static ConfigEntry<int> MaxFiredPerKindPerTick;
        internal static ConfigEntry<bool> PreventMoneyOverflow;
        internal static ConfigEntry<bool> PreventPriceOverflow;
        internal static ConfigEntry<bool> CapHalcyonWaveDirector;
        internal static ConfigEntry<int> MaxDeferredProcsPerTick;

        // --- heavy load (section 3) ---
        internal static ConfigEntry<int> HeavyLoadFps;
        internal static ConfigEntry<bool> PauseGoldNuggets;
        internal static ConfigEntry<bool> PausePhysicsPickups;
        internal static ConfigEntry<bool> SweepPickupsOnHeavyLoad;
        internal static ConfigEntry<bool> PauseSkyMeadowRocks;
        internal static ConfigEntry<float> RockRampSeconds;
        internal static ConfigEntry<int> MaxItemsOnGround;
        internal static ConfigEntry<int> QueuedItemsPerSecond;
        internal static ConfigEntry<bool> WarnBeforeLeaving;
        internal static ConfigEntry<float> WarnRadius;

        // --- fixes (section 4) ---
        internal static ConfigEntry<bool> SuppressKnownExceptions;
        internal static ConfigEntry<string> SuppressList;

        // --- proc limits (section 5) ---
        internal static ConfigEntry<string> ExtraProcLimits;

        // --- diagnostics (section 6) ---
        internal static ConfigEntry<bool> DiagnosticsEnabled;
        internal static ConfigEntry<int> StallThresholdMs;
        internal static ConfigEntry<float> ReportCooldownSeconds;
        internal static ConfigEntry<int> MaxReportFiles;
        internal static ConfigEntry<bool> AttributeSources;
        internal static ConfigEntry<string> DeepSplitTypes;
        internal static ConfigEntry<string> InspectTypes;
        internal static ConfigEntry<KeyboardShortcut> DeepToggleKey;
        internal static ConfigEntry<KeyboardShortcut> ReportKey;

        /// <summary>
        /// Stays at -1 until Awake stores the game's own Time.maximumDeltaTime; a negative setting
        /// restores this value.
        /// </summary>
        private float defaultMaxDeltaTime = -1f;
        /// <summary>
        /// Starts far in the past so the first stall of the session always passes the report
        /// cooldown.
        /// </summary>
        private float lastReportRealtime = -9999f;
        /// <summary>
        /// GC.CollectionCount for generations 0, 1 and 2 as recorded by ResetFrame; Update
        /// subtracts these to get each frame's collections.
        /// </summary>
        private readonly int[] gcAtFrameStart = new int[3];

        // Renamed sections, so settings kept by an existing config file (it only
        // writes keys it creates) are carried over instead of being forgotten.
        private static readonly string[,] RenamedSections = new string[,]
        {
            { "3. Fixes", "4. Fixes" },
            { "4. Proc limits", "5. Proc limits" },
            { "5. Diagnostics", "6. Diagnostics" },
            { "6. Heavy load", "3. Heavy load" },
        };

        /// <summary>
        /// Metadata kept beside each bound entry: the numeric range and step passed to B, which
        /// stay at 0, 0 and 1 when none are given, and whether the setting needs a restart.
        /// </summary>
        internal sealed class OptionInfo
        {
            /// <summary>
            /// Typed as ConfigEntryBase so entries of bool, int, float, string and key types share
            /// one list.
            /// </summary>
            public ConfigEntryBase Entry;
            public float Min, Max, Step;
            /// <summary>
            /// Set for settings that are only read in Awake, where hooks and listeners are
            /// installed once.
            /// </summary>
            public bool Restart;
        }

        /// <summary>
        /// Filled by BindConfig in binding order, including the per-second proc limit entries;
        /// static so other classes can read it, and walked by MigrateRenamedSections.
        /// </summary>
        internal static readonly List<OptionInfo> Options = new List<OptionInfo>();

        /// <summary>
        /// The order matters: config first, since Trace and every install check read entries; then
        /// migration; then hooks; then event wiring; and the frame timer last.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            MainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            // Until this returns StartupTrace is null, which is why Trace checks for null.
            BindConfig();
            // Runs before any installer reads config, so values carried over from old section
            // names are already in effect for this session.
            MigrateRenamedSections();
            harmony = new Harmony(GUID);

            Trace("Awake: config bound");
            // The guarded method list is passed as the raw semicolon-separated string from the
            // setting.
            if (SuppressKnownExceptions.Value) Fixes.Install(harmony, SuppressList.Value);
            Trace("Awake: exception guards done");
            // One switch gates three hook groups together; the per-tick calls in FixedUpdate check
            // the same switch again before running the money sweep and the load-manager ticks.
            if (InstallLimits.Value)
            {
                Limiter.Install(harmony);
                ChainGuard.Install(harmony);
                LoadManager.Install(harmony);
            }
            else Log.LogWarning("Troubleshooting: limit hooks NOT installed");
            Trace("Awake: limit hooks done");
            // Proc limit hooks have their own switch, independent of InstallLimits.
            if (InstallProcLimits.Value) ProcLimits.Install(harmony);
            else Log.LogWarning("Troubleshooting: proc limit hooks NOT installed");
            Trace("Awake: proc limit hooks done");

            // The flag is read once here: probes and the Unity log listener are only attached when
            // it is set, and OnDestroy checks the same field before detaching.
            diagnostics = DiagnosticsEnabled.Value;
            reportDir = Path.Combine(Paths.BepInExRootPath, NAME);
            if (diagnostics)
            {
                // Probes are installed only together with the log listener; both exist only in
                // diagnostics sessions.
                Probes.Install(harmony);
                Application.logMessageReceived += OnUnityLog;
            }

            // The game's own value has to be captured before the first change (a scene load can
            // come before Start), or a later -1 setting could not restore it.
            defaultMaxDeltaTime = Time.maximumDeltaTime;
            // On every scene load, each helper's per-scene state is reset and the catch-up cap is
            // reapplied without a log line; ApplyCatchUpCap returns early when the current value
            // already matches, so the write only happens if something else changed
            // maximumDeltaTime.
            SceneManager.sceneLoaded += delegate(Scene s, LoadSceneMode m)
            {
                Trace("scene loaded: " + s.name);
                sceneLoadedThisFrame = true;
                Limiter.OnSceneChange();
                ChainGuard.OnSceneChange();
                LoadManager.OnSceneChange();
                ProcLimits.OnSceneChange();
                ApplyCatchUpCap(false);
            };
            // Setting changes take effect immediately and are logged.
            MaxCatchUpSeconds.SettingChanged += delegate { ApplyCatchUpCap(true); };

            // Any exception from registration only produces a warning, so the remaining steps of
            // Awake still run and the settings stay editable in the .cfg file.
            if (RegisterRiskOfOptions.Value)
            {
                try { RiskOfOptionsCompat.TryRegister(); }
                catch (Exception e)
                {
                    Log.LogWarning("Risk of Options integration failed (the mod still works, edit the .cfg instead): " + e.Message);
                }
            }
            Trace("Awake: Risk of Options step done");

            // Starts the frame timer here so the first Update measures from the end of loading.
            lastFrameTs = Stopwatch.GetTimestamp();
            Log.LogInfo("LoopLagLimiter " + VERSION + " loaded." +
                        (diagnostics ? " Diagnostics ON: F9 = report now, F10 = toggle deep profile. Reports go to " + reportDir : string.Empty));
        }

        /// <summary>
        /// Applies the cap with logging once the plugin has started; Awake has already stored the
        /// game's default, so a -1 setting can restore it.
        /// </summary>
        private void Start()
        {
            Trace("Start: begin");
            ApplyCatchUpCap(true);
            Trace("Start: end (maximumDeltaTime=" + Time.maximumDeltaTime + ")");
        }

        /// <summary>
        /// The null check covers calls made before BindConfig has bound StartupTrace.
        /// </summary>
        internal static void Trace(string msg)
        {
            if (StartupTrace != null && StartupTrace.Value) Log.LogInfo("[trace] " + msg);
        }

        /// <summary>
        /// Traces only when frames 1, 10, 100 and 400 are reached, alongside Unity's frameCount.
        /// After 400 calls it stops counting, so later frames only cost one check.
        /// </summary>
        private void LateUpdate()
        {
            if (StartupTrace.Value && traceFrames < 400)
            {
                traceFrames++;
                if (traceFrames == 1 || traceFrames == 10 || traceFrames == 100 || traceFrames == 400)
                    Trace("frame " + traceFrames + " reached (Time.frameCount=" + Time.frameCount + ")");
            }
        }

        private void ApplyCatchUpCap(bool log)
        {
            float wanted = MaxCatchUpSeconds.Value;
            // A negative setting restores the default read in Awake; before Awake that default is
            // still -1, so the target is not above zero and nothing changes. Otherwise the value
            // never goes below one physics tick: 0 with a fixed step of 1/60 s becomes 0.0167 s,
            // and 0.1 allows about 6 ticks per frame.
            float target = wanted < 0f ? defaultMaxDeltaTime : Math.Max(wanted, Time.fixedDeltaTime);
            // Skips the write when the target is not positive or already within 0.0001 s of the
            // current value. For example, a scene-load call after Start with an unchanged 0.1
            // setting writes nothing.
            if (target <= 0f || Math.Abs(Time.maximumDeltaTime - target) < 0.0001f) return;
            Time.maximumDeltaTime = target;
            // The tick estimate is target divided by the fixed step; 0.1 with a 1/60 s step logs
            // about 6.
            if (log) Log.LogInfo(string.Format("Max catch-up per frame set to {0:0.###} s (about {1:0} physics ticks).",
                                               target, target / Time.fixedDeltaTime));
        }

        /// <summary>
        /// Binds the entry in the plugin's config file and records its slider range, step and
        /// restart flag in Options, so every setting bound here is also listed there.
        /// </summary>
        private ConfigEntry<T> B<T>(string section, string key, T def, string desc,
                                    float min = 0, float max = 0, float step = 1, bool restart = false)
        {
            var e = Config.Bind(section, key, def, desc);
            Options.Add(new OptionInfo { Entry = e, Min = min, Max = max, Step = step, Restart = restart });
            return e;
        }

        /// <summary>
        /// Reads the ConfigFile's OrphanedEntries through reflection, since the property may be
        /// non-public. These are values found in the file that no binding claimed. For each bound
        /// option whose section is a new name in RenamedSections, it looks up the same key under
        /// the old name. If a value is found, it applies that value to the option and drops the
        /// orphan. For example, a value saved under "3. Fixes" with the key "Suppress known
        /// exception spam" lands on the entry now in "4. Fixes". If the property is missing or
        /// holds no orphans, nothing happens.
        /// </summary>
        private void MigrateRenamedSections()
        {
            try
            {
                var prop = typeof(ConfigFile).GetProperty("OrphanedEntries",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var dict = prop == null ? null : prop.GetValue(Config, null) as Dictionary<ConfigDefinition, string>;
                if (dict == null || dict.Count == 0) return;

                int moved = 0;
                foreach (var opt in Options)
                {
                    var def = opt.Entry.Definition;
                    for (int i = 0; i < RenamedSections.GetLength(0); i++)
                    {
                        // Matching goes from the new section back to the old one, so "4. Fixes",
                        // which appears as both an old and a new name, cannot be confused with "4.
                        // Proc limits".
                        if (def.Section != RenamedSections[i, 1]) continue;
                        var oldDef = new ConfigDefinition(RenamedSections[i, 0], def.Key);
                        string val;
                        if (!dict.TryGetValue(oldDef, out val)) continue;
                        // SetSerializedValue parses the stored text the same way the file would
                        // have been read.
                        opt.Entry.SetSerializedValue(val);
                        dict.Remove(oldDef);
                        moved++;
                    }
                }
                // The visual effects limit was renamed within 2. Limits; old value is an integer.
                var ef = new ConfigDefinition("2. Limits", "Max visual effects per tick");
                string efVal;
                if (dict.TryGetValue(ef, out efVal))
                {
                    int old;
                    if (int.TryParse(efVal.Trim(), out old) && old > 0) MaxEffectsPerTick.Value = old;
                    dict.Remove(ef);
                    moved++;
                }
                // Saves only when something was carried over, so a normal start does not rewrite
                // the file.
                if (moved > 0)
                {
                    Config.Save();
                    Log.LogInfo("Carried over " + moved + " setting(s) from renumbered config sections.");
                }
            }
            catch (Exception e) { Log.LogWarning("Config section migration skipped: " + e.Message); }
        }

        /// <summary>
        /// Binding order decides the order of Options. Every entry goes through B except the
        /// per-second proc limits, which ProcLimits.Bind creates and which are added with a fixed 0
        /// to 200 range and step 1.
        /// </summary>
        private void BindConfig()
        {
            // The install switches are marked restart because Awake reads them only once, when it
            // installs hooks.
            InstallLimits = B("0. Troubleshooting", "Install limit hooks", true,
                "Troubleshooting: set false to skip all hooks in sections 2 (Limits) and 3 (Heavy load).", restart: true);
            InstallProcLimits = B("0. Troubleshooting", "Install proc limit hooks", true,
                "Troubleshooting: set false to skip all hooks in section 5 (Proc limits).", restart: true);
            RegisterRiskOfOptions = B("0. Troubleshooting", "Register Risk of Options page", true,
                "Set false to skip the in-game settings page (if Risk of Options causes problems).", restart: true);
            StartupTrace = B("0. Troubleshooting", "Startup trace logging", false,
                "Logs each startup step (and the first few hundred frames) so a stuck boot can be pinpointed.");

            // The range is -1 to 0.35 in steps of 0.01, so -1 (keep the game's value) can be
            // picked from the range.
            MaxCatchUpSeconds = B("1. General", "Max catch-up per frame (seconds)", 0.1f,
                "After a slow frame Unity runs extra physics ticks to catch up, which makes the next frame slow too (a lag spiral). " +
                "This caps the catch-up: 0.1 = at most ~6 ticks per frame, so the game only slows down when below ~10 FPS. " +
                "0 = one tick per frame (always slow-motion below 60 FPS). -1 = leave the game's default alone. " +
                "Based on NoFrameSkip by Tarnwick; don't run both.", -1, 0.35f, 0.01f);

            MaxRadialForcesPerPrefab = B("2. Limits", "Max pull effects per prefab", 25,
                "0 = off. Keeps at most this many RadialForce pull objects of one kind alive; the oldest is removed first. " +
                "Sentient Meat Hook spawns a pull (MeatHookDelayedForce) on every proc and big builds stack hundreds, each searching for targets every physics tick. " +
                "Only the pull is affected, not hook damage. Host only.", 0, 200, 1);
            DropDeadTargetOrbs = B("2. Limits", "Drop orbs whose target died", true,
                "Removes orbs (Polylute, Meat Hook, vine and lightning orbs) whose target has been destroyed. " +
                "They can never hit anything but otherwise keep updating, and can even outlive the stage.");
            MaxCampDirectorCredits = B("2. Limits", "Max camp director credits", 3000,
                "0 = off. When the teleporter finishes, its leftover monster credits go to the stage's camp director. " +
                "Deep into a loop that can be hundreds of thousands of credits, spent on an endless post-teleporter wave. This clamps camp directors to this many credits. " +
                "The main and teleporter directors are never touched. Host only.", 0, 50000, 500);
            CampDirectorNames = B("2. Limits", "Camp director names", "Camp",
                "Semicolon-separated GameObject name prefixes of the directors the credit cap applies to.");
            CapHalcyonWaveDirector = B("2. Limits", "Also cap Halcyon Shrine wave credits", true,
                "Apply the credit cap to the Halcyon Shrine's wave director (\"Activation and Tier Change Wave\"), " +
                "which was seen holding 650,000+ credits deep into a loop.");
            MaxAliveProjectilesPerPrefab = B("2. Limits", "Max alive projectiles per kind", 500,
                "0 = off. If this many projectiles of one kind (StickyBomb, FireMeatBall, LightningStake...) already exist, " +
                "new ones of that kind are not fired until some expire. Covers every item. " +
                "A heavily looped run had 10,577 Sticky Bombs alive at once (14 s of a 24 s frame). Only matters at that kind of scale. Host only.", 0, 5000, 50);
            MaxAliveProjectilesTotal = B("2. Limits", "Max alive projectiles total", 1000,
                "0 = off. Once this many projectiles of all kinds exist together, the big kinds (those with more than a tenth of this number alive, e.g. 100+ Sticky Bombs) " +
                "stop firing until the total drops. Small kinds (your skills, rare items, enemy attacks) keep working. " +
                "Testing saw 1,437 projectiles alive with every kind under its own cap. Host only.", 0, 10000, 50);
            MaxAliveOrbsPerType = B("2. Limits", "Max alive orbs per kind", 300,
                "0 = off. If this many orbs of one kind (Polylute, Meat Hook, Ukulele, healing orbs...) are already in flight, " +
                "new ones of that kind are not created until some land. Covers every item. " +
                "A heavily looped run had 1,500 Polylute orbs at once. Host only.", 0, 3000, 50);
            MaxFiredPerKindPerTick = B("2. Limits", "Max projectiles fired per kind per tick", 30,
                "0 = off. At most this many projectiles of one kind may be fired per physics tick (60 ticks per second). " +
                "Catches items that create and destroy projectiles faster than they live: Ghost Blades are capped by the game at 30 alive, so each new blade " +
                "destroys the oldest, and 4,960 were created and destroyed in one 33-second frame. Covers every item; projectiles that spawn allies are never limited. Host only.", 0, 500, 5);
            PreventMoneyOverflow = B("2. Limits", "Prevent money overflow", true,
                "Money is stored as an unsigned 32-bit number. Deep into a loop, per-kill gold makes it wrap past about 4.29 billion back to almost nothing, and the HUD shows anything above about 2.15 billion as negative. " +
                "This stops gains at 2,147,483,647 instead. Host only.");
            PreventPriceOverflow = B("2. Limits", "Prevent price overflow", true,
                "Chest, shrine and shop prices are base cost times a difficulty multiplier. Deep into a loop the result no longer fits and turns into a negative price. " +
                "Negative prices become 2,147,483,647 instead, the same number money stops at, so you can still buy things once your money reaches the maximum. Host only.");
            MaxOnKillChainDepth = B("2. Limits", "Max Gasoline chain depth", 20,
                "0 = off. Gasoline's on-kill explosion runs inside the death that triggered it, so a pack of low-health enemies can chain hundreds of explosions deep in one go and crash the game with a stack overflow (a total freeze). " +
                "Past this depth the next explosion is queued for the next physics tick instead. Every explosion still happens. Host only.", 0, 100, 1);
            // This is the only limit whose lower bound is above zero (10), since it sets a drain
            // rate rather than an on/off cap.
            MaxDeferredProcsPerTick = B("2. Limits", "Max queued Gasoline explosions per tick", 200,
                "How many queued Gasoline explosions run per physics tick (keeps a huge chain from becoming one huge frame).", 10, 2000, 10);
            MaxEffectsPerTick = B("2. Limits", "Visual effects per tick limit", 75,
                "0 = off. At most this many visual effects (explosions, lightning strikes, sparks...) are spawned per physics tick; the rest are skipped. " +
                "Purely visual: damage and procs are unaffected. Testing cut total stall time by about 70%. Lower = faster but fewer effects on screen.", 0, 1000, 5);

            // Used as the heavy-load threshold; 0 disables heavy-load mode as the description
            // states.
            HeavyLoadFps = B("3. Heavy load", "Heavy load below FPS", 15,
                "0 = never. When the average frame rate stays below this for 2 seconds, the game counts as under heavy load until it recovers " +
                "(above this + 5 FPS for 3 seconds). The settings below only act under heavy load, so normal runs are untouched.", 0, 60, 1);
            PauseGoldNuggets = B("3. Heavy load", "Pause gold nuggets", true,
                "Under heavy load, gold nuggets (Ghor's Tome bonus money packs) are not spawned: at that point enemies die instantly and hundreds of nuggets on the ground just add lag. " +
                "They are also skipped whenever every player's money is already at the maximum (money overflow guard), since they couldn't give anything. Host only.");
            PausePhysicsPickups = B("3. Heavy load", "Pause other physics pickups", true,
                "Under heavy load, other pickups that drop on the ground and fly to players are not spawned either: Monster Tooth healing orbs, " +
                "Bandolier ammo packs, buff pickups, and modded variants (e.g. ItemQualities' quality tiers). " +
                "Testing saw 100+ healing orbs and 70+ ammo packs at once. Real items, item drops and characters are never affected. Host only.");
            SweepPickupsOnHeavyLoad = B("3. Heavy load", "Clear pickups already on the ground", true,
                "When heavy load starts, and every second while it lasts, gold nuggets and other physics pickups already lying on the ground are removed too " +
                "(only the kinds paused above). Real items are never removed. Host only.");
            PauseSkyMeadowRocks = B("3. Heavy load", "Pause Sky Meadow falling rocks", true,
                "Sky Meadow keeps firing falling rocks for the whole stage, and they take hits like enemies, so every proc chain lands on them too. " +
                "Under heavy load no new rocks fall; rocks already falling are left alone. Host only.");
            RockRampSeconds = B("3. Heavy load", "Rock ramp-up after heavy load (seconds)", 60f,
                "After heavy load ends, falling rocks come back gradually: their rate climbs from none to normal over this many seconds. " +
                "If heavy load returns, they stop again. 0 = back to normal at once.", 0, 300, 10);
            MaxItemsOnGround = B("3. Heavy load", "Max items on the ground", 50,
                "0 = off. Under heavy load, once this many items are on the ground or falling, new item drops wait in a queue. " +
                "Each time the count drops below the limit (someone picks an item up), the next queued item drops where it would have. " +
                "Queued items left when the stage ends are lost, the same as items left on the ground. Host only.", 0, 500, 10);
            QueuedItemsPerSecond = B("3. Heavy load", "Queued items released per second", 2,
                "When heavy load ends, queued items drop at this rate until the queue is empty.", 1, 50, 1);
            WarnBeforeLeaving = B("3. Heavy load", "Warn before leaving with queued items", true,
                "While items are still queued, post a big red chat warning when a player is near a fully charged teleporter or a portal " +
                "(at most every 15 seconds), and once as soon as the teleporter finishes charging. Everyone sees it, with or without the mod. Host only.");
            WarnRadius = B("3. Heavy load", "Warning distance (meters)", 30f,
                "How close a player has to be to a charged teleporter or portal.", 5, 100, 5);

            // Both entries in this section need a restart, because Fixes.Install runs only in
            // Awake and receives the list as it stands then.
            SuppressKnownExceptions = B("4. Fixes", "Suppress known exception spam", true,
                "Catch NullReferenceExceptions from the methods below so the attack continues instead of aborting, and the full stack trace isn't logged every time (e.g. Resonance Disc beams hitting a blocker shield).", restart: true);
            SuppressList = B("4. Fixes", "Methods to guard",
                "RoR2.HurtBox:SimpleColliderBlockFilter;RoR2.AttackSpeedPerNearbyCollider:ServerUpdateValuesFromInventory",
                "Semicolon-separated Type:Method list. Only void or bool methods (bool returns false on error).", restart: true);

            // ProcLimits binds its own entries into the same config file before they are listed
            // here for the options page.
            ProcLimits.Bind(Config);
            foreach (var l in ProcLimits.Limits)
                Options.Add(new OptionInfo { Entry = l.PerSecond, Min = 0, Max = 200, Step = 1 });
            ExtraProcLimits = B("5. Proc limits", "Extra limits", string.Empty,
                "More per-second limits as Name=N;Name=N where Name is an orb class (e.g. VineOrb, LightningOrb.Tesla) or a projectile prefab (e.g. LightningStake). " +
                "Use diagnostics reports to find names.");

            // Needs a restart because Awake copies this value into the diagnostics field and
            // installs the probes and the log listener only then.
            DiagnosticsEnabled = B("6. Diagnostics", "Enable diagnostics", false,
                "Time the game's hot spots and write a report to BepInEx/LoopLagLimiter whenever a frame stalls. " +
                "Small overhead; turn on to find the cause of lag in your own runs.", restart: true);
            StallThresholdMs = B("6. Diagnostics", "Stall threshold (ms)", 250,
                "A frame that takes at least this long gets a report.", 50, 2000, 50);
            ReportCooldownSeconds = B("6. Diagnostics", "Report cooldown (seconds)", 3f,
                "Minimum real time between automatic reports.", 0, 30, 1);
            MaxReportFiles = B("6. Diagnostics", "Max report files per session", 60,
                "Stops writing report files after this many in one session.", 0, 500, 10);
            AttributeSources = B("6. Diagnostics", "Attribute sources", true,
                "Record who triggered each probe (projectile, orb type, attacker...).");
            DeepSplitTypes = B("6. Diagnostics", "Deep profile: split by object",
                "RoR2.RadialForce;RoR2.RTPCController;RoR2.DelayBlast;AkGameObj;RoR2.Projectile.ProjectileImpactExplosion;RoR2.ExperienceOrbBehavior",
                "Component types whose deep-profile time is broken down per GameObject name.");
            InspectTypes = B("6. Diagnostics", "Inspect component types",
                "RoR2.RadialForce;RoR2.RTPCController;AkGameObj;RoR2.DelayBlast",
                "Reports count these components and list which objects carry them.");
            // Checked with IsDown in each diagnostics Update; in one frame the toggle key takes
            // precedence over the report key.
            DeepToggleKey = B("6. Diagnostics", "Deep profile toggle key", new KeyboardShortcut(KeyCode.F10),
                "Times every component update in the game and all mods (hitch of a few seconds when toggled).");
            ReportKey = B("6. Diagnostics", "Report-now key", new KeyboardShortcut(KeyCode.F9),
                "Writes a report covering everything since the last one.");
        }

        // ------------------------------------------------------------------
        // per-frame accounting (diagnostics only)
        // ------------------------------------------------------------------

        private void OnDestroy()
        {
            // Uses the same field that guarded the subscription in Awake, so the handler is
            // removed exactly when it was added.
            if (diagnostics) Application.logMessageReceived -= OnUnityLog;
        }

        // Counts Unity errors and exceptions by kind, per frame and per report window.
        private static void OnUnityLog(string condition, string stackTrace, LogType type)
        {
            // Skips everything raised while a report is being written, then anything that is not
            // an error, exception or assert, then messages from other threads.
            if (Reporting) return;
            if (type != LogType.Error && type != LogType.Exception && type != LogType.Assert) return;
            if (System.Threading.Thread.CurrentThread.ManagedThreadId != MainThreadId) return;

            string frame = string.Empty;
            if (!string.IsNullOrEmpty(stackTrace))
            {
                // Keeps only the first stack line; if the trace starts with a line break, nl is 0
                // and the whole trace is kept.
                int nl = stackTrace.IndexOf('\n');
                frame = nl > 0 ? stackTrace.Substring(0, nl) : stackTrace;
                // Cuts the source location, so "RoR2.Foo.Bar () (at file:12)" becomes
                // "RoR2.Foo.Bar ()" and repeats of one error from one method share a key
                // regardless of line.
                int at = frame.IndexOf(" (at ", StringComparison.Ordinal);
                if (at > 0) frame = frame.Substring(0, at);
            }
            string msg = condition ?? string.Empty;
            // Messages are cut to 100 characters so long messages that differ only at the end
            // group together.
            if (msg.Length > 100) msg = msg.Substring(0, 100);
            string key = frame.Length > 0 ? msg + "  @ " + frame : msg;

            // Each error is counted twice: in the per-frame stats, which ResetFrame clears, and in
            // the window stats, which last until the next manual report.
            Frame.Current.UnityErrors++; Inc(Frame.Current.ErrorKinds, key);
            Frame.Window.UnityErrors++; Inc(Frame.Window.ErrorKinds, key);
        }

        /// <summary>
        /// A missing key reads as 0 through TryGetValue, so the first occurrence stores 1.
        /// </summary>
        internal static void Inc(Dictionary<string, int> d, string key)
        {
            int v; d.TryGetValue(key, out v);
            d[key] = v + 1;
        }

        // Runs once per physics tick, on the game thread: drains queued chain work,
        // sweeps money over the cap and ticks the heavy-load manager.
        private void FixedUpdate()
        {
            // Each step has its own try block, so a failure in one does not skip the others;
            // errors go only to the debug log. The queued chain work is drained even when
            // InstallLimits is off.
            try { ChainGuard.Drain(); } catch (Exception e) { Log.LogDebug(e.Message); }
            try { if (InstallLimits.Value) Limiter.MoneySweep(); } catch (Exception e) { Log.LogDebug(e.Message); }
            try { if (InstallLimits.Value) { LoadManager.Tick(); LoadManager.WarnTick(); LoadManager.SweepTick(); } }
            catch (Exception e) { Log.LogDebug(e.Message); }

            // Physics ticks are counted per frame and per window only in diagnostics sessions.
            if (!diagnostics) return;
            Frame.Current.FixedSteps++;
            Frame.Window.FixedSteps++;
        }

        private void Update()
        {
            // Runs every frame whether or not diagnostics or the limit hooks are on, and any
            // exception is silently ignored.
            try { LoadManager.OnFrame(); } catch { }
            if (!diagnostics) return;
            long now = Stopwatch.GetTimestamp();
            // The time between two Update calls covers the whole frame, including that frame's
            // physics ticks; a gap of half a second of Stopwatch ticks gives 500 ms.
            double ms = (now - lastFrameTs) * 1000.0 / Stopwatch.Frequency;
            lastFrameTs = now;

            Frame.Current.FrameMs = ms;
            Frame.Window.FrameMs += ms;
            Frame.Window.Frames++;
            if (ms > Frame.Window.WorstFrameMs) Frame.Window.WorstFrameMs = ms;
            // Each generation's collections since the last ResetFrame are stored for this frame
            // and added to the window total.
            for (int g = 0; g < 3; g++)
            {
                Frame.Current.GcDelta[g] = GC.CollectionCount(g) - gcAtFrameStart[g];
                Frame.Window.GcDelta[g] += Frame.Current.GcDelta[g];
            }

            try
            {
                // After a toggle the timer and frame stats are reset and the stall check is
                // skipped, so the hitch of switching deep profiling is never reported.
                if (DeepToggleKey.Value.IsDown())
                {
                    if (Deep.Enabled) Deep.Disable();
                    else Deep.Enable();
                    lastFrameTs = Stopwatch.GetTimestamp();
                    ResetFrame();
                    return;
                }
                else if (ReportKey.Value.IsDown())
                {
                    // A manual report covers the whole window and then starts a fresh one; it does
                    // not touch the automatic cooldown.
                    WriteReport(Frame.Window, "manual: everything since last report", isWindow: true);
                    Frame.Window = new FrameStats();
                }
            }
            catch (Exception e) { Log.LogError(e); }

            // The scene flag is cleared every frame, even when no stall is checked, so it only
            // suppresses the frame right after the load.
            bool sceneLoad = sceneLoadedThisFrame;
            sceneLoadedThisFrame = false;
            // Frames up to frameCount 10 are never reported, whatever their length.
            if (ms >= StallThresholdMs.Value && Time.frameCount > 10)
            {
                float rt = Time.realtimeSinceStartup;
                // A stall passes the cooldown if enough real time has passed since the last
                // automatic report, or if the stall is itself longer than the cooldown. With 3 s,
                // a 4000 ms frame one second after a report is still reported. With 0, every stall
                // passes.
                bool cooldown = rt - lastReportRealtime >= ReportCooldownSeconds.Value ||
                                ms >= ReportCooldownSeconds.Value * 1000.0;
                if (!sceneLoad && cooldown)
                {
                    lastReportRealtime = rt;
                    WriteReport(Frame.Current, string.Format("STALL: one frame took {0:0} ms", ms), isWindow: false);
                }
            }
            // Runs after the stall check, so the report sees this frame's counters before they are
            // cleared.
            ResetFrame();
        }

        /// <summary>
        /// Clears the per-frame stats, stores the GC counts for the next frame's deltas, and resets
        /// the probes' per-tick counters.
        /// </summary>
        private void ResetFrame()
        {
            Frame.Current.Clear();
            for (int g = 0; g < 3; g++) gcAtFrameStart[g] = GC.CollectionCount(g);
            Probes.ResetTickCounters();
        }

        /// <summary>
        /// Every report goes to the log line by line; a file is also written only while fewer than
        /// MaxReportFiles have been saved, so a setting of 0 gives log-only reports. Reporting is
        /// cleared in finally even if building or writing fails.
        /// </summary>
        private void WriteReport(FrameStats s, string title, bool isWindow)
        {
            Reporting = true;
            try
            {
                string text = ReportBuilder.Build(s, title, isWindow);
                foreach (var line in text.Split('\n')) Log.LogWarning(line.TrimEnd('\r'));

                if (reportsWritten < MaxReportFiles.Value)
                {
                    Directory.CreateDirectory(reportDir);
                    // Including the frame number and the session's report count keeps two reports
                    // from the same second, or from one frame (F9 in a stalled frame), from
                    // overwriting each other.
                    string file = Path.Combine(reportDir, string.Format("LoopLagLimiter_{0:yyyyMMdd_HHmmss}_f{1}_{2}.txt",
                                                                       DateTime.Now, Time.frameCount, reportsWritten + 1));
                    // The count only rises after the write succeeds, so a failed write does not
                    // use up the session's file budget; the name ends in "_f1234_3" for frame 1234
                    // and the third report.
                    File.WriteAllText(file, text);
                    reportsWritten++;
                    Log.LogWarning("Report saved: " + file);
                }
            }
            catch (Exception e) { Log.LogError("Failed to write report: " + e); }
            finally { Reporting = false; }
            // The timer restarts after the report, so the time spent building and writing it is
            // not counted as the next frame's length.
            lastFrameTs = Stopwatch.GetTimestamp();
        }
    }
}
