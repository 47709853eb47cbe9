/*
 * Holds a player's look, a fixed color palette, and the local menu and feature toggles, and
 * persists them in one MelonPreferences string entry. Settings keeps that entry as
 * semicolon-separated key=value pairs, which Save writes and Deserialize reads back on Load. Load
 * must run before Save, since Save does nothing until the entry exists.
 */
using System;
using System.Globalization;
using MelonLoader;
using UnityEngine;

namespace VelraNia
{
    public class LookState
    {
        public float TrackTime;
        public AuraType Aura;
        public byte ColorIndex;
        public Color AuraColor
        {
            // Nightmare always shows the third palette color, and any other ColorIndex past the
            // end is clamped to the last color.
            get { return Nightmare ? Palette.Colors[2].c : Palette.Colors[Mathf.Clamp(ColorIndex, 0, Palette.Colors.Length - 1)].c; }
        }
        public bool AuraOn = true;
        public bool Nightmare;
        public bool Playing;
        public float Intensity = 0.8f;
        public AuraParts Parts = AuraParts.FullBody;
        public bool BeatPulse = true;
        public Fx Effects = Fx.HandTrails | Fx.Halo;
        public string Name = "Rowan";
        public string TrackFile = "";
        public float Volume = 0.8f;
        public float Range = 15f;
        public bool Boombox = true;
    }

    public static class Palette
    {
        /// <summary>
        /// The given alpha always replaces whatever alpha the parsed string had.
        /// </summary>
        public static Color Hex(string h, float a = 1f)
        {
            Color c;
            ColorUtility.TryParseHtmlString(h, out c);
            c.a = a;
            return c;
        }

        public struct Named { public string name; public Color c; public Named(string n, Color col) { name = n; c = col; } }
        public static readonly Named[] Colors = new Named[]
        {
            new Named("Violet", new Color(0.62f, 0.30f, 1f)),
            new Named("Ice", new Color(0.36f, 0.88f, 1f)),
            new Named("Crimson", new Color(1f, 0.16f, 0.26f)),
            new Named("Gold", new Color(1f, 0.72f, 0.22f)),
            new Named("White", new Color(0.93f, 0.94f, 0.98f)),
            new Named("Toxic", new Color(0.45f, 1f, 0.35f)),
        };
    }

    public static class Settings
    {
        public static bool LeftArmMenu = true;
        public static int MenuDistance = 1;
        public static int MenuSize = 1;
        public static bool UiSounds = true;
        public static bool Haptics = true;
        public static bool SyncToLobby = true;
        public static bool ShowOthers = true;
        public static bool Performance = false;
        public static bool RepeatOne = false;
        public static string NightmareTrack = "Stormy.mp3";
        public static bool NmLasers = true;
        public static bool NmGlitch = true;
        public static bool NmCubes = true;

        private static MelonPreferences_Category cat;
        private static MelonPreferences_Entry<string> eData;

        /// <summary>
        /// A bad value throws out of Deserialize, so pairs before it stay applied and the rest keep
        /// their current values.
        /// </summary>
        public static void Load(LookState look)
        {
            cat = MelonPreferences.CreateCategory("VelraNia");
            eData = cat.CreateEntry("Data", "");
            try { Deserialize(eData.Value, look); }
            catch (Exception e) { MelonLogger.Warning("Settings reset: " + e.Message); }
        }

        public static void Save(LookState l)
        {
            if (eData == null) return;
            // Semicolons are stripped from the free-text values because they separate the pairs.
            // Nightmare, Playing and TrackFile are not saved.
            eData.Value = string.Join(";", new[] {
                "aura=" + ((byte)l.Aura), "auraon=" + B(l.AuraOn), "color=" + l.ColorIndex, "int=" + F(l.Intensity),
                "parts=" + ((byte)l.Parts), "beat=" + B(l.BeatPulse), "fx=" + ((int)l.Effects), "name=" + l.Name.Replace(";", ""),
                "vol=" + F(l.Volume), "range=" + F(l.Range), "boom=" + B(l.Boombox),
                "leftarm=" + B(LeftArmMenu), "dist=" + MenuDistance, "size=" + MenuSize, "uis=" + B(UiSounds), "hap=" + B(Haptics),
                "sync=" + B(SyncToLobby), "others=" + B(ShowOthers), "perf=" + B(Performance), "rep1=" + B(RepeatOne),
                "nmtrack=" + NightmareTrack.Replace(";", ""), "nml=" + B(NmLasers), "nmg=" + B(NmGlitch), "nmc=" + B(NmCubes)
            });
            // A failed write is ignored, and the new values stay only in memory.
            try { MelonPreferences.Save(); } catch { }
        }

