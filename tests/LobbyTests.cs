using Xunit;

namespace Tests
{
    [Collection("Mod")]
    public sealed class LobbyTests
    {
        [Fact]
        public void TheLocalPlayerSendsOnEachChangeAndOnAHeartbeat()
        {
            string dir = Play.WithTracks(("Song", 30f));
            string[] o = Play.Run(dir, true, "frames 2", "sent", "gesture", "tap AURAS", "tap FLAMES", "sent", "tap MUSIC", "tap Song", "frames 20", "sent",
                "frames 300", "sent", "tap SETTINGS", "tap Sync to lobby", "sent", "bonemenu BASS DROP", "state", "sent");
            Assert.Equal(("0", "Wren", "True", "0", "3"), (Play.Get(o[1], "Player"), Play.Get(o[1], "Name"), Play.Get(o[1], "AuraOn"), Play.Get(o[1], "Aura"), Play.Get(o[1], "Effects")));
            Assert.Equal("1", Play.Get(o[5], "Aura"));
            Assert.Equal(("True", "Song.wav"), (Play.Get(o[9], "Playing"), Play.Get(o[9], "Track")));
            // Nothing changed, yet the heartbeat sent the track's time on.
            Assert.True(Play.Num(o[11], "TrackTime") > Play.Num(o[9], "TrackTime") + 2f);
            // With sync off the aura goes as off and no effects, while the music still goes.
            Assert.Equal(("False", "0", "True"), (Play.Get(o[14], "AuraOn"), Play.Get(o[14], "Effects"), Play.Get(o[14], "Playing")));
            // In a lobby the drop is counted and sent, and time is not slowed.
            Assert.Equal("1", Play.Get(o[16], "timeScale"));
            Assert.Equal("1", Play.Get(o[17], "DropCount"));
        }

        [Fact]
        public void AnotherPlayersLookMusicAndDropShowOnTheirRig()
        {
            string dir = Play.WithTracks(("Song", 30f));
            string[] o = Play.Run(dir, true, "peer 1 Bob on=0 fx=NameTag,EyeGlow playing=1 track=Song.wav time=5 drop=3", "frames 60", "peers",
                "frames 240", "peers", "gesture", "menu", "peer 1 Bob fx=NameTag drop=4 playing=1 track=Song.wav time=8.5", "frames 2", "state", "peers", "tap SETTINGS", "tap Show others' effects", "frames 2", "peers");
            // Eye glow is the only thing Bob's aura-less look emits.
            Assert.Equal(("Bob", "True", "0", "Song", "True"), (Play.Get(o[2], "tag"), Play.Get(o[2], "visible"), Play.Get(o[2], "arcs"), Play.Get(o[2], "clip"), Play.Get(o[2], "playing")));
            Assert.NotEqual("0", Play.Get(o[2], "particles"));
            Assert.InRange(Play.Num(o[2], "time"), 5.5f, 5.9f);
            // Bob's track keeps Bob's time.
            Assert.InRange(Play.Num(o[4], "time"), 5f + 2.9f, 5f + 3.5f);
            Assert.Contains("\nLINK  FUSION\n2 PLAYERS IN LOBBY\n", o[6]);
            // The drop counter moved, so one drop plays at Bob's feet; the local count stays.
            Assert.Equal("0", Play.Get(o[9], "count"));
            Assert.NotEqual("0", Play.Get(o[9], "rings"));
            Assert.NotEqual("0", Play.Get(o[10], "arcs"));
            Assert.Equal(("False", "False"), (Play.Get(o[14], "visible"), Play.Get(o[14], "playing")));
        }

        [Fact]
        public void APlayerSilentOver12sIsRemovedAndGoingOfflineClearsEveryone()
        {
            string[] o = Play.Run(Play.NewDir(), true, "peer 1 Bob", "peer 2 Ann", "frames 10", "peers", "frames 600", "peer 2 Ann", "frames 500", "peers",
                "offline", "frames 2", "peers", "gesture", "menu");
            Assert.Contains("peer 1:", o[3]);
            Assert.Contains("peer 2:", o[3]);
            Assert.DoesNotContain("peer 1:", o[7]);
            Assert.Contains("peer 2:", o[7]);
            Assert.Contains("no other players shown", o[10]);
            Assert.Contains("\nLINK  OFFLINE\n", o[12]);
        }
    }
}
