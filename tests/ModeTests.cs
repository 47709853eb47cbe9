/*
 * Checks the world modes and the bass drop: nightmare's fog, light, lasers, cubes and track, the
 * laser show, zero gravity on loose props, and the bass drop's flash, push and slow motion.
 * Play.Run scripts yield indexed state dumps. The zero-gravity test and the rig test work on the
 * shared host's props and rig directly, and the zero-gravity test turns the mode back off in a
 * finally.
 */
using System.Linq;
using Example;
using UnityEngine;
using VelraNia;
using Xunit;

namespace Tests
{
    [Collection("Mod")]
    public sealed class ModeTests
    {
        private readonly Host host;
        public ModeTests(HostFixture f) { host = f.Host; }

        [Fact]
        public void NightmareFogsAndLightsTheLevelPlaysItsTrackAndRestoresOnExit()
        {
            string dir = Play.WithTracks(("Calm", 30f), ("Dark", 30f));
            string[] o = Play.Run(dir, false, "gesture", "tap MUSIC", "tap Dark", "frames 10", "tap MODES", "tap USE CURRENT TRACK",
                "tap MUSIC", "tap Calm", "frames 200", "state", "tap MODES", "tap NIGHTMARE", "frames 30", "state", "tap NIGHTMARE", "frames 30", "state");
            // USE CURRENT TRACK picks Dark while it plays. Calm then plays for 200 frames, and its
            // time at o[9] is the point that leaving nightmare must resume from, within two
            // seconds.
            float before = Play.Num(o[9], "time");
            string on = o[13], off = o[16];
            // The aura shows in Crimson whatever colour is picked.
            Assert.Equal(("Nightmare", "True", "True", "8", "Dark", "#FF2942"),
                (Play.Get(on, "mode"), Play.Get(on, "fog"), Play.Get(on, "redLight"), Play.Get(on, "cubes"), Play.Get(on, "current"), Play.Get(on, "light")));
            Assert.NotEqual("0", Play.Get(on, "lasers"));
            // Leaving puts the level's fog back and resumes the earlier track where it was.
            Assert.Equal(("None", "False", "False", "0", "0", "Calm", "True"),
                (Play.Get(off, "mode"), Play.Get(off, "fog"), Play.Get(off, "redLight"), Play.Get(off, "cubes"), Play.Get(off, "lasers"), Play.Get(off, "current"), Play.Get(off, "playing")));
            Assert.InRange(Play.Num(off, "time"), before, before + 2f);
        }

        [Fact]
        public void NightmareSetupLaserShowAndOneModeAtATime()
        {
            string[] o = Play.Run(new[] { "gesture", "tap MODES", "tap NIGHTMARE" }.Concat(Play.Repeat(20, "frames 7", "state"))
                .Concat(new[] { "tap Glitch" }).Concat(Play.Repeat(20, "frames 7", "state"))
                .Concat(new[] { "tap Lasers", "tap Cubes", "frames 2", "state", "tap LASER SHOW", "frames 2", "state", "tap LASER SHOW", "frames 2", "state" }).ToArray());
            // With glitches the even lasers drop out now and then; without, all eight stay.
            Assert.Contains(Enumerable.Range(0, 20).Select(i => Play.Get(o[4 + 2 * i], "lasers")), n => n != "8");
            // After tap Glitch turns glitches off, the states at 45 to 83 must all show eight
            // lasers.
            Assert.All(Enumerable.Range(0, 20).Select(i => Play.Get(o[45 + 2 * i], "lasers")), n => Assert.Equal("8", n));
            // Turning Lasers and Cubes off empties both while the red light stays. LASER SHOW then
            // replaces nightmare, turning fog and red light off, and a second tap ends it.
            Assert.Equal(("0", "0", "True"), (Play.Get(o[87], "lasers"), Play.Get(o[87], "cubes"), Play.Get(o[87], "redLight")));
            Assert.Equal(("LaserShow", "8", "0", "False", "False"),
                (Play.Get(o[90], "mode"), Play.Get(o[90], "lasers"), Play.Get(o[90], "cubes"), Play.Get(o[90], "fog"), Play.Get(o[90], "redLight")));
            Assert.Equal(("None", "0"), (Play.Get(o[93], "mode"), Play.Get(o[93], "lasers")));
        }