        /// <summary>
        /// The look fields come from a fresh LookState. Name, TrackFile and NightmareTrack are left
        /// as they are, and the reset is saved at once.
        /// </summary>
        public static void ResetDefaults(LookState l)
        {
            LookState d = new LookState();
            l.AuraOn = d.AuraOn;
            l.Aura = d.Aura;
            l.ColorIndex = d.ColorIndex;
            l.Intensity = d.Intensity;
            l.Parts = d.Parts;
            l.BeatPulse = d.BeatPulse;
            l.Effects = d.Effects;
            l.Volume = d.Volume;
            l.Range = d.Range;
            l.Boombox = d.Boombox;
            LeftArmMenu = true;
            MenuDistance = 1;
            MenuSize = 1;
            UiSounds = true;
            Haptics = true;
            SyncToLobby = true;
            ShowOthers = true;
            Performance = false;
            RepeatOne = false;
            NmCubes = NmGlitch = NmLasers = true;
            Save(l);
        }

        private static string B(bool b) { return b ? "1" : "0"; }
        /// <summary>
        /// Invariant culture with at most three decimals, so 0.12345 is written as 0.123 and 0.8 as
        /// 0.8.
        /// </summary>
        private static string F(float f) { return f.ToString("0.###", CultureInfo.InvariantCulture); }
        private static float PF(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        /// <summary>
        /// Unknown keys and pairs without '=' are skipped. Only the first '=' splits a pair, so a
        /// value may hold further '=' signs.
        /// </summary>
        private static void Deserialize(string s, LookState l)
        {
            if (string.IsNullOrEmpty(s)) return;
            foreach (string pair in s.Split(';'))
            {
                int eq = pair.IndexOf('=');
                if (eq < 0) continue;
                string k = pair.Substring(0, eq), v = pair.Substring(eq + 1);
                switch (k)
                {
                    case "aura": l.Aura = (AuraType)int.Parse(v); break;
                    case "auraon": l.AuraOn = (v == "1"); break;
                    case "color": l.ColorIndex = byte.Parse(v); break;
                    // Intensity and volume are clamped, but range, color and the enum values are
                    // stored as parsed.
                    case "int": l.Intensity = Mathf.Clamp(PF(v), 0.2f, 1f); break;
                    case "parts": l.Parts = (AuraParts)int.Parse(v); break;
                    case "beat": l.BeatPulse = (v == "1"); break;
                    case "fx": l.Effects = (Fx)int.Parse(v); break;
                    case "name": if (v.Length > 0) l.Name = v; break;
                    case "vol": l.Volume = Mathf.Clamp01(PF(v)); break;
                    case "range": l.Range = PF(v); break;
                    case "boom": l.Boombox = (v == "1"); break;
                    case "leftarm": LeftArmMenu = (v == "1"); break;
                    case "dist": MenuDistance = Mathf.Clamp(int.Parse(v), 0, 2); break;
                    case "size": MenuSize = Mathf.Clamp(int.Parse(v), 0, 2); break;
                    case "uis": UiSounds = (v == "1"); break;
                    case "hap": Haptics = (v == "1"); break;
                    case "sync": SyncToLobby = (v == "1"); break;
                    case "others": ShowOthers = (v == "1"); break;
                    case "perf": Performance = (v == "1"); break;
                    case "rep1": RepeatOne = (v == "1"); break;
                    case "nmtrack":
                        // A stored "Rain.ogg" or "Rain.wav" is read as "Rain.mp3", and any other
                        // value is kept as written.
                        if (v.Length > 0) NightmareTrack = (v.EndsWith(".ogg") || v.EndsWith(".wav")) ? v.Substring(0, v.Length - 4) + ".mp3" : v;
                        break;
                    case "nml": NmLasers = (v == "1"); break;
                    case "nmg": NmGlitch = (v == "1"); break;
                    case "nmc": NmCubes = (v == "1"); break;
                }
            }
        }
    }
}
