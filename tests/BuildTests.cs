/*
 * Tests three parts of the mod directly: the settings text that Settings.Save writes to the
 * MelonPreferences file and Settings.Load reads back, the WAV reader's header and sample decoding
 * over byte arrays built by Play, and the lobby message's write-and-read round trip. All three
 * classes share the "Mod" collection, so xUnit runs them one at a time alongside the other mod
 * tests. SettingsTests puts the shared statics back to their defaults after each test.
 */
using System;
using System.IO;
using LabFusion.Network;
using LabFusion.Utilities;
using VelraNia;
using Xunit;

namespace Tests
{
    [Collection("Mod")]
    public sealed class SettingsTests : IDisposable
    {
        private static readonly string PrefsFile = Path.Combine("UserData", "MelonPreferences.cfg");

        /// <summary>
        /// Writes the given semicolon-separated key=value text as the preferences in the working
        /// directory, then loads it into a fresh LookState and into Settings' statics.
        /// </summary>
        private static LookState LoadFrom(string data)
        {
            Play.Prefs(Directory.GetCurrentDirectory(), data);
            var l = new LookState();
            Settings.Load(l);
            return l;
        }

        // The settings are the mod's own statics, shared with the host in this process.
        public void Dispose()
        {
            Settings.ResetDefaults(new LookState());
            Settings.NightmareTrack = "Stormy.mp3";
        }

        [Fact]
        public void SaveThenLoadThroughThePreferencesFileRestoresEveryKey()
        {
            LoadFrom("");
            var saved = new LookState
            {
                Aura = AuraType.VoidSmoke, AuraOn = false, ColorIndex = 3, Intensity = 0.5f, Parts = AuraParts.Feet, BeatPulse = false,
                Effects = Fx.Wings | Fx.NameTag, Name = "Kai;aura=0", Volume = 0.3f, Range = 50f, Boombox = false,
            };
            // Each static is given a value here and checked after the reload, so a key that Save
            // drops or Load ignores shows up wherever its value differs from the default.
            Settings.LeftArmMenu = Settings.UiSounds = Settings.Haptics = Settings.SyncToLobby = Settings.ShowOthers = false;
            Settings.NmLasers = Settings.NmGlitch = Settings.NmCubes = false;
            Settings.Performance = Settings.RepeatOne = true;
            Settings.MenuDistance = 2;
            Settings.MenuSize = 0;
            Settings.NightmareTrack = "Dark.mp3";
            Settings.Save(saved);
            string file = File.ReadAllText(PrefsFile);
            // Resetting the statics before the reload means every asserted value must come back
            // from the file; the text read above is written back so the file holds exactly what
            // Save produced.
            Dispose();
            File.WriteAllText(PrefsFile, file);

            var l = new LookState();
            Settings.Load(l);
            // "Kai;aura=0" loads back as "Kaiaura=0": the semicolon is dropped, so a name cannot
            // split into a second key in the ';'-separated text.
            Assert.Equal((AuraType.VoidSmoke, false, (byte)3, 0.5f, AuraParts.Feet, false, Fx.Wings | Fx.NameTag, "Kaiaura=0", 0.3f, 50f, false),
                (l.Aura, l.AuraOn, l.ColorIndex, l.Intensity, l.Parts, l.BeatPulse, l.Effects, l.Name, l.Volume, l.Range, l.Boombox));
            Assert.Equal((false, false, false, false, false, false, false, false, true, true, 2, 0, "Dark.mp3"),
                (Settings.LeftArmMenu, Settings.UiSounds, Settings.Haptics, Settings.SyncToLobby, Settings.ShowOthers, Settings.NmLasers, Settings.NmGlitch,
                 Settings.NmCubes, Settings.Performance, Settings.RepeatOne, Settings.MenuDistance, Settings.MenuSize, Settings.NightmareTrack));
        }

        /// <summary>
        /// Values above their range load as the maximum: int=5 and vol=2 both give 1, and dist=7
        /// and size=9 both give 2.
        /// </summary>
        [Theory]
        [InlineData("int=5;vol=2;dist=7;size=9", 1f, 1f, 2, 2)]
        public void IntensityVolumeDistanceAndSizeAreClamped(string data, float intensity, float volume, int distance, int size)
        {
            LookState l = LoadFrom(data);
            Assert.Equal((intensity, volume, distance, size), (l.Intensity, l.Volume, Settings.MenuDistance, Settings.MenuSize));
        }

        [Theory]
        [InlineData("Rain.wav", "Rain.mp3")]
        [InlineData("Rain.flac", "Rain.flac")]
        public void NightmareTracksSavedAsWavOrOggBecomeMp3(string saved, string loaded)
        {
            LoadFrom("nmtrack=" + saved);
            Assert.Equal(loaded, Settings.NightmareTrack);
        }

        [Fact]
        public void ABadValueStopsParsingAndKeepsWhatCameBefore()
        {
            // aura=3 is applied, then color=x fails to parse and int=0.5 after it is never read,
            // so colour stays 0 and intensity keeps the 0.8 it started with.
            LookState l = LoadFrom("aura=3;color=x;int=0.5");
            Assert.Equal((AuraType.Particles, (byte)0, 0.8f), (l.Aura, l.ColorIndex, l.Intensity));
        }
    }

