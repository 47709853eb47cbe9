/*
 * Each test runs the example as its own process through Play.Run and reads the output array by
 * index, where index i is what the i-th command printed, so every assertion's index points at one
 * "state" or "menu" command. The tracks are generated tones of a chosen length, listed in
 * tracks.txt in order.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Music page's Now Playing buttons show icons only, so they are touched by place:
    /// previous (815, 182), play or pause (896, 182), next (977, 182); the volume stepper's minus
    /// and plus at (278, 568) and (590, 568), the boombox range stepper's at (670, 568) and (982, 568).
    /// </summary>
    [Collection("Mod")]
    public sealed class MusicTests
    {
        [Fact]
        public void PlayPauseNextAndPreviousWhichRestartsAfter3s()
        {
            string dir = Play.WithTracks(("One", 10f), ("Two", 10f));
            // Outputs 4, 6, 8, 11, 14, 17 and 21 are the states: after starting One, after
            // pausing, 60 frames into the pause, after resuming, after next, after previous, and
            // after previous once One has run 300 more frames.
            string[] o = Play.Run(dir, false, "gesture", "tap MUSIC", "tap One", "frames 60", "state",
                "touch 896 182", "state", "frames 60", "state", "touch 896 182", "frames 10", "state",
                "touch 977 182", "frames 30", "state", "touch 815 182", "frames 30", "state", "frames 300", "touch 815 182", "frames 5", "state");
            Assert.Equal(("One", "True"), (Play.Get(o[4], "current"), Play.Get(o[4], "playing")));
            // Pausing keeps the time.
            Assert.Equal(("False", Play.Get(o[6], "time")), (Play.Get(o[8], "playing"), Play.Get(o[8], "time")));
            // The pause came 60 frames after the start, so a time above 0.5 shows One really
            // played before it was held.
            Assert.True(Play.Num(o[6], "time") > 0.5f);
            Assert.Equal(("One", "True"), (Play.Get(o[11], "current"), Play.Get(o[11], "playing")));
            Assert.Equal("Two", Play.Get(o[14], "current"));
            // Previous, 30 frames into Two, steps back to One rather than restarting Two.
            Assert.Equal("One", Play.Get(o[17], "current"));
            Assert.Equal("One", Play.Get(o[21], "current"));
            // After 300 frames on One, previous restarts One from near zero instead of stepping
            // back.
            Assert.True(Play.Num(o[21], "time") < 0.5f);
        }

        [Fact]
        public void AtTheEndTheNextTrackPlaysOrTheSameOneOnRepeat()
        {
            string dir = Play.WithTracks(("One", 1.5f), ("Two", 1.5f));
            // One lasts 1.5 s, so 200 frames let it end and Two start; output 4 is that state, and
            // from index 8 every second output is a state.
            string[] o = Play.Run(dir, false, new[] { "gesture", "tap MUSIC", "tap One", "frames 200", "state", "tap SETTINGS", "tap Repeat one track" }
                .Concat(Play.Repeat(10, "frames 50", "state")).ToArray());
            Assert.Equal(("Two", "True"), (Play.Get(o[4], "current"), Play.Get(o[4], "playing")));
            // Over several ends of Two, it is always Two that plays again.
            Assert.All(Enumerable.Range(0, 10).Select(i => o[8 + 2 * i]), s => Assert.Equal(("Two", "True"), (Play.Get(s, "current"), Play.Get(s, "playing"))));
        }

        [Fact]
        public void VolumeAndRangeSteppersKeepTheirLimitsAndABrokenTrackShowsError()
        {
            string dir = Play.WithTracks(("One", 10f));
            // Broken.flac is not in tracks.txt, yet the page lists it by name and shows ERROR once
            // it is tapped.
            File.WriteAllText(Path.Combine(Play.MusicDir(dir), "Broken.flac"), "not decoded here");
            // One range plus shows 25 M, four show WHOLE MAP at range 200, six minuses from there
            // reach ONLY ME with the boombox off, and one plus then turns it back on at range 5.
            string[] o = Play.Run(dir, false, new[] { "gesture", "tap MUSIC", "touch 278 568", "state" }
                .Concat(Play.Repeat(3, "touch 590 568")).Concat(new[] { "state", "touch 982 568", "menu" })
                .Concat(Play.Repeat(3, "touch 982 568")).Concat(new[] { "menu", "state" })
                .Concat(Play.Repeat(6, "touch 670 568")).Concat(new[] { "menu", "state", "touch 982 568", "state", "tap Broken", "frames 30", "menu", "state" }).ToArray());
            Assert.Equal("0.7", Play.Get(o[3], "volume"));
            Assert.Equal("1", Play.Get(o[7], "volume"));
            Assert.Contains("\n25 M\n", o[9]);
            Assert.Contains("\nWHOLE MAP\n", o[13]);
            Assert.Equal("200", Play.Get(o[14], "range"));
            Assert.Contains("\nONLY ME\n", o[21]);
            Assert.Equal("False", Play.Get(o[22], "boombox"));
            Assert.Equal(("True", "5"), (Play.Get(o[24], "boombox"), Play.Get(o[24], "range")));
            Assert.Contains("\nBroken\n", o[27]);
            Assert.Contains("\nERROR\n", o[27]);
            Assert.Equal(("Broken", "False"), (Play.Get(o[28], "current"), Play.Get(o[28], "playing")));
        }
    }
}
