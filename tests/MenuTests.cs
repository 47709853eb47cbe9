/*
 * Checks the menu and its inputs: loading settings and scanning the music folder, the BoneMenu
 * buttons, the arm gesture and palm press, page navigation, fingertip pushes, saving and resetting
 * settings, and what a level unload does to the menu and nightmare mode. Some tests run the mod in
 * a fresh folder through Play.Run. Others act directly on the shared host that HostFixture hands
 * to the constructor.
 */
using System.IO;
using System.Linq;
using Example;
using UnityEngine.UI;
using VelraNia;
using Xunit;
using Color = UnityEngine.Color;
using Vector3 = UnityEngine.Vector3;

namespace Tests
{
    [Collection("Mod")]
    public sealed class MenuTests
    {
        private readonly Host host;
        public MenuTests(HostFixture f) { host = f.Host; }

        [Fact]
        public void LoadReadsTheSettingsAndScansTheMusicFolder()
        {
            string dir = Play.NewDir(), music = Play.MusicDir(dir);
            Play.Prefs(dir, "aura=1;color=1;name=Kai");
            File.WriteAllText(Path.Combine(music, "tracks.txt"), "b.wav | Night Drive | VEXRA | 128\n");
            Play.Tone(Path.Combine(music, "b.wav"), 1f);
            Play.Tone(Path.Combine(music, "a.wav"), 1f);
            File.WriteAllText(Path.Combine(music, "a.ogg"), "a second file of the same name");
            string[] o = Play.Run(dir, false, "frames 1", "state", "gesture", "tap MUSIC", "menu");
            // a.wav and a.ogg share a name and count as one track, so b.wav and a make 2. b takes
            // its title and artist from tracks.txt, while a shows its bare file name.
            Assert.Equal(("Flames", "Ice", "Kai", "2"), (Play.Get(o[1], "aura"), Play.Get(o[1], "color"), Play.Get(o[1], "name"), Play.Get(o[1], "tracks")));
            Assert.Contains("\nNight Drive\nVEXRA\n", o[4]);
            Assert.Contains("\na\n", o[4]);
        }

        [Fact]
        public void ReloadMusicFolderReadsTitlesArtistsAndBeatsAgain()
        {
            string music = Play.MusicDir(Directory.GetCurrentDirectory());
            // Empties the music folder under the working directory, which the shared host reads,
            // so the first reload must find no tracks.
            foreach (string f in Directory.GetFiles(music)) File.Delete(f);
            host.Execute("bonemenu Reload music folder");
            Assert.Empty(Music.Tracks);
            // A comment line, an entry for an absent file and a non-audio file are all skipped,
            // leaving c.wav alone with its title, artist and fractional BPM.
            File.WriteAllText(Path.Combine(music, "tracks.txt"), "# comment\nc.wav | Low Tide | DUNMOR | 98.5\nmissing.wav | Gone\n");
            Play.Tone(Path.Combine(music, "c.wav"), 1f);
            File.WriteAllText(Path.Combine(music, "notes.txt"), "not audio");
            host.Execute("bonemenu Reload music folder");
            Track t = Assert.Single(Music.Tracks);
            Assert.Equal(("c.wav", "Low Tide", "DUNMOR", 98.5f), (t.File, t.Title, t.Artist, t.Bpm));
        }

        [Fact]
        public void BoneMenuOpensClosesAndTurnsAllOff()
        {
            string dir = Play.WithTracks(("Song", 20f));
            string[] o = Play.Run(dir, false, "frames 1", "bonemenu Open / close menu", "state", "bonemenu Open / close menu", "state",
                "bonemenu Open / close menu", "tap MUSIC", "tap Song", "tap MODES", "tap NIGHTMARE", "frames 30", "bonemenu All off", "frames 2", "state");
            Assert.Contains("menu: open", o[2]);
            Assert.Contains("menu: closed", o[4]);
            // o[13] follows All off with a song playing and nightmare on: the aura, effects, beat,
            // mode and music all stop, and auraon=0 is written to the preferences.
            string s = o[13];
            Assert.Equal(("False", "None", "False", "None", "False"), (Play.Get(s, "on"), Play.Get(s, "effects"), Play.Get(s, "beat"), Play.Get(s, "mode"), Play.Get(s, "playing")));
            Assert.Contains("auraon=0;", File.ReadAllText(Path.Combine(dir, "UserData", "MelonPreferences.cfg")));
        }