    [Collection("Mod")]
    public sealed class WavTests
    {
        [Theory]
        [InlineData(8, 1, new byte[] { 0x40 })]
        [InlineData(16, 1, new byte[] { 0x00, 0xC0 })]
        [InlineData(24, 1, new byte[] { 0x00, 0x00, 0xC0 })]
        [InlineData(32, 1, new byte[] { 0x00, 0x00, 0x00, 0xC0 })]
        [InlineData(32, 3, new byte[] { 0x00, 0x00, 0x00, 0xBF })]
        public void ReadsEachDepthAsMinusOneHalf(int bits, int format, byte[] sample)
        {
            // The data offset of 44 is the 12-byte RIFF header, plus the fmt chunk's 8-byte header
            // and 16-byte body, plus the data chunk's 8-byte header; each row's bytes must decode
            // to -0.5f.
            byte[] b = Play.Riff(Play.Fmt(format, 1, 22050, bits), Play.Chunk("data", sample));
            Wav.Header(b, out int channels, out int rate, out int depth, out int fmt, out int pos, out int len);
            Assert.Equal((1, 22050, bits, format, 44, sample.Length), (channels, rate, depth, fmt, pos, len));
            Assert.Equal(-0.5f, Wav.Sample(b, pos, bits, fmt));
        }

        [Fact]
        public void TheExtensibleTagReadsTheRealFormatCode()
        {
            // Tag 0xFFFE makes Header return the code passed as Play.Fmt's last argument, 3, so
            // the 32-bit sample reads as a float and 0.25f comes back unchanged.
            byte[] b = Play.Riff(Play.Fmt(0xFFFE, 2, 48000, 32, 3), Play.Chunk("data", BitConverter.GetBytes(0.25f)));
            Wav.Header(b, out _, out _, out _, out int fmt, out int pos, out _);
            Assert.Equal(3, fmt);
            Assert.Equal(0.25f, Wav.Sample(b, pos, 32, fmt));
        }

        [Fact]
        public void AnOddChunkIsSkippedWithItsPadAndAPartialFrameIsDropped()
        {
            // 56 = 12 (RIFF) + 24 (fmt) + 12 for LIST, whose 3 odd bytes take one pad byte, + 8
            // for the data header. Two 16-bit channels make 4-byte frames, so 1003 data bytes trim
            // to 1000.
            byte[] b = Play.Riff(Play.Fmt(1, 2, 8000, 16), Play.Chunk("LIST", new byte[3]), Play.Chunk("data", new byte[1003]));
            Wav.Header(b, out _, out _, out _, out _, out int pos, out int len);
            Assert.Equal((56, 1000), (pos, len));
        }

        /// <summary>
        /// Each entry pairs a malformed file with the exact message Header throws: zero bytes with
        /// no RIFF tag, a fmt chunk cut to 16 or 24 bytes at the file's end, a 12-bit depth, and no
        /// data chunk.
        /// </summary>
        public static TheoryData<byte[], string> Broken => new TheoryData<byte[], string>
        {
            { new byte[44], "not a WAV file" },
            // A fmt chunk cut short at the end of the file, plain and extensible.
            { Play.Riff(Play.Chunk("JUNK", new byte[20]), Play.Fmt(1, 1, 8000, 16)[..16]), "bad fmt chunk" },
            { Play.Riff(Play.Chunk("JUNK", new byte[20]), Play.Fmt(0xFFFE, 1, 8000, 16)[..24]), "bad fmt chunk" },
            { Play.Riff(Play.Fmt(1, 1, 8000, 12), Play.Chunk("data", new byte[4])), "unsupported bit depth 12" },
            { Play.Riff(Play.Fmt(1, 1, 8000, 16), Play.Chunk("JUNK", new byte[8])), "no audio data" },
        };

        [Theory]
        [MemberData(nameof(Broken))]
        public void EachFaultThrowsItsMessage(byte[] b, string message)
        {
            Assert.Equal(message, Assert.Throws<Exception>(() => Wav.Header(b, out _, out _, out _, out _, out _, out _)).Message);
        }
    }

    [Collection("Mod")]
    public sealed class LobbyMessageTests
    {
        /// <summary>
        /// Serializes the message into a NetWriter and parses the bytes back with
        /// ReceivedMessage.ReadData, so any mismatch between write order and read order shows up as
        /// wrong fields.
        /// </summary>
        private static CymetorData RoundTrip(CymetorData sent)
        {
            var w = new NetWriter();
            sent.Serialize(w);
            return new ReceivedMessage(1, w.ToArray()).ReadData<CymetorData>();
        }

        [Fact]
        public void AMessageReadsBackFieldForField()
        {
            var sent = new CymetorData
            {
                Player = 4, Name = "Kai", AuraOn = true, Aura = 5, Color = 3, Parts = 1, Intensity = 0.6f, BeatPulse = true, Nightmare = true,
                Playing = true, Track = "Song.wav", TrackTime = 12.5f, Volume = 0.4f, Boombox = true, Range = 25f, Effects = 9, DropCount = 7,
            };
            CymetorData got = RoundTrip(sent);
            // Reflection compares every public field, so a field added to CymetorData is still
            // checked even when it is not set above.
            foreach (var f in typeof(CymetorData).GetFields()) Assert.Equal(f.GetValue(sent), f.GetValue(got));
        }

        [Fact]
        public void ANullNameOrTrackReadsBackEmpty()
        {
            CymetorData got = RoundTrip(new CymetorData { Name = null, Track = null });
            Assert.Equal(("", ""), (got.Name, got.Track));
        }
    }
}
