/*
 * Checks the body powers in two ways: through separate example processes, with and without Fusion,
 * and directly in this process through the shared Host and the static Powers state. The in-process
 * tests share one host. So each test that changes the avatar, the owner flag, strength,
 * immortality or the health mode puts it back in a finally block. The owner-less test asserts
 * those defaults: IsOwner false, strength index 0 and health mode Normal.
 */
using Example;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using UnityEngine;
using VelraNia;
using Xunit;

namespace Tests
{
    [Collection("Mod")]
    public sealed class PowerTests
    {
        private readonly Host host;
        public PowerTests(HostFixture f) { host = f.Host; }

        [Fact]
        public void WithoutFusionSizeStaysNormalAndInALobbyItScalesFromTheNaturalHeight()
        {
            string[] solo = Play.Run("gesture", "tap BODY", "tap GIANT", "state", "menu");
            Assert.Equal(("Normal", "none"), (Play.Get(solo[3], "size"), Play.Get(solo[3], "override")));
            Assert.Contains("\nSize changer needs Fusion installed\n", solo[4]);

            // Giant 4.4 and Tiny 0.616 are 2.5 and 0.35 times 1.76; after "avatar 2", Tiny becomes
            // 0.7, again 0.35 times 2, so the override follows the new avatar's height.
            string[] o = Play.Run(Play.NewDir(), true, "gesture", "tap BODY", "tap GIANT", "state", "tap TINY", "state", "avatar 2", "state", "tap NORMAL", "state");
            Assert.Equal(("Giant", "4.4"), (Play.Get(o[3], "size"), Play.Get(o[3], "override")));
            Assert.Equal(("Tiny", "0.616"), (Play.Get(o[5], "size"), Play.Get(o[5], "override")));
            Assert.Equal(("Tiny", "0.7"), (Play.Get(o[7], "size"), Play.Get(o[7], "override")));
            Assert.Equal(("Normal", "none", ""), (Play.Get(o[9], "size"), Play.Get(o[9], "override"), Play.Get(o[9], "error")));
        }

        [Fact]
        public void ATallerAvatarGivesTheBodyPoseALargerScale()
        {
            try
            {
                host.SwitchAvatar(2.5f);
                // 2.5 / 1.76 is about 1.42, compared to two decimal places.
                Assert.Equal(2.5f / 1.76f, Core.Pose.scale, 2);
            }
            finally
            {
                // Going back to 1.76 returns the pose scale to 1 for the other tests on this host.
                host.SwitchAvatar(1.76f);
            }
            Assert.Equal(1f, Core.Pose.scale, 2);
        }

        /// <summary>
        /// Read again on every use from the current rig's health.
        /// </summary>
        private static Player_Health Health => BoneLib.Player.RigManager.health.TryCast<Player_Health>();

        [Fact]
        public void WithoutTheOwnerTheBodyPageIsLockedAndNoPowerWorks()
        {
            Assert.False(Powers.IsOwner);
            Play.Open(host, "BODY");
            string menu = host.MenuText();
            Assert.Contains("\nLOCKED\n", menu);
            Assert.DoesNotContain("ONE PUNCH", menu);
            // These set the powers on Powers directly, without the owner; the damage assert then
            // shows that the strength was refused and immortality had no effect.
            Powers.SetStrength(4);
            Powers.Immortal = true;
            try
            {
                host.Frames(2);
                float before = Health.curr_Health;
                host.Execute("damage 5");
                Assert.Equal((0, HealthMode.Normal, before - 5f), (Powers.StrengthIndex, Health.healthMode, Health.curr_Health));
                // Even with a strength picked, a hit without the owner keeps its damage.
                Powers.StrengthIndex = 4;
                Assert.Equal(10f, host.Punch(10f));
            }
            finally
            {
                Powers.Immortal = false;
                Powers.StrengthIndex = 0;
            }
        }

        [Fact]
        public void BehindTheOwnerCheckImmortalityHoldsAndStrengthMultipliesOnlyOwnMeleeHits()
        {
            // Only a test's own assignment passes the owner check.
            Powers.IsOwner = true;
            // Starting from Mortal lets the second tap be checked as restoring Mortal rather than
            // falling back to Normal.
            Health.healthMode = HealthMode.Mortal;
            try
            {
                Play.Open(host, "BODY");
                Assert.Contains("\nONE PUNCH\n", host.MenuText());
                host.Execute("tap Immortality");
                host.Frames(2);
                float before = Health.curr_Health;
                host.Execute("damage 50");
                // Invincible, and 50 damage leaves the health unchanged.
                Assert.Equal((HealthMode.Invincible, before), (Health.healthMode, Health.curr_Health));
                host.Execute("tap Immortality");
                host.Frames(2);
                Assert.Equal(HealthMode.Mortal, Health.healthMode);

                host.Execute("tap 8x");
                // 8x turns the 10 damage punch into 80.
                Assert.Equal(80f, host.Punch(10f));
                var gun = new GameObject("Gun").AddComponent<TriggerRefProxy>();
                gun.root = host.Rig;
                // A piercing hit from a proxy on the own rig stays at 10, so only melee hits are
                // multiplied.
                host.PunchBag.ReceiveAttack(new Attack { damage = 10f, attackType = AttackType.Piercing, proxy = gun });
                Assert.Equal(10f, host.PunchBag.lastDamage);
                var other = new GameObject("OtherFist").AddComponent<TriggerRefProxy>();
                other.root = new GameObject("OtherRig");
                // A blunt hit whose proxy belongs to another rig also stays at 10, so only own
                // hits are multiplied.
                host.PunchBag.ReceiveAttack(new Attack { damage = 10f, attackType = AttackType.Blunt, proxy = other });
                Assert.Equal(10f, host.PunchBag.lastDamage);
            }
            finally
            {
                Powers.SetStrength(0);
                Powers.Immortal = false;
                // A frame passes with the powers off before the owner flag is cleared.
                host.Frames(1);
                Powers.IsOwner = false;
                Health.healthMode = HealthMode.Normal;
            }
        }
    }
}