        [Fact]
        public void TheGestureTogglesTheMenuAndAHoldTurnsAllOffOnce()
        {
            // Entries 1, 3 and 5 follow the first gesture, the second gesture and the hold; a
            // single gesture gives one tap on the right controller and none on the left.
            string[] o = Play.Run("gesture", "state", "gesture", "state", "hold 5", "state");
            Assert.Contains("menu: open", o[1]);
            Assert.Contains("haptics: left=0 right=1", o[1]);
            Assert.Contains("menu: closed", o[3]);
            // The press opens the menu; two seconds in, All off fires once and closes it.
            Assert.Contains("menu: closed", o[5]);
            Assert.Contains("haptics: left=1 right=4", o[5]);
            Assert.Equal("False", Play.Get(o[5], "on"));
        }

        [Fact]
        public void WithTheMenuOnTheRightArmTheLeftPalmOnItOpensAndClosesTheMenu()
        {
            // With the menu moved to the right arm, the bonemenu call closes the menu that was
            // opened for settings, so the next gesture, now made with the left palm, opens it.
            string[] o = Play.Run("gesture", "tap SETTINGS", "tap RIGHT", "bonemenu Open / close menu", "gesture", "state", "gesture", "state");
            Assert.Contains("menu: open", o[5]);
            Assert.Contains("menu: closed", o[7]);
        }

        [Fact]
        public void ThePalmCountsWithin10CmOfTheForearmAndAwayDoesNothing()
        {
            // Holding primary for 200 frames with both hands at rest must neither toggle the menu
            // nor tap the controller.
            host.RestHands();
            bool open = Menu.IsOpen;
            var c = BoneLib.Player.RightController;
            int taps = c.haptor.Taps;
            c.primaryDown = c.primaryHeld = true;
            host.Frames(200);
            c.primaryHeld = false;
            host.Frame();
            Assert.Equal((open, taps), (Menu.IsOpen, c.haptor.Taps));

            Vector3 hand = BoneLib.Player.LeftHand.transform.position;
            Vector3 lower = BoneLib.Player.RigManager.avatar.GetComponent<UnityEngine.Animator>().GetBoneTransform(UnityEngine.HumanBodyBones.LeftLowerArm).position;
            // Puts the right palm halfway along the left forearm, from the lower-arm bone to the
            // hand, and 6 cm up, inside the 10 cm reach; one press then toggles the menu and taps
            // once.
            BoneLib.Player.RightHand.transform.position = Vector3.Lerp(lower, hand, 0.5f) + Vector3.up * 0.06f;
            c.primaryDown = true;
            host.Frame();
            host.RestHands();
            Assert.Equal((!open, taps + 1), (Menu.IsOpen, c.haptor.Taps));
        }

        [Fact]
        public void TheNavOpensEachPageTheBadgeSaysOfflineAndCloseCloses()
        {
            string[] pages = { "Auras", "Modes", "Music", "Effects", "Body", "Settings", "Overview" };
            // The states for the seven pages sit at 3, 5, … 15; the touch at 987,45 hits the close
            // control, so o[17] shows the menu closed.
            string[] o = Play.Run(new[] { "gesture", "menu" }.Concat(pages.SelectMany(p => new[] { "tap " + p, "state" })).Concat(new[] { "touch 987 45", "state" }).ToArray());
            Assert.Contains("\nLINK  OFFLINE\nSINGLEPLAYER\n", o[1]);
            for (int i = 0; i < pages.Length; i++) Assert.Contains("menu: open " + pages[i], o[3 + 2 * i]);
            Assert.Contains("menu: closed", o[17]);
        }

