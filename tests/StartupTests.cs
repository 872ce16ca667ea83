/*
 * Checks start-up: the preloader patcher's NoInlining marks, the config sections and the carrying
 * over of old ones, the catch-up setting, trace logging, and the Risk of Options settings page.
 * Most tests read what the shared fixture left behind when it started the plugin over a config in
 * the old section layout, so they depend on that file and on the startup lines in GameFixture.Log.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using UnityEngine;
using LoopLagLimiter.Patcher;
using Mono.Cecil;
using Xunit;

namespace LoopLagLimiter.Tests
{
    public class StartupTests : GameTest
    {
        public StartupTests(GameFixture f) : base(f) { }

        [Fact]
        public void PatcherMarksTheGameMethodsNoInliningCountsOnlyNewFlagsAndRemovesItsSource()
        {
            // Every method in the game module flagged NoInlining, as sorted Type.Method names,
            // must be exactly the five the plugin hooks.
            var marked = Host.Game.MainModule.Types.SelectMany(t => t.Methods).Where(m => m.NoInlining)
                .Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n).ToArray();
            Assert.Equal(new[] { "CharacterMaster.GiveMoney", "CharacterMaster.set_money", "PickupDropletController.CreatePickupDroplet",
                "PurchaseInteraction.set_Networkcost", "Run.GetDifficultyScaledCost" }, marked);
            Assert.Contains(GameFixture.Log, l => l.StartsWith("[Info:LoopLagLimiter.Patcher] Disabled inlining for 5 method(s)"));

            int mark = Mark();
            // A second run over the same module finds those flags already set and reports 0;
            // afterwards the patcher's log source must be gone.
            LoopLagLimiterPatcher.Patch(Host.Game);
            Assert.Contains(LogSince(mark), l => l.StartsWith("[Info:LoopLagLimiter.Patcher] Disabled inlining for 0 method(s)"));
            Assert.DoesNotContain(BepInEx.Logging.Logger.Sources, s => s.SourceName == "LoopLagLimiter.Patcher");
        }

        [Fact]
        public void PluginLoadsAndWritesItsSevenSections()
        {
            string cfg = File.ReadAllText(Path.Combine(GameFixture.Root, "config", Plugin.GUID + ".cfg"));
            // All seven section headers must be present in the file written at start.
            foreach (var section in new[] { "0. Troubleshooting", "1. General", "2. Limits", "3. Heavy load", "4. Fixes", "5. Proc limits", "6. Diagnostics" })
                Assert.Contains("[" + section + "]", cfg);
            Assert.Contains(GameFixture.Log, l => l.StartsWith("[Info:LoopLagLimiter] LoopLagLimiter 1.2.0 loaded."));
        }

        [Fact]
        public void SettingsFromRenumberedSectionsAreCarriedOverAndTheOldKeysDropped()
        {
            // The fixture wrote these under old headings: diagnostics under 5. Diagnostics, 40
            // under 6. Heavy load, and 60 under an old key name in 2. Limits; all three carry over
            // and the old sections and key are removed.
            Assert.True(Plugin.DiagnosticsEnabled.Value);
            Assert.Equal(40, Plugin.MaxItemsOnGround.Value);
            Assert.Equal(60, Plugin.MaxEffectsPerTick.Value);
            Assert.Contains(GameFixture.Log, l => l.EndsWith("Carried over 3 setting(s) from renumbered config sections."));
            string cfg = File.ReadAllText(Path.Combine(GameFixture.Root, "config", Plugin.GUID + ".cfg"));
            Assert.DoesNotContain("[5. Diagnostics]", cfg);
            Assert.DoesNotContain("[6. Heavy load]", cfg);
            Assert.DoesNotContain("Max visual effects per tick =", cfg);
        }

        [Fact]
        public void CatchUpIsSetAtStartAndOnChangeNeverBelowOneTickAndMinusOneRestoresTheGameValue()
        {
            // 0.1 is the value set at start; 0 is raised to one tick, logged as 0.017 s, -1 gives
            // back the game's 0.3333, and leaving each scope restores 0.1.
            Assert.Equal(0.1f, Time.maximumDeltaTime, 4);
            int mark = Mark();
            using (Set(Plugin.MaxCatchUpSeconds, 0f)) Assert.Equal(Host.Tick, Time.maximumDeltaTime, 5);
            using (Set(Plugin.MaxCatchUpSeconds, -1f)) Assert.Equal(0.3333f, Time.maximumDeltaTime, 4);
            Assert.Equal(0.1f, Time.maximumDeltaTime, 4);
            Assert.Contains(LogSince(mark), l => l.EndsWith("Max catch-up per frame set to 0.017 s (about 1 physics ticks)."));
        }

        [Fact]
        public void StartupTraceLogsTheStartStepsAndFrames()
        {
            // A hundred ticks make sure the frame 100 trace line has been written.
            Host.Frames(100 * Host.Tick);
            foreach (var step in new[] { "Awake: config bound", "Awake: exception guards done", "Awake: limit hooks done",
                "Awake: proc limit hooks done", "Awake: Risk of Options step done", "Start: end (maximumDeltaTime=0.1)",
                "frame 1 reached", "frame 10 reached", "frame 100 reached" })
                Assert.Contains(GameFixture.Log, l => l.StartsWith("[Info:LoopLagLimiter] [trace] " + step));
        }

        [Fact]
        public void SettingsPageIsRegisteredWithRangesIconAndRestartMarks()
        {
            var page = ModSettingsManager.Pages[Plugin.GUID];
            // Every option listed in Plugin.Options appears on the page.
            Assert.Equal(Plugin.Options.Count, page.Options.Count);
            Assert.Contains(GameFixture.Log, l => l.EndsWith("Risk of Options page registered (" + Plugin.Options.Count + " settings)."));
            Assert.StartsWith("Performance fixes", page.Description);
            Assert.Equal(64, page.Icon.texture.width);

            // The catch-up slider runs from -1 to 0.35 in steps of 0.01, so the -1 value that
            // restores the game's value can be chosen.
            var catchUp = (StepSliderConfig)page.Options.Single(o => o.Entry.Definition.Key == "Max catch-up per frame (seconds)").Config;
            Assert.Equal(new[] { -1f, 0.35f, 0.01f }, new[] { catchUp.min, catchUp.max, catchUp.increment });
            Assert.Equal("{0:0.00}", catchUp.FormatString);
            var pulls = (IntSliderConfig)page.Options.Single(o => o.Entry.Definition.Key == "Max pull effects per prefab").Config;
            Assert.Equal(new[] { 0, 200 }, new[] { pulls.min, pulls.max });
            // Changing DiagnosticsEnabled needs a restart, while the stall threshold takes effect
            // without one.
            Assert.True(page.Options.Single(o => o.Entry == Plugin.DiagnosticsEnabled).Config.restartRequired);
            Assert.False(page.Options.Single(o => o.Entry == Plugin.StallThresholdMs).Config.restartRequired);

            // Without the settings-page mod nothing is registered and nothing is said.
            var info = Chainloader.PluginInfos["com.rune580.riskofoptions"];
            // Removing the entry makes TryRegister see the mod as absent; finally puts it back
            // even if TryRegister throws.
            Chainloader.PluginInfos.Remove("com.rune580.riskofoptions");
            int mark = Mark();
            try { RiskOfOptionsCompat.TryRegister(); }
            finally { Chainloader.PluginInfos["com.rune580.riskofoptions"] = info; }
            Assert.Empty(LogSince(mark));
        }
    }
}
