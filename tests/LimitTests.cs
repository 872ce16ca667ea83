/*
 * Checks the plugin's caps on pull effects per prefab, orbs per kind, director credits, money,
 * prices, projectiles and Gasoline kill chains. Each test builds objects with the GameTest
 * helpers, changes a setting inside a Set scope, runs frames and then counts what is left, reading
 * a destroyed Unity object as false. Cumulative counters from Limiter.Counts and log slices
 * between marks confirm what was removed or dropped. Line and Kill share the static player field,
 * so Kill works only after Line has set it.
 */
using System.Collections;
using System.Linq;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace LoopLagLimiter.Tests
{
    public class LimitTests : GameTest
    {
        public LimitTests(GameFixture f) : base(f) { }

        /// <summary>
        /// Reads OrbManager's travelingOrbs member through Probes.Member; its Count is the number
        /// of orbs in flight.
        /// </summary>
        private static IList Orbs() { return (IList)Probes.Member(OrbManager.instance, "travelingOrbs"); }

        /// <summary>
        /// Instantiate names each copy with a (Clone) suffix, so this counts live projectiles made
        /// from the named prefab.
        /// </summary>
        private static int Alive(string name)
        {
            return Object.FindObjectsOfType(typeof(ProjectileController)).Count(c => ((Component)c).gameObject.name == name + "(Clone)");
        }

        [Fact]
        public void PullsPastTheCapLoseTheOldestFreeStandingObject()
        {
            Host.LoadStage("pulls");
            // The counter keeps growing over the whole session, so the test compares against the
            // value read before it acts.
            int before = Count("RadialForce removed (MeatHookDelayedForce)");
            using (Set(Plugin.MaxRadialForcesPerPrefab, 3))
            {
                var prefab = Prefab("MeatHookDelayedForce", typeof(RadialForce));
                // Seven copies with a cap of 3: five free ones, one parented and one carrying a
                // CharacterBody. Only the free ones count toward the cap, so 5 - 3 = 2 of them go,
                // the two oldest, and the counter rises by 2.
                var first = Enumerable.Range(0, 5).Select(i => Object.Instantiate(prefab)).ToArray();
                var attached = Object.Instantiate(prefab);
                attached.transform.SetParent(new GameObject("Holder").transform);
                var living = Object.Instantiate(prefab);
                living.AddComponent<CharacterBody>();
                Host.Frames(0.1f);

                // Unity's bool conversion is false for a destroyed object, so these asserts check
                // which copies were destroyed.
                Assert.False(first[0]);
                Assert.False(first[1]);
                Assert.True(first.Skip(2).All(g => g));
                Assert.True(attached && living);
                Assert.Equal(before + 2, Count("RadialForce removed (MeatHookDelayedForce)"));
            }
        }

        [Fact]
        public void OrbsPastThePerKindCapAreRefusedAndOrbsWithADeadTargetAreDropped()
        {
            Host.LoadStage("orbs");
            using (Set(Plugin.MaxAliveOrbsPerType, 3))
            {
                // Five BounceOrbs under a cap of 3 leave three; a VoidLightningOrb is a different
                // kind with its own count, so it is accepted as the fourth.
                for (int i = 0; i < 5; i++) OrbManager.instance.AddOrb(new BounceOrb { duration = 100f });
                Assert.Equal(3, Orbs().Count);
                OrbManager.instance.AddOrb(new VoidLightningOrb { duration = 100f });
                Assert.Equal(4, Orbs().Count);
            }

            // A fresh stage empties the orb list; the orb whose target object was destroyed is
            // dropped within the following frames, and the other stays.
            Host.LoadStage("orbs");
            var target = Spawn<HurtBox>("Target");
            OrbManager.instance.AddOrb(new BounceOrb { duration = 100f, target = target });
            OrbManager.instance.AddOrb(new BounceOrb { duration = 100f, target = Spawn<HurtBox>("Alive") });
            Object.Destroy(target.gameObject);
            Host.Frames(0.1f);
            Assert.Single(Orbs());
        }

        [Fact]
        public void DirectorCreditsAreCappedOnCampAndHalcyonDirectorsOnly()
        {
            Host.LoadStage("directors");
            // The camp and Halcyon directors are picked out by these GameObject names; the plain
            // Director must go uncapped, its credit still rising past 100000 after a tick.
            var camp = Spawn<CombatDirector>("Camp Director");
            var halcyon = Spawn<CombatDirector>("Activation and Tier Change Wave Director");
            var main = Spawn<CombatDirector>("Director");
            foreach (var d in new[] { camp, halcyon, main }) d.monsterCredit = 100000f;
            // One tick brings both capped directors under 3001 credits.
            Host.Frames(Host.Tick);
            Assert.True(camp.monsterCredit < 3001f && halcyon.monsterCredit < 3001f);
            Assert.True(main.monsterCredit > 100000f);

            halcyon.monsterCredit = 100000f;
            // With the Halcyon cap off, that director keeps its credit; Set restores the setting
            // at the end of this one statement.
            using (Set(Plugin.CapHalcyonWaveDirector, false)) Host.Frames(Host.Tick);
            Assert.True(halcyon.monsterCredit > 100000f);
        }

        [Fact]
        public void MoneyStopsAtIntMaxThroughGainsTheSetterAndTheSweep()
        {
            Host.LoadStage("money");
            var master = Spawn<CharacterMaster>("Master");
            // 2,000,000,000 + 100 stays below int.MaxValue (2,147,483,647), but adding 500,000,000
            // would give 2,500,000,100, so GiveMoney stops at int.MaxValue.
            master.money = 2000000000u;
            master.GiveMoney(100u);
            Assert.Equal(2000000100u, master.money);
            master.GiveMoney(500000000u);
            Assert.Equal((uint)int.MaxValue, master.money);

            // The money setter clamps as well: 3,000,000,000 becomes int.MaxValue.
            master.money = 3000000000u;
            Assert.Equal((uint)int.MaxValue, master.money);

            // Writing the backing field directly skips both clamped paths, so only the sweep,
            // given ten ticks, can bring the value back down.
            typeof(CharacterMaster).GetField("_money", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(master, 4000000000u);
            Host.Frames(10 * Host.Tick);
            Assert.Equal((uint)int.MaxValue, master.money);
        }

        [Fact]
        public void NegativePricesBecomeIntMax()
        {
            Host.LoadStage("prices");
            // A coefficient of 2 gives an ordinary scaled cost of 59 for a base of 25; at 1e9 the
            // result is too large for an int and is held at int.MaxValue.
            Run.instance.difficultyCoefficient = 2f;
            Assert.Equal(59, Run.instance.GetDifficultyScaledCost(25));
            Run.instance.difficultyCoefficient = 1e9f;
            Assert.Equal(int.MaxValue, Run.instance.GetDifficultyScaledCost(25));

            var chest = Spawn<PurchaseInteraction>("Chest");
            // The Networkcost setter turns a negative cost into int.MaxValue, and keeps the raw -7
            // when PreventPriceOverflow is off.
            chest.Networkcost = -7;
            Assert.Equal(int.MaxValue, chest.cost);
            using (Set(Plugin.PreventPriceOverflow, false))
            {
                chest.Networkcost = -7;
                Assert.Equal(-7, chest.cost);
            }
        }

        [Fact]
        public void ProjectileCapsHoldPerKindInTotalAndPerTickButNeverBlockAllySpawners()
        {
            // stage loads a new stage and makes new prefabs, so each of the three scenarios below
            // starts on its own stage.
            GameObject bomb = null, blade = null, ally = null;
            System.Action stage = () =>
            {
                Host.LoadStage("projectiles");
                bomb = Prefab("StickyBomb", typeof(ProjectileController));
                blade = Prefab("GhostBlade", typeof(ProjectileController));
                // ProjectileSpawnMaster marks an ally spawner, which none of the projectile caps
                // may block.
                ally = Prefab("BeetleQueenSpit", typeof(ProjectileController), typeof(ProjectileSpawnMaster));
            };
            stage();
            using (Set(Plugin.MaxFiredPerKindPerTick, 0))
            using (Set(Plugin.MaxAliveProjectilesTotal, 0))
            using (Set(Plugin.MaxAliveProjectilesPerPrefab, 4))
            {
                // Only the per-prefab cap of 4 is on: six bombs, a tick, then two more still leave
                // four, while all six ally spits live.
                Fire(bomb, 6);
                Host.Frames(Host.Tick);
                Fire(bomb, 2);
                Assert.Equal(4, Alive("StickyBomb"));
                Fire(ally, 6);
                Assert.Equal(6, Alive("BeetleQueenSpit"));
            }

            stage();
            using (Set(Plugin.MaxAliveProjectilesPerPrefab, 0))
            using (Set(Plugin.MaxFiredPerKindPerTick, 3))
            {
                // Per-tick cap 3: five blades in one tick make three; after a tick another five
                // make three more, six in all.
                Fire(blade, 5);
                Host.Frames(Host.Tick);
                Assert.Equal(3, Alive("GhostBlade"));
                Fire(blade, 5);
                Assert.Equal(6, Alive("GhostBlade"));
            }

            stage();
            using (Set(Plugin.MaxAliveProjectilesPerPrefab, 0))
            using (Set(Plugin.MaxFiredPerKindPerTick, 0))
            using (Set(Plugin.MaxAliveProjectilesTotal, 10))
            {
                // Total cap 10: ten bombs fill it, the extra bomb is refused, and of the two
                // blades fired afterwards one is made.
                Fire(bomb, 10);
                Host.Frames(Host.Tick);
                Fire(bomb, 1);
                Fire(blade, 2);
                Assert.Equal(10, Alive("StickyBomb"));
                Assert.Equal(1, Alive("GhostBlade"));
            }
        }

        [Fact]
        public void GasolineChainsPastTheDepthAreDeferredAndDrainedUntilAllExplode()
        {
            using (Set(Plugin.MaxDeferredProcsPerTick, 10))
            {
                Host.LoadStage("chain");
                // Sixty Lemurians with 1 health, 10 units apart from x = 0, and a player at x =
                // -100 holding one Gasoline.
                var line = Line(60);
                Kill(line[0]);
                // Killing the first body kills 21 inside the Kill call; the rest are queued and,
                // at 10 per tick, all are dead within 0.1 s.
                Assert.Equal(21, line.Count(b => !b));
                Host.Frames(0.1f);
                Assert.True(line.All(b => !b));

                using (Set(Plugin.MaxOnKillChainDepth, 0))
                {
                    Host.LoadStage("chain");
                    line = Line(60);
                    Kill(line[0]);
                    Assert.True(line.All(b => !b));
                }

                using (Set(Plugin.MaxOnKillChainDepth, 1))
                {
                    Host.LoadStage("chain");
                    line = Line(5);
                    // Depth 1 leaves an explosion queued; loading a stage before any frame runs
                    // drops it, and the log reports the count.
                    Kill(line[0]);
                    int mark = Mark();
                    Host.LoadStage("chain");
                    Assert.Contains(LogSince(mark), l => l.Contains("1 queued Gasoline explosion(s) were dropped with the stage."));
                }
            }
        }

        [Fact]
        public void QueuedGasolineExplosionsRunAtMostThePerTickNumber()
        {
            using (Set(Plugin.MaxOnKillChainDepth, 1))
            using (Set(Plugin.MaxDeferredProcsPerTick, 10))
            {
                // One kill in the middle blows up a ring of 12; each of their (queued) explosions
                // reaches only the one outer enemy behind it.
                Host.LoadStage("chain");
                // Line(1) makes the player and one center Lemurian at the origin.
                var center = Line(1)[0];
                var outer = new CharacterBody[12];
                for (int i = 0; i < 12; i++)
                {
                    var at = new Vector3((float)System.Math.Cos(i * System.Math.PI / 6), 0, (float)System.Math.Sin(i * System.Math.PI / 6));
                    // Ring bodies sit at radius 10 and outer bodies at radius 20 along the same 12
                    // directions, 30 degrees apart.
                    Body("Ring", TeamIndex.Monster, 1f, at * 10f);
                    outer[i] = Body("Outer", TeamIndex.Monster, 1f, at * 20f);
                }
                // At depth 1 the center's explosion kills the ring at once, but the ring's
                // explosions are queued, so no outer body dies yet; ten die on the first tick and
                // the last two on the next.
                Kill(center);
                Assert.True(outer.All(b => b));
                Host.Frames(Host.Tick);
                Assert.Equal(10, outer.Count(b => !b));
                Host.Frames(Host.Tick);
                Assert.True(outer.All(b => !b));
            }
        }

        /// <summary>
        /// Set by Line and used by Kill as the attacker, so each Kill needs a prior Line.
        /// </summary>
        private static CharacterBody player;

        private static CharacterBody[] Line(int n)
        {
            player = Body("Player", TeamIndex.Player, 100f, new Vector3(-100, 0, 0));
            // One Gasoline on the player makes each kill ignite and explode onto nearby enemies.
            player.igniteOnKillCount = 1;
            return Enumerable.Range(0, n).Select(i => Body("Lemurian", TeamIndex.Monster, 1f, new Vector3(10 * i, 0, 0))).ToArray();
        }

        /// <summary>
        /// 5 damage against 1 health kills the body.
        /// </summary>
        private static void Kill(CharacterBody b) { b.healthComponent.TakeDamage(new DamageInfo { attacker = player.gameObject, damage = 5f }); }
    }
}
