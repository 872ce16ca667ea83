using System.IO;
using System.Linq;
using BepInEx.Logging;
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
            var marked = Host.Game.MainModule.Types.SelectMany(t => t.Methods).Where(m => m.NoInlining)
                .Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n).ToArray();
            Assert.Equal(new[] { "CharacterMaster.GiveMoney", "CharacterMaster.set_money", "PickupDropletController.CreatePickupDroplet",
                "PurchaseInteraction.set_Networkcost", "Run.GetDifficultyScaledCost" }, marked);
            Assert.Contains(GameFixture.Log, l => l.StartsWith("[Info:LoopLagLimiter.Patcher] Disabled inlining for 5 method(s)"));

            int mark = Mark();
            LoopLagLimiterPatcher.Patch(Host.Game);
            Assert.Contains(LogSince(mark), l => l.StartsWith("[Info:LoopLagLimiter.Patcher] Disabled inlining for 0 method(s)"));
            Assert.DoesNotContain(BepInEx.Logging.Logger.Sources, s => s.SourceName == "LoopLagLimiter.Patcher");
        }

        [Fact]
        public void PluginLoadsAndWritesItsSevenSections()
        {
            string cfg = File.ReadAllText(Path.Combine(GameFixture.Root, "config", Plugin.GUID + ".cfg"));
            foreach (var section in new[] { "0. Troubleshooting", "1. General", "2. Limits", "3. Heavy load", "4. Fixes", "5. Proc limits", "6. Diagnostics" })
                Assert.Contains("[" + section + "]", cfg);
            Assert.Contains(GameFixture.Log, l => l.StartsWith("[Info:LoopLagLimiter] LoopLagLimiter 1.2.0 loaded."));
        }
    }
}