        [Fact]
        public void ZeroGravityLiftsANearLoosePropThatSinksSlowlyBackButNotAFarOneNorThePlayerAndALevelUnloadDropsThem()
        {
            Play.Open(host, "MODES");
            // loose sits on the floor close by and far sits 30 m out; aloft starts 14 m up, so it
            // is still falling when the level unloads.
            Rigidbody loose = host.AddProp(new Vector3(1f, 0.15f, 1f), 1f), far = host.AddProp(new Vector3(30f, 0.15f, 0f), 1f);
            Rigidbody aloft = host.AddProp(new Vector3(-1f, 14f, 1f), 1f);
            Rigidbody player = host.Rig.GetComponentInChildren<Rigidbody>();
            Vector3 standing = player.transform.position;
            try
            {
                host.Execute("tap ZERO GRAVITY");
                host.Frames(60);
                Assert.Equal(WorldMode.ZeroGravity, Modes.Mode);
                Assert.True(loose.transform.position.y > 0.25f && loose.velocity.y > 0f);
                // slowest tracks the most negative vertical speed over 400 frames. It must be a
                // slow sink between -0.6 and -0.1, ending back at 0.15 height.
                float slowest = 0f;
                for (int i = 0; i < 400; i++)
                {
                    host.Frame();
                    slowest = Mathf.Min(slowest, loose.velocity.y);
                }
                Assert.InRange(slowest, -0.6f, -0.1f);
                Assert.Equal(0.15f, loose.transform.position.y, 2);
                Assert.Equal((new Vector3(30f, 0.15f, 0f), standing), (far.transform.position, player.transform.position));
                // A level unload lets go of the floated bodies: the next step pulls with all of gravity.
                float v = aloft.velocity.y;
                BoneLib.Hooking.OnLevelUnloaded();
                // Runs the mod's fixed update once after the unload, so the physics step below
                // includes anything the mod still applies; only gravity may change aloft's
                // velocity.
                host.Mod.OnFixedUpdate();
                Physics.Simulate(Time.fixedDeltaTime);
                Assert.Equal(v + Physics.gravity.y * Time.fixedDeltaTime, aloft.velocity.y, 4);
            }
            finally
            {
                // The props are destroyed and zero gravity is tapped off even when an assertion
                // fails, so later tests on the shared host start with no mode.
                Object.Destroy(loose.gameObject);
                Object.Destroy(far.gameObject);
                Object.Destroy(aloft.gameObject);
                Play.Open(host, "MODES");
                host.Execute("tap ZERO GRAVITY");
            }
            Assert.Equal(WorldMode.None, Modes.Mode);
        }

        [Fact]
        public void TheBassDropNeverPushesThePlayersRig()
        {
            Rigidbody player = host.Rig.GetComponentInChildren<Rigidbody>();
            host.Execute("bonemenu BASS DROP");
            Assert.Equal(0f, player.velocity.magnitude);
            // Lets the slow motion end before the next test.
            host.Frames(200);
        }

        [Fact]
        public void TheBassDropFlashesPushesPropsWithin9MAndSlowsTimeOnlyForAWhile()
        {
            // The props sit at x=2 and x=12. o[4] and o[5] follow the drop, o[7] and o[9] come 34
            // and 36 frames later, and o[11] and o[12] come 200 frames after that.
            string[] o = Play.Run("frames 2", "prop 2 0.15 0", "prop 12 0.15 0", "bonemenu BASS DROP", "state", "props", "frames 34", "state", "frames 2", "state", "frames 200", "state", "props");
            Assert.Equal(("1", "True", "0.3"), (Play.Get(o[4], "count"), Play.Get(o[4], "flash"), Play.Get(o[4], "timeScale")));
            Assert.NotEqual("0", Play.Get(o[4], "rings"));
            string[] props = o[5].Trim().Split('\n');
            // Only the prop inside 9 m is pushed; the one at 12 m stays at rest.
            Assert.Matches(@"velocity \([1-9]", props[0]);
            Assert.EndsWith("velocity (0.00, 0.00, 0.00)", props[1]);
            Assert.True(Play.Get(o[7], "bolts") != "0" || Play.Get(o[9], "bolts") != "0");
            Assert.Equal(("1", "0", "0", "False"), (Play.Get(o[11], "timeScale"), Play.Get(o[11], "rings"), Play.Get(o[11], "bolts"), Play.Get(o[11], "flash")));
            // The pushed prop flew and landed farther out; the far one never moved.
            Assert.Matches(@"prop 1: position \((\d{2}|[5-9])\.\d+, 0\.15, 0\.00\) .*\nprop 2: position \(12\.00, 0\.15, 0\.00\)", o[12]);
        }
    }
}