        [Fact]
        public void APushClicksOnceWhileTheTipStaysInAndHoverLightsTheButton()
        {
            Play.Open(host, "EFFECTS");
            Fx before = Core.Look.Effects;
            var haptor = BoneLib.Player.LeftController.haptor;
            int taps = haptor.Taps;
            Image button = host.Button("Halo", 1).GetComponent<Image>();
            Color rest = button.color;
            UnityEngine.Vector2 p = host.PanelPoint(button.rectTransform);
            // At depth -100 the tip only hovers, which must change the button's colour. At 0 it
            // stays pressed for 60 frames, yet Halo flips just once and the left controller taps
            // once.
            host.Fingertip(p.x, p.y, -100f);
            host.Frames(30);
            Assert.True(button.color != rest);
            host.Fingertip(p.x, p.y, 0f);
            host.Frames(60);
            host.RestHands();
            host.Frame();
            Assert.Equal((before ^ Fx.Halo, taps + 1), (Core.Look.Effects, haptor.Taps));
        }

        [Fact]
        public void SettingsAreSavedReadBackByANewStartAndReset()
        {
            string dir = Play.NewDir();
            Play.Run(dir, false, "gesture", "tap SETTINGS", "tap RIGHT", "tap FAR", "tap L", "tap UI sounds", "tap Haptics", "tap Sync to lobby",
                "tap Show others' effects", "tap Performance mode", "tap Repeat one track");
            string prefs = Path.Combine(dir, "UserData", "MelonPreferences.cfg");
            // A ';' is appended to the file text so the last key can match "kv;" like the keys
            // before it.
            foreach (string kv in new[] { "leftarm=0", "dist=2", "size=2", "uis=0", "hap=0", "sync=0", "others=0", "perf=1", "rep1=1" }) Assert.Contains(kv + ";", File.ReadAllText(prefs) + ";");

            string[] o = Play.Run(dir, false, "frames 1", "bonemenu Open / close menu", "menu", "tap SETTINGS", "state", "tap RESET TO DEFAULTS", "frames 2", "state", "menu");
            // Right arm, no aura light in performance mode, and no sound or haptic for the taps.
            Assert.Contains("v1.2  //  RIGHT ARM", o[2]);
            Assert.Equal("off", Play.Get(o[4], "light"));
            Assert.Contains("haptics: left=0 right=0", o[4]);
            Assert.Contains("sound: none", o[4]);
            Assert.NotEqual("off", Play.Get(o[7], "light"));
            Assert.Contains("v1.2  //  LEFT ARM", o[8]);
            // RESET TO DEFAULTS writes every key back: left arm, distance and size 1, sounds,
            // haptics, sync and others on, and performance and repeat off.
            Assert.Contains("leftarm=1;dist=1;size=1;uis=1;hap=1;sync=1;others=1;perf=0;rep1=0", File.ReadAllText(prefs));
        }

        [Fact]
        public void LevelUnloadClosesTheMenuAndNightmareRestoresTheNewLevelsFog()
        {
            string[] o = Play.Run("gesture", "tap MODES", "tap NIGHTMARE", "frames 5", "level", "state",
                "bonemenu Open / close menu", "tap MODES", "tap NIGHTMARE", "frames 2", "state");
            // The level unload at index 4 closes the menu but leaves nightmare on; turning
            // nightmare off afterwards brings back the fog of the level now loaded.
            Assert.Contains("menu: closed", o[5]);
            Assert.Equal("Nightmare", Play.Get(o[5], "mode"));
            Assert.Equal(("None", "True", "#667380"), (Play.Get(o[10], "mode"), Play.Get(o[10], "fog"), Play.Get(o[10], "fogColor")));
        }
    }
}
