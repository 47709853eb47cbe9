/*
 * Drives three local world modes (nightmare, laser show, zero gravity), a folder-based music
 * player, and the network payload that carries one player's look and playback state. Modes.Set
 * switches the mode and, for nightmare, hands off to Music.EnterNightmare and Music.ExitNightmare.
 * Modes.Tick runs each frame: it builds its line renderers and light on first use and then updates
 * them from the body pose. FixedTick applies anti-gravity to the bodies that TickZeroG last
 * collected. Music.Play only records the request in pendingSeek and pendingPlay, and Music.Tick
 * applies it to the AudioSource once PollLoads has decoded the clip. CymetorData is serialized
 * field by field, and CymetorMessage reads it back, stamps the sender id and passes it to
 * Net.OnReceive.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using LabFusion.SDK.Modules;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppSLZ.Marrow;
using MelonLoader;
using MelonLoader.Utils;
using AudioImportLib;

namespace VelraNia
{
    // =================================================================
    //  NIGHTMARE / LASER SHOW / ZERO GRAVITY
    // =================================================================

    public static class Modes
    {
        /// <summary>
        /// Changed only through Set in this code, and read by Tick and FixedTick to decide what to
        /// draw and float.
        /// </summary>
        public static WorldMode Mode = WorldMode.None;

        /// <summary>
        /// Created lazily by Build and kept across scene loads; lasers, cubes and redLight are its
        /// children, so a null root means nothing has been built yet.
        /// </summary>
        private static GameObject root;
        private static LineRenderer[] lasers;
        private static LineRenderer[] cubes;
        private static Light redLight;

        /// <summary>
        /// Bodies collected by the last zero-gravity scan; emptied on each rescan, when zero
        /// gravity is left, and on level unload.
        /// </summary>
        static readonly List<Rigidbody> floated = new List<Rigidbody>();
        /// <summary>
        /// Counts down by dt every frame; a positive value means a glitch burst is in progress.
        /// </summary>
        private static float glitchTimer;
        private static float nextScan;
        /// <summary>
        /// True once ApplyFog has captured the scene's own fog, so the originals are saved only
        /// once and RestoreFog knows there is something to put back.
        /// </summary>
        private static bool fogSaved;
        private static bool oldFog;
        private static Color oldFogColor;
        private static float oldFogDensity;
        private static FogMode oldFogMode;

        /// <summary>
        /// One 16-point polyline through the corners of a cube spanning -1 to 1 that covers all 12
        /// edges, retracing three of them so a single LineRenderer can draw the whole cube.
        /// </summary>
        static readonly Vector3[] cubeEdges = new Vector3[]
        {
            new Vector3(-1,-1,-1), new Vector3(1,-1,-1), new Vector3(1,1,-1), new Vector3(-1,1,-1), new Vector3(-1,-1,-1),
            new Vector3(-1,-1,1), new Vector3(1,-1,1), new Vector3(1,-1,-1),
            new Vector3(1,-1,1), new Vector3(1,1,1), new Vector3(1,1,-1),
            new Vector3(1,1,1), new Vector3(-1,1,1), new Vector3(-1,1,-1),
            new Vector3(-1,1,1), new Vector3(-1,-1,1)
        };

        /// <summary>
        /// Idempotent, because Tick calls it every frame. Unity's null check also treats a
        /// destroyed root as null, so the set is rebuilt if it was destroyed. It makes eight
        /// 2-point lasers and eight 16-point cube outlines, and the light stays off until Tick
        /// enables it.
        /// </summary>
        private static void Build()
        {
            if (root != null) return;
            root = new GameObject("Cymetor_Modes");
            UnityEngine.Object.DontDestroyOnLoad(root);

            lasers = new LineRenderer[8];
            for (int i = 0; i < lasers.Length; i++) lasers[i] = MakeLine("laser" + i, 2, Assets.MatLaser);
            cubes = new LineRenderer[8];
            for (int i = 0; i < cubes.Length; i++) cubes[i] = MakeLine("cube" + i, cubeEdges.Length, Assets.MatLine);

            var lg = new GameObject("redLight");
            lg.transform.SetParent(root.transform, false);
            redLight = lg.AddComponent<Light>();
            redLight.type = LightType.Point;
            redLight.range = 14f;
            redLight.shadows = LightShadows.None;
            redLight.enabled = false;
        }

        /// <summary>
        /// Needs root to exist because the line is parented to it. World-space positions let Tick
        /// write absolute points, and View alignment keeps the ribbon facing the camera.
        /// </summary>
        private static LineRenderer MakeLine(string n, int count, Material m)
        {
            var go = new GameObject(n);
            go.transform.SetParent(root.transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = m;
            lr.positionCount = count;
            lr.useWorldSpace = true;
            lr.alignment = LineAlignment.View;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.numCapVertices = 2;
            lr.enabled = false;
            return lr;
        }

        // ---------------------------------------------------------------
        //  Mode selection
        // ---------------------------------------------------------------

        public static void Set(WorldMode m, LookState look)
        {
            // Example: calling Set(LaserShow) while LaserShow is active turns it into Set(None).
            if (m == Mode) m = WorldMode.None;               // same mode again toggles off
            // The previous mode is torn down before the new one is stored, so leaving nightmare
            // always restores the music and fog first.
            WorldMode previous = Mode;
            if (previous == WorldMode.Nightmare) { look.Nightmare = false; Music.ExitNightmare(look); RestoreFog(); }
            if (previous == WorldMode.ZeroGravity) RestoreGravity();

            Mode = m;
            // Only nightmare has entry work here; laser show draws from Tick, and zero gravity
            // starts floating bodies after its first scan.
            if (m == WorldMode.Nightmare) { look.Nightmare = true; Music.EnterNightmare(look); }
            Core.MarkDirty();
        }

        public static void AllOff(LookState look)
        {
            // Passing the current mode back into Set goes through the toggle-off path, so the old
            // mode's teardown runs.
            if (Mode != WorldMode.None) Set(Mode, look);
        }

        // ---------------------------------------------------------------
        //  Per-frame
        // ---------------------------------------------------------------

        public static void Tick(LookState look, BodyPose p, float pulse, float dt)
        {
            // Cheap after the first call, since Build returns at once when root exists.
            Build();

            bool nm = Mode == WorldMode.Nightmare;
            bool showLasers = (nm && Settings.NmLasers) || Mode == WorldMode.LaserShow;
            bool showCubes = nm && Settings.NmCubes;
            bool glitch = nm && Settings.NmGlitch;
            // Nightmare uses a fixed red; the other modes take their colour from the player's
            // aura.
            Color hot = nm ? new Color(1f, 0.08f, 0.12f) : look.AuraColor;

            // glitch flicker timer (shared)
            glitchTimer -= dt;
            // When no burst is running, each frame has an 8% chance to start one lasting 0.05 to
            // 0.25 s; at 60 fps the next burst follows after about 12 frames (0.2 s) on average.
            if (glitch && glitchTimer < 0f && UnityEngine.Random.value < 0.08f) glitchTimer = UnityEngine.Random.Range(0.05f, 0.25f);
            bool gone = glitch && glitchTimer > 0f;

            // ---- ambient lasers ----
            for (int i = 0; i < lasers.Length; i++)
            {
                var lr = lasers[i];
                // During a glitch burst the even-indexed lasers (0, 2, 4, 6) vanish.
                lr.enabled = showLasers && p.valid && !(gone && (i % 2 == 0));
                if (!lr.enabled) continue;

                // Origins sit 45° apart on a 5 m ring, 4.5 m above the headset, and the ring turns
                // at 0.35 rad/s; for laser 2 at time 0 the angle is π/2, giving headset + (0, 4.5,
                // 5).
                float ang = ((float)i / lasers.Length) * Mathf.PI * 2f + Time.time * 0.35f;
                Vector3 origin = p.headset + new Vector3(Mathf.Cos(ang) * 5f, 4.5f, Mathf.Sin(ang) * 5f);
                float sway = Time.time * (0.8f + i * 0.13f);
                // The y part stays between -0.9 and -0.2, so every beam points downward, and each
                // laser sways at its own rate of 0.8 + 0.13·i.
                Vector3 dir = new Vector3(Mathf.Sin(sway + i), -0.55f - 0.35f * Mathf.Sin(sway * 0.7f), Mathf.Cos(sway * 1.3f + i)).normalized;
                // The jitter is added after normalizing, so the direction is no longer unit length
                // while a burst runs.
                if (gone) dir += UnityEngine.Random.insideUnitSphere * 0.15f;

                float dist = 30f;
                // Casts against all layers, ignoring triggers, so a beam stops at the first
                // surface it meets within 30 m.
                if (Physics.Raycast(origin, dir, out RaycastHit hit, 30f, ~0, QueryTriggerInteraction.Ignore)) dist = hit.distance;

                lr.SetPosition(0, origin);
                lr.SetPosition(1, origin + dir * dist);
                // Width grows with pulse: 0.035 at pulse 0 and 0.077 at pulse 1.
                lr.widthMultiplier = 0.035f * (1f + pulse * 1.2f);

                // In laser show the hue completes a cycle every 10 s, and the 0.125 offset spreads
                // the eight lasers over the whole wheel; the result is 40% rainbow and 60% of the
                // base colour.
                Color c = Mode == WorldMode.LaserShow
                    ? Color.HSVToRGB((Time.time * 0.1f + i * 0.125f) % 1f, 0.6f, 1f) * 0.4f + hot * 0.6f
                    : hot;
                c.a = 0.85f;
                lr.startColor = c;
                // Alpha fades from 0.85 at the origin to 0.4 at the end of the beam.
                lr.endColor = new Color(c.r, c.g, c.b, 0.4f);
            }

            // ---- floating cubes ----
            for (int i = 0; i < cubes.Length; i++)
            {
                var lr = cubes[i];
                lr.enabled = showCubes && p.valid;
                if (!lr.enabled) continue;

                float ang = ((float)i / cubes.Length) * Mathf.PI * 2f + Time.time * 0.25f;
                // Cubes circle the chest on a 1.6 m ring that turns at 0.25 rad/s, each bobbing
                // ±0.4 m with its own phase.
                Vector3 center = p.chest + new Vector3(Mathf.Cos(ang) * 1.6f, 0.4f * Mathf.Sin(Time.time * 0.8f + i), Mathf.Sin(ang) * 1.6f);
                // Each cube tumbles at rates of its own that depend on its index.
                Quaternion rot = Quaternion.Euler(Time.time * (20 + i * 7), Time.time * (31 + i * 5), i * 40);
                // s is the half-size and cycles 0.09, 0.12, 0.15 over i % 3, so edges are 0.18 to
                // 0.30 m long.
                float s = 0.09f + 0.03f * (i % 3);

                // Unlike the lasers, cubes stay visible during a glitch and only jitter in place.
                if (gone) center += UnityEngine.Random.insideUnitSphere * 0.08f;

                for (int k = 0; k < cubeEdges.Length; k++)
                {
                    // Each corner is scaled, then rotated, then moved to the cube's centre.
                    lr.SetPosition(k, center + rot * (cubeEdges[k] * s));
                }
                lr.widthMultiplier = 0.008f;
                lr.endColor = lr.startColor = new Color(hot.r, hot.g, hot.b, 0.9f);
            }

            // ---- nightmare lighting ----
            bool lightOn = nm && p.valid && !Settings.Performance;
            // The red light is skipped entirely in performance mode.
            redLight.enabled = lightOn;
            if (lightOn)
            {
                redLight.transform.position = p.headset + Vector3.up * 1.5f;
                redLight.color = new Color(1f, 0.05f, 0.08f);
                // Steady at 2.2, or a random 0 to 3 during a glitch burst, plus 2 × pulse on top.
                redLight.intensity = (gone ? UnityEngine.Random.Range(0f, 3f) : 2.2f) + pulse * 2f;
            }

            // Fog is reapplied every frame in nightmare, so changes the scene makes to fog are
            // overwritten.
            if (nm) ApplyFog(gone);
            if (Mode == WorldMode.ZeroGravity) TickZeroG(p);
        }

        /// <summary>
        /// Exceptions are swallowed so a fog failure cannot stop the rest of Tick.
        /// </summary>
        private static void ApplyFog(bool flicker)
        {
            try
            {
                if (!fogSaved)
                {
                    oldFog = RenderSettings.fog;
                    oldFogColor = RenderSettings.fogColor;
                    oldFogDensity = RenderSettings.fogDensity;
                    oldFogMode = RenderSettings.fogMode;
                    fogSaved = true;
                }
                RenderSettings.fog = true;
                RenderSettings.fogMode = FogMode.Exponential;
                // A brighter red fog is used during glitch bursts and a darker one otherwise.
                RenderSettings.fogColor = flicker ? new Color(0.25f, 0f, 0f) : new Color(0.16f, 0f, 0.02f);
                RenderSettings.fogDensity = 0.045f;
            }
            catch { }
        }

        private static void RestoreFog()
        {
            // Does nothing unless ApplyFog saved values.
            if (!fogSaved) return;
            try
            {
                RenderSettings.fog = oldFog;
                RenderSettings.fogColor = oldFogColor;
                RenderSettings.fogDensity = oldFogDensity;
                RenderSettings.fogMode = oldFogMode;
            }
            catch { }
            // The flag is cleared even if restoring threw, so the next nightmare captures fresh
            // originals.
            fogSaved = false;
        }

        // ---------------------------------------------------------------
        //  Zero gravity - floats loose nearby objects
        // ---------------------------------------------------------------

        private static void TickZeroG(BodyPose p)
        {
            if (!p.valid) return;
            // Rescans at most every 0.4 s of unscaled time, independent of the game's time scale.
            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 0.4f;

            // The list is rebuilt on each scan, so a body that leaves the 18 m sphere stops
            // floating within 0.4 s.
            floated.Clear();
            try
            {
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider> hits =
                    Physics.OverlapSphere(p.chest, 18f, ~0, QueryTriggerInteraction.Ignore);
                var seen = new HashSet<IntPtr>();
                foreach (var c in hits)
                {
                    Rigidbody rb = c.attachedRigidbody;
                    // Kinematic bodies and bodies with gravity already off are left alone.
                    if (rb == null || rb.isKinematic || !rb.useGravity) continue;
                    // Several colliders can share one rigidbody; deduplicating by native pointer
                    // adds each body only once.
                    if (!seen.Add(rb.Pointer)) continue;
                    if (rb.GetComponentInParent<RigManager>() != null) continue;   // never levitate a player
                    floated.Add(rb);
                }
            }
            catch (Exception e) { MelonLogger.Warning("ZeroG: " + e.Message); }
        }

        public static void FixedTick()
        {
            // Meant for the physics step; does nothing outside zero gravity or when no bodies were
            // found.
            if (Mode != WorldMode.ZeroGravity || floated.Count == 0) return;
            Vector3 g = Physics.gravity;
            // The loop runs backwards so RemoveAt does not skip entries.
            for (int i = floated.Count - 1; i >= 0; i--)
            {
                Rigidbody rb = floated[i];
                try
                {
                    if (rb == null || rb.WasCollected) { floated.RemoveAt(i); continue; }
                    // Cancels 98% of gravity: with -9.81 m/s² this adds +9.61, leaving about -0.2
                    // m/s², so objects drift down slowly.
                    rb.AddForce(-g * 0.98f, ForceMode.Acceleration);
                    // Sleeping bodies ignore forces, so they are woken and given an upward kick of
                    // 0.4 m/s plus up to 0.2 m/s of random push.
                    if (rb.IsSleeping()) { rb.WakeUp(); rb.AddForce(Vector3.up * 0.4f + UnityEngine.Random.insideUnitSphere * 0.2f, ForceMode.VelocityChange); }
                    // Damps velocity by 0.5% per step; at a 50 Hz physics rate that is about 22%
                    // per second.
                    rb.velocity *= 0.995f;
                }
                catch { floated.RemoveAt(i); }
            }
        }

        private static void RestoreGravity()
        {
            // Floating is only a force added each physics step, so emptying the list is enough to
            // stop it.
            floated.Clear();   // objects resume normal gravity on their own
        }

        public static void OnLevelUnloaded()
        {
            // Drops references to bodies of the unloaded level. fogSaved is reset without
            // restoring, so if nightmare is still on, the next ApplyFog saves the new level's fog.
            floated.Clear();
            fogSaved = false;
        }
    }

    // =================================================================
    //  MUSIC
    //
    //  Files dropped in UserData/VelraNia/Music play. A tracks.txt
    //  next to them gives file | title | artist | bpm.  Clips load through
    //  AudioImportLib so MP3/OGG/WAV/FLAC all decode.
    // =================================================================

    public class Track
    {
        /// <summary>
        /// File name relative to Music.Folder; it is also the key used by Find and sent over the
        /// network.
        /// </summary>
        public string File;
        public string Title;
        public string Artist;
        public AudioClip Clip;
        /// <summary>
        /// Loading is set by Request and cleared by PollLoads. Failed stays set until Init rebuilds
        /// the list, so a bad file is attempted only once.
        /// </summary>
        public bool Loading;
        public bool Failed;
        /// <summary>
        /// Zero means unknown, and Envelope then assumes 120 bpm.
        /// </summary>
        public float Bpm;
    }

    public static class Music
    {
        /// <summary>
        /// Entries listed in tracks.txt come first in file order, followed by any other audio files
        /// in the folder.
        /// </summary>
        public static readonly List<Track> Tracks = new List<Track>();
        public static string Folder;
        /// <summary>
        /// Index into Tracks; -1 means nothing has been selected yet.
        /// </summary>
        public static int Current = -1;
        /// <summary>
        /// pendingPlay and pendingSeek (-1 = no seek) are set by Play and consumed by Tick once the
        /// clip is ready.
        /// </summary>
        private static bool pendingPlay;
        private static float pendingSeek = -1f;
        /// <summary>
        /// resumeTime and resumeIndex are filled by EnterNightmare and used by ExitNightmare.
        /// </summary>
        private static float resumeTime;
        private static int resumeIndex = -1;
        private static float nextLoad;

        public static void Init()
        {
            Folder = System.IO.Path.Combine(MelonEnvironment.UserDataDirectory, "VelraNia", "Music");
            try { System.IO.Directory.CreateDirectory(Folder); } catch { }
            Tracks.Clear();

            // Keyed by file name without extension and compared without case, so song.mp3 and
            // song.ogg count as the same track.
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // tracks.txt defines names and BPM
            string list = System.IO.Path.Combine(Folder, "tracks.txt");
            if (System.IO.File.Exists(list))
            {
                foreach (string raw in System.IO.File.ReadAllLines(list))
                {
                    // Lines whose first non-blank character is # are skipped.
                    if (raw.TrimStart().StartsWith("#")) continue;
                    string[] parts = raw.Split('|');
                    if (parts.Length < 1) continue;
                    string f = parts[0].Trim();
                    // Entries whose file is missing or not a supported audio type are dropped.
                    if (f.Length == 0 || !System.IO.File.Exists(System.IO.Path.Combine(Folder, f))) continue;
                    if (!IsAudio(f)) continue;
                    float bpm = 0f;
                    // BPM is the fourth column, parsed with the invariant culture; "a.mp3 | Intro
                    // | Me | 128" gives Title "Intro" and Bpm 128, and a bad number leaves 0.
                    if (parts.Length > 3) float.TryParse(parts[3].Trim(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out bpm);
                    Tracks.Add(new Track {
                        File = f,
                        Title = parts.Length > 1 ? parts[1].Trim() : System.IO.Path.GetFileNameWithoutExtension(f),
                        Artist = parts.Length > 2 ? parts[2].Trim() : "",
                        Bpm = bpm
                    });
                    // The result of Add is ignored here, so a file listed twice in tracks.txt
                    // appears twice in Tracks.
                    known.Add(System.IO.Path.GetFileNameWithoutExtension(f));
                }
            }

            // anything else in the folder counts as a track
            foreach (string file in System.IO.Directory.GetFiles(Folder))
            {
                string name = System.IO.Path.GetFileName(file);
                if (!IsAudio(name)) continue;
                // Skips files already listed and any second file whose base name is already taken.
                if (!known.Add(System.IO.Path.GetFileNameWithoutExtension(name))) continue;
                Tracks.Add(new Track { File = name, Title = System.IO.Path.GetFileNameWithoutExtension(name), Artist = "" });
            }

            MelonLogger.Msg($"Music: {Tracks.Count} tracks in {Folder}");
        }

        private static bool IsAudio(string f)
        {
            // The extension check ignores case and accepts four formats.
            string ext = System.IO.Path.GetExtension(f).ToLowerInvariant();
            return ext == ".mp3" || ext == ".ogg" || ext == ".wav" || ext == ".flac";
        }

        public static Track Find(string file)
        {
            if (string.IsNullOrEmpty(file)) return null;
            // Returns the first track whose File matches, ignoring case.
            foreach (var t in Tracks) if (string.Equals(t.File, file, StringComparison.OrdinalIgnoreCase)) return t;
            return null;
        }

        /// <summary>
        /// Never blocks: it returns the clip if it is already decoded, otherwise it flags the track
        /// for PollLoads and returns null, so Tick keeps asking each frame until the clip arrives.
        /// </summary>
        public static AudioClip Request(Track t)
        {
            if (t == null || t.Failed) return null;
            if (t.Clip != null) return t.Clip;
            t.Loading = true;   // picked up by PollLoads
            return null;
        }

        // One load per poll, paced.
        public static void PollLoads()
        {
            // Loads at most one track per call and waits at least 0.2 s before the next load.
            if (Time.unscaledTime < nextLoad) return;
            foreach (var t in Tracks)
            {
                if (!t.Loading || t.Clip != null || t.Failed) continue;
                nextLoad = Time.unscaledTime + 0.2f;
                string path = System.IO.Path.Combine(Folder, t.File);
                MelonLogger.Msg("Loading track " + t.File + " via AudioImportLib");
                try
                {
                    // The clip is returned directly, so the calling frame waits until decoding
                    // finishes.
                    AudioClip clip = AIL.Load(path);
                    if (clip == null) throw new Exception("AudioImportLib returned nothing");
                    t.Clip = clip;
                    MelonLogger.Msg($"Track ready: {t.File} ({Fmt(clip.length)})");
                }
                catch (Exception e)
                {
                    // A failure is permanent for this Track object, and Tick then stops playback.
                    t.Failed = true;
                    MelonLogger.Warning("Track failed: " + t.File + " (" + e.GetType().Name + ": " + e.Message + "). Is AudioImportLib installed?");
                }
                t.Loading = false;
                return;
            }
        }

        // crude onset-ish envelope for the visualizer / pulse
        public static float Envelope(AudioClip clip, float time)
        {
            if (clip == null) return 0f;
            // find bpm of whichever track this is
            foreach (var t in Tracks)
            {
                // Clips are matched by native pointer, and a clip not found in Tracks yields 0.
                if (t.Clip != null && t.Clip.Pointer == clip.Pointer)
                {
                    float bpm = t.Bpm > 0 ? t.Bpm : 120f;
                    // Example at 120 bpm: at time 1.25 s, beat is 2.5, phase 0.5, exp(-3) ≈ 0.05,
                    // and beat 2 is not a downbeat, so the result is about 0.035; at 2.0 s, beat 4
                    // is a downbeat with phase 0, giving 1.
                    float beat = time * bpm / 60f;
                    float phase = beat - Mathf.Floor(beat);
                    float e = Mathf.Exp(-phase * 6f);
                    bool downbeat = ((int)beat) % 4 == 0;
                    return Mathf.Clamp01(e * (downbeat ? 1f : 0.7f));
                }
            }
            return 0f;
        }

        // ---------------------------------------------------------------
        //  Playback control
        // ---------------------------------------------------------------

        public static Track CurrentTrack => Current >= 0 && Current < Tracks.Count ? Tracks[Current] : null;

        /// <summary>
        /// Does not touch the AudioSource; it only selects the track and records the seek and play
        /// requests for Tick.
        /// </summary>
        public static void Play(int index, LookState look, float startAt = 0f)
        {
            if (Tracks.Count == 0) return;
            // Wraps in both directions: with 5 tracks, index -1 becomes 4 and index 5 becomes 0.
            Current = ((index % Tracks.Count) + Tracks.Count) % Tracks.Count;
            look.TrackFile = Tracks[Current].File;
            look.Playing = true;
            pendingSeek = Mathf.Max(0f, startAt);
            pendingPlay = true;
            Core.MarkDirty();
        }

        public static void TogglePause(LookState look)
        {
            // With nothing selected, toggling starts the first track.
            if (Current < 0) { Play(0, look, 0f); return; }
            look.Playing = !look.Playing;
            // Pausing needs no request here, because Tick pauses the source whenever Playing is
            // false.
            if (look.Playing) pendingPlay = true;
            Core.MarkDirty();
        }

        public static void Next(LookState look) => Play(Current + 1, look, 0f);

        public static void Prev(LookState look)
        {
            // over 3s in goes back to the start, like a real player
            var fx = Core.LocalFx;
            // Reads the live playback position from the local player's audio source.
            if (fx != null && fx.Audio != null && fx.Audio.time > 3f) Play(Current, look, 0f);
            else Play(Current - 1, look, 0f);
        }

        public static void Stop(LookState look)
        {
            // Keeps Current, and Tick pauses rather than stops, so TogglePause resumes from the
            // same position.
            look.Playing = false;
            Core.MarkDirty();
        }

        // leaving nightmare restores whatever was on
        public static void EnterNightmare(LookState look)
        {
            var fx = Core.LocalFx;
            // The track and position are remembered only if music was playing.
            resumeIndex = look.Playing ? Current : -1;
            resumeTime = fx != null && fx.Audio != null ? fx.Audio.time : 0f;
            int idx = Tracks.FindIndex(t => string.Equals(t.File, Settings.NightmareTrack, StringComparison.OrdinalIgnoreCase));
            // If the configured nightmare track is not in the list, the current music carries on
            // unchanged.
            if (idx >= 0) Play(idx, look, 0f);
        }

        public static void ExitNightmare(LookState look)
        {
            // Resumes the saved track at its saved position, or stops if nothing was playing on
            // entry.
            if (resumeIndex >= 0) Play(resumeIndex, look, resumeTime);
            else Stop(look);
            resumeIndex = -1;
        }

        // ---------------------------------------------------------------
        //  Per-frame audio state for the local player
        // ---------------------------------------------------------------

        public static void Tick(LookState look, AvatarFx fx)
        {
            // Runs before the fx check so queued loads progress even without an audio source.
            PollLoads();
            if (fx == null) return;
            AudioSource src = fx.Audio;
            src.volume = look.Volume;
            if (look.Boombox)
            {
                src.spatialBlend = 1f;
                // Boombox is 3D: maxDistance is at least 1, and minDistance is a quarter of Range
                // capped at 2; Range 20 gives 2/20 and Range 4 gives 1/4.
                src.maxDistance = Mathf.Max(1f, look.Range);
                src.minDistance = Mathf.Min(2f, look.Range * 0.25f);
            }
            else
            {
                src.spatialBlend = 0f;   // headphones, 2D
            }

            Track t = CurrentTrack;
            if (t == null || !look.Playing)
            {
                // Pausing keeps the source position, so a later resume continues from there.
                if (src.isPlaying) src.Pause();
                look.TrackTime = src.clip != null ? src.time : 0f;
                return;
            }

            AudioClip clip = Request(t);
            if (clip == null)
            {
                // While the clip is still loading, this returns and tries again on the next frame.
                if (t.Failed) { look.Playing = false; Core.MarkDirty(); }
                return;
            }

            // A clip change is detected by native pointer, so the source swaps only when the track
            // actually changes.
            if (src.clip == null || src.clip.Pointer != clip.Pointer)
            {
                src.Stop();
                src.clip = clip;
                fx.LoadedTrack = t.File;
            }

            if (pendingSeek >= 0f)
            {
                // The seek is clamped to 0.1 s before the end: resuming at 300 s into a 200 s clip
                // seeks to 199.9.
                src.time = Mathf.Clamp(pendingSeek, 0f, Mathf.Max(0f, clip.length - 0.1f));
                pendingSeek = -1f;
            }
            if (pendingPlay || !src.isPlaying)
            {
                // A finish is detected when the source stopped on its own with time reset near 0
                // while the last recorded time was within 1.5 s of the end; pendingPlay is
                // excluded so a fresh Play is not mistaken for a finished track.
                if (!pendingPlay && src.time <= 0.01f && look.TrackTime > clip.length - 1.5f)
                {
                    // track finished on its own
                    if (Settings.RepeatOne || look.Nightmare) Play(Current, look, 0f);
                    else Next(look);
                    look.TrackTime = 0f;
                    return;
                }
                // Covers both a newly assigned clip and resuming after a pause.
                if (!src.isPlaying) src.Play();
                pendingPlay = false;
            }

            // Recorded every frame because the end-of-track check above compares against it.
            look.TrackTime = src.time;
        }

        public static string Fmt(float s)
        {
            if (s < 0f || float.IsNaN(s)) s = 0f;
            // Example: 125.7 gives 2 minutes and 5 seconds, formatted as "2:05"; negative or NaN
            // input shows "0:00".
            int a = (int)(s / 60f), b = (int)(s % 60f);
            return a + ":" + b.ToString("00");
        }
    }

    // kept apart so the JIT never needs AudioImportLib at class-load time
    public static class AIL
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static AudioClip Load(string path)
        {
            // If the library is missing, the failure surfaces as an exception from this call,
            // which PollLoads catches before marking the track failed.
            return AudioImportLib.API.LoadAudioClip(path, true);
        }
    }

    // =================================================================
    //  FUSION sync message
    // =================================================================

    public class CymetorData : INetSerializable
    {
        /// <summary>
        /// On receipt this is overwritten with the sender's id whenever one is available.
        /// </summary>
        public byte Player;
        public string Name = "";
        public bool AuraOn;
        public byte Aura;
        public byte Color;
        public byte Parts;
        public float Intensity;
        public bool BeatPulse;
        public bool Nightmare;
        public bool Playing;
        public string Track = "";
        public float TrackTime;
        public float Volume;
        public bool Boombox;
        public float Range;
        public int Effects;
        public int DropCount;

        public int? GetSize() { return null; }   // variable length

        /// <summary>
        /// The same method both writes and reads through ref, so this call order is the wire format
        /// and differs from the declaration order; both ends must use the same order.
        /// </summary>
        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref Player);
            s.SerializeValue(ref Name);
            s.SerializeValue(ref AuraOn);
            s.SerializeValue(ref BeatPulse);
            s.SerializeValue(ref Nightmare);
            s.SerializeValue(ref Playing);
            s.SerializeValue(ref Boombox);
            s.SerializeValue(ref Aura);
            s.SerializeValue(ref Color);
            s.SerializeValue(ref Parts);
            s.SerializeValue(ref Intensity);
            s.SerializeValue(ref TrackTime);
            s.SerializeValue(ref Volume);
            s.SerializeValue(ref Range);
            s.SerializeValue(ref Effects);
            s.SerializeValue(ref DropCount);
            s.SerializeValue(ref Track);
            // Null strings are replaced with empty ones so consumers need not check for null.
            if (Name == null) Name = "";
            if (Track == null) Track = "";
        }
    }

    public class CymetorMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            // Any read or handling error is logged and the message is dropped.
            try
            {
                var data = received.ReadData<CymetorData>();
                // The sender id from the transport replaces the value the payload carried.
                if (received.Sender.HasValue) data.Player = received.Sender.Value;
                Net.OnReceive(data);
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Cymetor net: " + e.Message);
            }
        }
    }
}
