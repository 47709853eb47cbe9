/*
 * Drives the mod through Play.Run command scripts, which return one output entry per command, so
 * each assertion picks a "state" dump by its index. The tests cover the six aura types, the aura
 * page's colour, intensity, parts, beat and on controls, and the effect toggles.
 */
using System.Linq;
using Xunit;

namespace Tests
{
    [Collection("Mod")]
    public sealed class LookTests
    {
        [Fact]
        public void EachAuraTypeShowsItsOwnEffects()
        {
            string[] types = { "LIGHTNING", "FLAMES", "GLOW RING", "PARTICLES", "VOID SMOKE", "STORM" };
            // After each pick, the earlier type's particles burn out.
            string[] o = Play.Run(new[] { "gesture", "tap AURAS" }.Concat(types.SelectMany(t => new[] { "tap " + t, "frames 80", "state" })).ToArray());
            // The states sit at indices 4, 7, 10 and so on: gesture and tap AURAS take 0 and 1,
            // then each type adds a tap, a frames and a state entry.
            string[] s = types.Select((t, i) => o[4 + 3 * i]).ToArray();
            string Systems(int i) => Play.Get(s[i], "systems");
            // Only GLOW RING shows a ring; PARTICLES uses the same glow system without one, and
            // STORM mixes lightning arcs with flames.
            Assert.Equal(("Lightning", "0"), (Play.Get(s[0], "aura"), Play.Get(s[0], "ring")));
            Assert.NotEqual("0", Play.Get(s[0], "arcs"));
            Assert.Equal(("0", "sparks,flames,flamecore"), (Play.Get(s[1], "arcs"), Systems(1)));
            Assert.Equal(("0", "1", "glow"), (Play.Get(s[2], "arcs"), Play.Get(s[2], "ring"), Systems(2)));
            Assert.Equal(("0", "0", "glow"), (Play.Get(s[3], "arcs"), Play.Get(s[3], "ring"), Systems(3)));
            Assert.Contains("smoke", Systems(4));
            Assert.DoesNotContain("flames", Systems(4));
            Assert.NotEqual("0", Play.Get(s[5], "arcs"));
            Assert.Contains("flames", Systems(5));
        }

        [Fact]
        public void TheAuraPageSetsColourIntensityPartsAndBeatAndOffShowsNothing()
        {
            // The Ice swatch, then the intensity stepper's minus and plus, past their limits.
            string[] o = Play.Run(new[] { "gesture", "tap AURAS", "touch 334 380", "frames 2", "state" }
                .Concat(Play.Repeat(7, "touch 690 386")).Concat(new[] { "state" })
                .Concat(Play.Repeat(9, "touch 982 386")).Concat(new[] { "state", "tap HANDS", "tap Pulse to the beat", "state", "tap STORM", "tap Aura on", "frames 300", "state" }).ToArray());
            // o[4] follows the Ice swatch; seven minus touches stop intensity at 0.2 by o[12], and
            // nine plus touches stop it at 1 by o[22].
            Assert.Equal(("Ice", "#5CE0FF"), (Play.Get(o[4], "color"), Play.Get(o[4], "light")));
            Assert.Equal("0.2", Play.Get(o[12], "intensity"));
            Assert.Equal("1", Play.Get(o[22], "intensity"));
            Assert.Equal(("Hands", "False"), (Play.Get(o[25], "parts"), Play.Get(o[25], "beat")));
            // Tapping Aura on turns the aura off. After 300 frames the storm's arcs, particles,
            // ring and light are all gone, while the type stays Storm.
            string off = o[29];
            Assert.Equal(("Storm", "False"), (Play.Get(off, "aura"), Play.Get(off, "on")));
            Assert.Equal(("0", "0", "0", "off"), (Play.Get(off, "arcs"), Play.Get(off, "particles"), Play.Get(off, "ring"), Play.Get(off, "light")));
        }

        [Fact]
        public void EffectTogglesFlipOnlyTheirFlagAndEyesAndTagShowOnlyOnOthers()
        {
            string[] o = Play.Run("gesture", "tap EFFECTS", "tap Energy wings", "frames 2", "state",
                "tap Halo", "tap Hand trails", "tap Energy wings", "tap Eye glow", "tap Name tag", "tap AURAS", "tap Aura on", "frames 300", "state");
            // Halo and hand trails are already on before the first wings tap. The second round
            // turns those three off and turns eye glow and name tag on, which show only on others,
            // so nothing is drawn locally.
            Assert.Equal(("HandTrails,Halo,Wings", "10", "1", "True"), (Play.Get(o[4], "effects"), Play.Get(o[4], "wings"), Play.Get(o[4], "halo"), Play.Get(o[4], "trails")));
            string s = o[13];
            Assert.Equal(("EyeGlow,NameTag", "0", "0", "False"), (Play.Get(s, "effects"), Play.Get(s, "wings"), Play.Get(s, "halo"), Play.Get(s, "trails")));
            Assert.Equal("0", Play.Get(s, "particles"));
        }
    }
}
