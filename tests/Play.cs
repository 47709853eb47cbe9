using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Example;
using VelraNia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Every test class is in this one collection, so its host starts before any test runs and the
    /// mod in this process always starts in singleplayer, whatever loads LabFusion later.
    /// </summary>
    [CollectionDefinition("Mod")]
    public sealed class ModCollection : ICollectionFixture<HostFixture> { }

    /// <summary>The mod started once in this process through the example's host, in a new folder.</summary>
    public sealed class HostFixture
    {
        public readonly Host Host;

        public HostFixture()
        {
            Directory.SetCurrentDirectory(Play.NewDir());
            Host = new Host(false);
            Host.Frames(2);
        }
    }

    public static class Play
    {
        public static string NewDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "velrania-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Starts the example as a new process in dir, types the commands and returns what each
        /// one printed, so every run starts the mod afresh.
        /// </summary>
        public static string[] Run(string dir, bool fusion, params string[] commands)
        {
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            if (fusion) psi.ArgumentList.Add("--fusion");
            using var p = Process.Start(psi);
            p.StandardInput.Write(string.Join("\n", commands) + "\n");
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // Each command is echoed as "> command" before what it printed.
            string[] parts = Regex.Split("\n" + output, "\n> [^\n]*").Skip(1).Select(s => s + "\n").ToArray();
            Assert.True(commands.Length == parts.Length, output);
            return parts;
        }

        public static string[] Run(params string[] commands) { return Run(NewDir(), false, commands); }

        public static string[] Repeat(int n, params string[] commands)
        {
            return Enumerable.Repeat(commands, n).SelectMany(c => c).ToArray();
        }

        /// <summary>The value after "key=" in what a command printed.</summary>
        public static string Get(string printed, string key)
        {
            Match m = Regex.Match(printed, @"(?:^|[\s:])" + Regex.Escape(key) + @"=(\S*)", RegexOptions.Multiline);
            Assert.True(m.Success, key + " not in:" + printed);
            return m.Groups[1].Value;
        }

        public static float Num(string printed, string key) { return float.Parse(Get(printed, key), CultureInfo.InvariantCulture); }

        public static string MusicDir(string dir) { return Directory.CreateDirectory(Path.Combine(dir, "UserData", "VelraNia", "Music")).FullName; }

        /// <summary>A folder whose music folder lists these WAV tracks, in order, by name.</summary>
        public static string WithTracks(params (string name, float seconds)[] tracks)
        {
            string dir = NewDir(), music = MusicDir(dir);
            foreach (var (name, seconds) in tracks) Tone(Path.Combine(music, name + ".wav"), seconds);
            File.WriteAllLines(Path.Combine(music, "tracks.txt"), tracks.Select(t => t.name + ".wav | " + t.name));
            return dir;
        }

        public static void Prefs(string dir, string data)
        {
            Directory.CreateDirectory(Path.Combine(dir, "UserData"));
            File.WriteAllText(Path.Combine(dir, "UserData", "MelonPreferences.cfg"), "[VelraNia]\nData = \"" + data + "\"\n");
        }

        public static byte[] Chunk(string id, byte[] body)
        {
            // Odd bodies are padded to an even length, as RIFF wants.
            var b = new List<byte>(Encoding.ASCII.GetBytes(id));
            b.AddRange(BitConverter.GetBytes(body.Length));
            b.AddRange(body);
            if (body.Length % 2 == 1) b.Add(0);
            return b.ToArray();
        }

        public static byte[] Riff(params byte[][] chunks)
        {
            byte[] all = chunks.SelectMany(c => c).ToArray();
            return Encoding.ASCII.GetBytes("RIFF").Concat(BitConverter.GetBytes(all.Length + 4)).Concat(Encoding.ASCII.GetBytes("WAVE")).Concat(all).ToArray();
        }

        /// <summary>A fmt chunk; the extensible tag carries subFormat where the real code sits.</summary>
        public static byte[] Fmt(int tag, int channels, int rate, int bits, int subFormat = 0)
        {
            var b = new List<byte>();
            b.AddRange(BitConverter.GetBytes((short)tag));
            b.AddRange(BitConverter.GetBytes((short)channels));
            b.AddRange(BitConverter.GetBytes(rate));
            b.AddRange(BitConverter.GetBytes(rate * channels * bits / 8));
            b.AddRange(BitConverter.GetBytes((short)(channels * bits / 8)));
            b.AddRange(BitConverter.GetBytes((short)bits));
            if (tag == 0xFFFE)
            {
                b.AddRange(BitConverter.GetBytes((short)22));
                b.AddRange(BitConverter.GetBytes((short)bits));
                b.AddRange(BitConverter.GetBytes(0));
                b.AddRange(BitConverter.GetBytes((short)subFormat));
                b.AddRange(new byte[14]);
            }
            return Chunk("fmt ", b.ToArray());
        }

        /// <summary>A 16-bit mono tone at 8 kHz.</summary>
        public static void Tone(string path, float seconds)
        {
            byte[] pcm = Enumerable.Range(0, (int)(seconds * 8000)).SelectMany(i => BitConverter.GetBytes((short)(8000 * Math.Sin(i * 0.3)))).ToArray();
            File.WriteAllBytes(path, Riff(Fmt(1, 1, 8000, 16), Chunk("data", pcm)));
        }

        /// <summary>Opens the wrist menu by the gesture where needed, then the page by its nav button.</summary>
        public static void Open(Host host, string page)
        {
            host.RestHands();
            if (!Menu.IsOpen) host.Execute("gesture");
            Assert.Equal("", host.Execute("tap " + page));
        }
    }
}
