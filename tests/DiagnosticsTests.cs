/*
 * Checks the plugin's stall reports, the report cooldown and file cap, the manual report key and
 * the deep profile, by driving the shared game host and reading the plugin's log. Each test loads
 * its own stage and builds objects. It then calls Stall or Press, which both take a log mark, run
 * one frame and return only the lines written since the mark, so the assertions see just that
 * frame's output. All tests share one fixture, and the assembly disables parallel runs, so log
 * marks and Set scopes are not disturbed by other tests.
 */
using System.IO;
using System.Linq;
using System.Threading;
using HarmonyLib;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace LoopLagLimiter.Tests
{
    public class DiagnosticsTests : GameTest
    {
        public DiagnosticsTests(GameFixture f) : base(f) { }

        /// <summary>
        /// Sleeping ms of real time before running one frame makes that frame last at least ms,
        /// which is what the stall check measures.
        /// </summary>
        private static string[] Stall(int ms)
        {
            int mark = Mark();
            Thread.Sleep(ms);
            FrameLoop.Run(Host.Tick);
            return LogSince(mark);
        }

        /// <summary>
        /// Input.Press only queues the key; the frame run afterwards is where the plugin acts on
        /// it, so the report lands in the returned lines.
        /// </summary>
        private static string[] Press(KeyCode key)
        {
            int mark = Mark();
            Input.Press(key);
            FrameLoop.Run(Host.Tick);
            return LogSince(mark);
        }

        [Fact]
        public void AStalledFrameWritesAReportOfProbesErrorsLimitsAndWhatExists()
        {
            Host.LoadStage("stall");
            // Game time is run past three seconds before the stall, because, as the next test
            // shows, a stall right after a stage load writes no report.
            Host.Frames(3.1f);
            var player = Body("Player", TeamIndex.Player, 100f, Vector3.zero);
            var lemurian = Body("Lemurian", TeamIndex.Monster, 1000f, Vector3.zero);
            Spawn<CharacterBody>("Drone");
            var fireball = Spawn<ProjectileController>("FireMeatBall");
            // The damage names a player attacker and a projectile inflictor, so the report's probe
            // line ends with the attacker's name via the inflictor's name.
            lemurian.healthComponent.TakeDamage(new DamageInfo { attacker = player.gameObject, inflictor = fireball.gameObject, damage = 1f });
            // A negative cost triggers the price overflow fix, which the report then lists among
            // the limits that acted.
            Spawn<PurchaseInteraction>("Chest").Networkcost = -1;
            // Exactly one Unity error is logged before the stall, so the report's error section
            // counts 1 and shows the message once as 1x.
            Debug.LogError("Stand-in error");

            var log = Stall(300);
            Assert.Contains(log, l => l.Contains("STALL: one frame took"));
            Assert.Contains(log, l => l.EndsWith("HealthComponent.TakeDamage"));
            Assert.Contains(log, l => l.EndsWith("Player via FireMeatBall"));
            Assert.Contains(log, l => l.EndsWith("-- Unity errors/exceptions logged: 1"));
            Assert.Contains(log, l => l.Contains("1x  Stand-in error"));
            Assert.Contains(log, l => l.EndsWith("Price overflow fixed (cost set)"));
            // The Drone body never got a TeamComponent, so it is counted under ? beside Player 1
            // and Monster 1.
            Assert.Contains(log, l => l.Contains("Character bodies: 3  (by team: Player 1, Monster 1, ? 1)"));
            // The path is the text after the marker; reading that file proves the report on disk
            // holds the same content as the log.
            string saved = log.Single(l => l.Contains("Report saved: ")).Split("Report saved: ")[1];
            Assert.Contains("STALL: one frame took", File.ReadAllText(saved));
        }

        [Fact]
        public void ReportsKeepTheirCooldownFileCapAndTheManualKey()
        {
            Host.LoadStage("reports");
            Host.Frames(3.1f);
            // The second stage load is immediately followed by a stall, which gives no report; the
            // next stall reports, the third falls inside the cooldown, and with a 0.25 s cooldown
            // the fourth reports again.
            Host.LoadStage("reports");
            Assert.DoesNotContain(Stall(300), l => l.Contains("STALL: one frame took"));
            Assert.Contains(Stall(300), l => l.Contains("STALL: one frame took"));
            Assert.DoesNotContain(Stall(300), l => l.Contains("STALL: one frame took"));
            using (Set(Plugin.ReportCooldownSeconds, 0.25f))
                Assert.Contains(Stall(300), l => l.Contains("STALL: one frame took"));

            // With the file cap at 0, a manual F9 report is still logged but no file is written;
            // once the cap is restored, F9 saves again.
            using (Set(Plugin.MaxReportFiles, 0))
            {
                var log = Press(KeyCode.F9);
                Assert.Contains(log, l => l.EndsWith("manual: everything since last report"));
                Assert.DoesNotContain(log, l => l.Contains("Report saved: "));
            }
            Assert.Contains(Press(KeyCode.F9), l => l.Contains("Report saved: "));

            // A manual report in a stalled frame and the stall report both keep their file.
            using (Set(Plugin.ReportCooldownSeconds, 0f))
            {
                // With the cooldown at 0, the queued F9 and the stall both report in the same
                // frame; Distinct over whole lines needs two different saved paths.
                Input.Press(KeyCode.F9);
                Assert.Equal(2, Stall(300).Where(l => l.Contains("Report saved: ")).Distinct().Count());
            }
        }

        [Fact]
        public void TheDeepProfileTimesEveryBehaviourSplitsPullsByObjectAndRemovesOnlyItsOwnPatches()
        {
            Host.LoadStage("deep");
            // F10 toggles the deep profile; this first press turns it on.
            Assert.Contains(Press(KeyCode.F10), l => l.Contains("Deep profile ON: timing"));
            Assert.True(Deep.Enabled);
            // Two objects with the same name make the report show the RadialForce FixedUpdate time
            // with the object's name in brackets.
            Spawn<RadialForce>("MeatHookDelayedForce");
            Spawn<RadialForce>("MeatHookDelayedForce");
            Host.Frames(0.2f);
            var log = Press(KeyCode.F9);
            Assert.Contains(log, l => l.Contains("-- Deep profile: script Update/FixedUpdate/LateUpdate total"));
            Assert.Contains(log, l => l.EndsWith("RoR2.Orbs.OrbManager.FixedUpdate"));
            Assert.Contains(log, l => l.EndsWith("RoR2.RadialForce.FixedUpdate [MeatHookDelayedForce]"));

            // The second F10 turns the profile off; afterwards the only owner left on
            // OrbManager.FixedUpdate must be the plugin's GUID, so the profile's timing patches
            // are gone while the plugin's regular patch stays.
            Press(KeyCode.F10);
            Assert.False(Deep.Enabled);
            var owners = Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(OrbManager), "FixedUpdate")).Owners;
            Assert.Equal(new[] { Plugin.GUID }, owners.Distinct());
            // A report and a short run come first, so the last report covers only time with the
            // profile off and prints the off notice.
            Press(KeyCode.F9);
            Host.Frames(0.1f);
            Assert.Contains(Press(KeyCode.F9), l => l.Contains("(Deep profile is off. Press F10"));
        }
    }
}
