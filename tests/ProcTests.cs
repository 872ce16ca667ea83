/*
 * Checks per-second proc limits, the per-tick visual effect cap, and the exception guards the
 * plugin puts on game methods. AddOrbs measures how many orbs the manager accepted by comparing
 * its travelingOrbs count before and after, and Fire from GameTest does the same for projectiles.
 * The guard tests call guarded game methods with bad input and read Fixes.Counts and the log. One
 * test installs guards under its own Harmony id and removes them in finally, so other tests do not
 * run with those patches.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace LoopLagLimiter.Tests
{
    public class ProcTests : GameTest
    {
        public ProcTests(GameFixture f) : base(f) { }

        /// <summary>
        /// Refused orbs never join the list, so the difference in count is the number accepted.
        /// </summary>
        private static int AddOrbs(Func<Orb> make, int times)
        {
            var list = (IList)Probes.Member(OrbManager.instance, "travelingOrbs");
            int before = list.Count;
            for (int i = 0; i < times; i++) OrbManager.instance.AddOrb(make());
            return list.Count - before;
        }

        [Fact]
        public void ProcLimitsHoldPerSecondForBuiltInItemsAndTheExtraList()
        {
            Host.LoadStage("procs");
            // The Sentient Meat Hook limit is a per-second setting: with 3, five orbs give three,
            // and half a second later only one more of three is accepted.
            var hook = ProcLimits.Limits.Single(l => l.Label == "Sentient Meat Hook").PerSecond;
            using (Set(hook, 3))
            {
                Assert.Equal(3, AddOrbs(() => new BounceOrb { duration = 100f }, 5));
                Host.Frames(0.5f);
                Assert.Equal(1, AddOrbs(() => new BounceOrb { duration = 100f }, 3));
            }

            // Entries are Name=count, split by semicolons, and the entry with no count is ignored;
            // LightningOrb.Tesla limits only Tesla lightning, so the Ukulele orbs all pass, and
            // StickyBomb limits that projectile to one.
            using (Set(Plugin.ExtraProcLimits, "LightningOrb.Tesla=2; StickyBomb=1;junk"))
            {
                Assert.Equal(2, AddOrbs(() => new LightningOrb { duration = 100f, lightningType = LightningOrb.LightningType.Tesla }, 4));
                Assert.Equal(3, AddOrbs(() => new LightningOrb { duration = 100f, lightningType = LightningOrb.LightningType.Ukulele }, 3));
                var bomb = Prefab("StickyBomb", typeof(ProjectileController));
                Assert.Equal(1, Fire(bomb, 3));
            }
        }

        [Fact]
        public void VisualEffectsPastThePerTickCapAreSkipped()
        {
            Host.LoadStage("effects");
            // The first spawn by prefab makes one effect object; the index of that prefab is then
            // looked up in EffectCatalog among the first 100.
            var prefab = Prefab("OmniExplosionVFX", typeof(EffectComponent));
            EffectManager.SpawnEffect(prefab, new EffectData(), false);
            var index = Enumerable.Range(0, 100).Select(i => (EffectIndex)i).First(i => EffectCatalog.GetEffectDef(i).prefab == prefab);
            using (Set(Plugin.MaxEffectsPerTick, 5))
            {
                // A tick first, so this tick's count starts fresh; eight spawns under a cap of 5
                // add five objects, six in all, and on the next tick one more spawn makes seven.
                Host.Frames(Host.Tick);
                for (int i = 0; i < 8; i++) EffectManager.SpawnEffect(index, new EffectData(), false);
                Assert.Equal(6, Object.FindObjectsOfType(typeof(EffectComponent)).Length);
                Host.Frames(Host.Tick);
                EffectManager.SpawnEffect(index, new EffectData(), false);
                Assert.Equal(7, Object.FindObjectsOfType(typeof(EffectComponent)).Length);
            }
        }

        [Fact]
        public void GuardedMethodsSwallowNullReferencesCountThemAndLogOnlyTheFirst()
        {
            Host.LoadStage("guards");
            var shield = Spawn<HurtBox>("Shield");
            // Null input would throw inside the method; the guard returns false and counts every
            // call.
            Assert.False(shield.SimpleColliderBlockFilter(null));
            Assert.False(shield.SimpleColliderBlockFilter(null));
            Spawn<AttackSpeedPerNearbyCollider>("Bangle").ServerUpdateValuesFromInventory();
            Assert.True(Fixes.Counts["RoR2.HurtBox.SimpleColliderBlockFilter"] >= 2);
            Assert.True(Fixes.Counts["RoR2.AttackSpeedPerNearbyCollider.ServerUpdateValuesFromInventory"] >= 1);
            // Single over the whole session log: two suppressed calls on this method left only one
            // log line.
            Assert.Single(GameFixture.Log, l => l.Contains("Suppressed a NullReferenceException in RoR2.HurtBox.SimpleColliderBlockFilter"));

            int mark = Mark();
            Input.Press(KeyCode.F9);
            FrameLoop.Run(Host.Tick);
            Assert.Contains(LogSince(mark), l => l.Contains("-- Exceptions suppressed by LoopLagLimiter this session:")
                && l.Contains("RoR2.HurtBox.SimpleColliderBlockFilter x") && l.Contains("RoR2.AttackSpeedPerNearbyCollider.ServerUpdateValuesFromInventory x"));
        }

        /// <summary>
        /// Throws an exception other than a NullReferenceException, which the guard must let
        /// through.
        /// </summary>
        private sealed class Broken : ChatMessageBase
        {
            public override string ConstructChatString() { throw new InvalidOperationException("not a null reference"); }
        }

        [Fact]
        public void GuardListEntriesThatDoNotFitAreSkippedAndOtherExceptionsPassOn()
        {
            var h = new Harmony("tests.fixes");
            int mark = Mark();
            try
            {
                // Only Chat.SendBroadcastChat passes every check: nonsense lacks a colon,
                // RoR2.Nope is not found, GetDifficultyScaledCost returns a value, and empty
                // entries are skipped, so one method is guarded.
                Fixes.Install(h, "nonsense; RoR2.Nope:Fire ;;RoR2.Run:GetDifficultyScaledCost;RoR2.Chat:SendBroadcastChat");
                var log = LogSince(mark);
                Assert.Contains(log, l => l.EndsWith("Exception guard skipped, not Type:Method: nonsense"));
                Assert.Contains(log, l => l.EndsWith("Exception guard skipped, type not found: RoR2.Nope"));
                Assert.Contains(log, l => l.EndsWith("Exception guard skipped, no void or bool method RoR2.Run.GetDifficultyScaledCost"));
                Assert.Contains(log, l => l.EndsWith("Exception guards installed on 1 method(s)."));

                // With null, the guard swallows the null reference; Broken's
                // InvalidOperationException still reaches the caller.
                Chat.SendBroadcastChat(null);
                Assert.Throws<InvalidOperationException>(() => Chat.SendBroadcastChat(new Broken()));
            }
            finally { h.UnpatchAll(h.Id); }
        }
    }
}
