/*
 * Checks heavy load mode: when it starts and ends, which pickups it skips or sweeps, the Sky
 * Meadow rock ramp, and the item drop queue. Tests enter heavy load as EnterHeavyLoad does, with
 * one real one-second frame after the start grace and then more game time below the threshold, and
 * they leave it by lowering the FPS threshold through Set. LoadManager.HeavyLoad and
 * LoadManager.Queued are read directly, with counters and log slices for what was removed or
 * dropped.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace LoopLagLimiter.Tests
{
    public class LoadTests : GameTest
    {
        public LoadTests(GameFixture f) : base(f) { }

        [Fact]
        public void HeavyLoadStartsAfterTwoSecondsBelowAndEndsAfterThreeSecondsAboveItPlusFive()
        {
            using (Set(Plugin.HeavyLoadFps, 1))
            {
                Host.LoadStage("load");
                Host.Frames(10.1f);
                Thread.Sleep(1100);
                FrameLoop.Run(Host.Tick);
                // 1.9 s below the threshold is not enough; 0.2 s more passes two seconds, and
                // heavy load starts.
                Host.Frames(1.9f);
                Assert.False(LoadManager.HeavyLoad);
                Host.Frames(0.2f);
                Assert.True(LoadManager.HeavyLoad);

                // Real 10 ms frames bring the frame-time average above 1 + 5 FPS while the game
                // clock barely moves; the 3 s count starts there.
                var sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < 2600) { Thread.Sleep(10); FrameLoop.Run(0.001f); }
                // 2.6 s of game time is not yet enough above the exit level; 0.5 s more passes
                // three seconds and heavy load ends.
                Host.Frames(2.6f);
                Assert.True(LoadManager.HeavyLoad);
                Host.Frames(0.5f);
                Assert.False(LoadManager.HeavyLoad);
            }
        }

        [Fact]
        public void UnderHeavyLoadGoldAndPhysicsPickupsAreSkippedAndSweptButItemsAndCharactersStay()
        {
            GameObject groundGold = null, groundHeal = null;
            // Pickups placed during the stage callback, before heavy load begins, are swept once
            // it is on.
            EnterHeavyLoad(() =>
            {
                groundGold = Spawn<MoneyPickup>("BonusMoneyPack").gameObject;
                groundHeal = Spawn<HealthPickup>("HealPack").gameObject;
            });
            Assert.False(groundGold);
            Assert.False(groundHeal);

            // Gold and ammo made during heavy load are removed, while the item pickup with
            // GravitatePickup and the body carrying BuffPickup are kept.
            var gold = Spawn<MoneyPickup>("BonusMoneyPack").gameObject;
            var ammo = Spawn<AmmoPickup>("AmmoPack").gameObject;
            var item = Spawn<GenericPickupController>("GenericPickup").gameObject;
            item.AddComponent<GravitatePickup>();
            var living = Spawn<CharacterBody>("Beetle").gameObject;
            living.AddComponent<BuffPickup>();
            Host.Frames(Host.Tick);
            Assert.False(gold);
            Assert.False(ammo);
            Assert.True(item && living);
            Assert.True(Count("Physics pickup removed from the ground (heavy load): HealPack") > 0);
            Assert.True(Count("Gold nugget skipped (heavy load)") > 0);
        }

        [Fact]
        public void GoldIsSkippedWithoutHeavyLoadOnlyWhenEveryPlayerHasMaximumMoney()
        {
            // One player at int.MaxValue plus a master without PlayerCharacterMasterController:
            // gold is skipped even without heavy load, since only player masters are checked.
            Host.LoadStage("rich");
            var player = Spawn<CharacterMaster>("PlayerMaster");
            player.gameObject.AddComponent<PlayerCharacterMasterController>();
            player.money = int.MaxValue;
            Spawn<CharacterMaster>("LemurianMaster");
            var gold = Spawn<MoneyPickup>("BonusMoneyPack").gameObject;
            Host.Frames(Host.Tick);
            Assert.False(gold);

            // A second player with no money means not every player is at the maximum, so gold is
            // kept.
            var second = Spawn<CharacterMaster>("PlayerMaster");
            second.gameObject.AddComponent<PlayerCharacterMasterController>();
            gold = Spawn<MoneyPickup>("BonusMoneyPack").gameObject;
            Host.Frames(Host.Tick);
            Assert.True(gold);
        }

        [Fact]
        public void SkyMeadowRocksStopUnderHeavyLoadAndRampBackAfterIt()
        {
            // With a 10 s ramp: no rock fires right after heavy load ends, two of four fire 5.1 s
            // later, and three of three about 10 s later.
            using (Set(Plugin.RockRampSeconds, 10f))
            {
                EnterHeavyLoad();
                var rock = Prefab("SMMaulingRockLarge", typeof(ProjectileController));
                // Fire reports how many projectiles were added, so 0 means every rock was refused.
                Assert.Equal(0, Fire(rock, 2));
                using (Set(Plugin.HeavyLoadFps, 0))
                {
                    Host.Frames(Host.Tick);
                    Assert.False(LoadManager.HeavyLoad);
                    Assert.Equal(0, Fire(rock, 4));
                    Host.Frames(5.1f);
                    Assert.Equal(2, Fire(rock, 4));
                    Host.Frames(5f);
                    Assert.Equal(3, Fire(rock, 3));
                }
            }
        }

        [Fact]
        public void ItemDropsPastTheCapWaitAreReleasedAsItemsGoOrAtTheRateAfterwardAndDropWithTheStage()
        {
            using (Set(Plugin.MaxItemsOnGround, 2))
            using (Set(Plugin.QueuedItemsPerSecond, 2))
            {
                EnterHeavyLoad();
                var player = Body("Player", TeamIndex.Player, 100f, new Vector3(50, 0, 0));
                player.isPlayerControlled = true;
                var teleporter = Spawn<TeleporterInteraction>("Teleporter");
                // Five drops under a cap of 2: two reach the ground and three wait in the queue.
                for (int i = 0; i < 5; i++) PickupDropletController.CreatePickupDroplet(new PickupIndex(i), Vector3.zero, Vector3.zero);
                Assert.Equal(3, LoadManager.Queued);

                // Charging the teleporter with drops still waiting posts the chat warning; while
                // heavy load holds, no drop leaves the queue by rate.
                teleporter.isCharged = true;
                Host.Frames(0.6f);
                Assert.Equal(3, LoadManager.Queued);
                Assert.Contains(Chat.readOnlyLog, m => m.Contains("WAIT! 3 items have not dropped yet (item queue)."));

                var onGround = Object.FindObjectsOfType(typeof(GenericPickupController)).Cast<GenericPickupController>().ToArray();
                Assert.Equal(2, onGround.Length);
                // Picking one item up frees a slot on the ground, so one queued drop is released
                // within two ticks.
                onGround[0].AttemptGrant(player);
                Host.Frames(2 * Host.Tick);
                Assert.Equal(2, LoadManager.Queued);

                using (Set(Plugin.HeavyLoadFps, 0))
                {
                    // Threshold 0 ends heavy load; at 2 per second, 0.6 s releases one more drop,
                    // 2 left minus 1.
                    Host.Frames(0.6f);
                    Assert.Equal(1, LoadManager.Queued);
                    int mark = Mark();
                    // The last queued drop goes with the stage load and is logged.
                    Host.LoadStage("next");
                    Assert.Equal(0, LoadManager.Queued);
                    Assert.Contains(LogSince(mark), l => l.EndsWith("1 queued item drop(s) were left behind with the stage (same as items left on the ground)."));
                }
            }
        }
    }
}
