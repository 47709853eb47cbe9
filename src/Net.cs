/*
 * Shares this player's look and boombox state with the other Fusion clients and shows theirs. Send
 * relays a CymetorData message, and OnReceive copies each incoming message into a per-sender
 * record. Tick walks those records each frame: it poses and draws effects for players whose rig is
 * present, fires queued drops and keeps their boombox audio in step. Records silent for more than
 * 12 seconds are destroyed, and all of them are cleared once the session goes offline.
 */
using System;
using System.Collections.Generic;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using LabFusion.Utilities;
using MelonLoader;
using UnityEngine;

namespace VelraNia
{
    public static class Net
    {
        /// <summary>
        /// One per remote player, keyed by the Fusion small id of the sender.
        /// </summary>
        private class Remote
        {
            public AvatarFx Fx;
            public LookState Look = new LookState();
            public BodyPose Pose = new BodyPose();
            public float LastSeen;
            /// <summary>
            /// SentTime is the sender's track position when it sent, and RecvAt is the local time
            /// it arrived; SyncAudio adds the time since RecvAt to estimate where the sender is
            /// now.
            /// </summary>
            public float SentTime;
            public float RecvAt;
            /// <summary>
            /// -1 means no drop count has been seen yet, so the first message from a player only
            /// records the count and does not fire a drop.
            /// </summary>
            public int LastDrop = -1;
            public bool PendingDrop;
        }

        private static readonly Dictionary<byte, Remote> remotes = new Dictionary<byte, Remote>();
        private static float nextHeartbeat;

        /// <summary>
        /// Offline, only the local player is counted.
        /// </summary>
        public static int PlayerCount { get { return Online ? PlayerIDManager.PlayerCount : 1; } }

        public static bool Online
        {
            // A throwing check counts as offline.
            get { try { return NetworkInfo.HasServer; } catch { return false; } }
        }

        public static void Register()
        {
            ModuleMessageManager.RegisterHandler<CymetorMessage>();
            MelonLogger.Msg("Fusion sync ready");
        }

        public static void SetHeight(float? h)
        {
            LocalAvatar.HeightOverride = h;
        }

        public static float AvatarHeight()
        {
            return LocalAvatar.AvatarHeight;
        }

        public static string LocalName()
        {
            try { string n = LocalPlayer.Username; if (!string.IsNullOrEmpty(n)) return n; } catch { }
            return null;
        }

        /// <summary>
        /// Unforced calls send at most once every 3 seconds as a heartbeat. A forced send also
        /// restarts that wait, so a forced send at 10s puts the next heartbeat at 13s.
        /// </summary>
        public static void Send(LookState l, bool force)
        {
            if (!Online) return;
            if (!force && Time.unscaledTime < nextHeartbeat) return;
            nextHeartbeat = Time.unscaledTime + 3f;

            // With SyncToLobby off, the aura and effects go out as off, and Playing is sent only
            // while the boombox is on.
            MessageRelay.RelayModule<CymetorMessage, CymetorData>(new CymetorData
            {
                Player = PlayerIDManager.LocalSmallID,
                Name = l.Name ?? "",
                AuraOn = Settings.SyncToLobby && l.AuraOn,
                BeatPulse = l.BeatPulse,
                Nightmare = l.Nightmare,
                Playing = l.Playing && l.Boombox,
                Boombox = l.Boombox,
                Aura = (byte)l.Aura,
                Color = l.ColorIndex,
                Parts = (byte)l.Parts,
                Intensity = l.Intensity,
                TrackTime = l.TrackTime,
                Volume = l.Volume,
                Range = l.Range,
                Effects = Settings.SyncToLobby ? (int)l.Effects : 0,
                Track = l.TrackFile ?? "",
                DropCount = Drop.Count,
            }, CommonMessageRoutes.ReliableToOtherClients);
        }

        /// <summary>
        /// The first message from a player creates its record, and every later message overwrites
        /// all synced fields.
        /// </summary>
        public static void OnReceive(CymetorData d)
        {
            Remote remote;
            if (!remotes.TryGetValue(d.Player, out remote))
            {
                remote = new Remote();
                remotes[d.Player] = remote;
            }
            LookState l = remote.Look;
            l.Name = d.Name;
            l.AuraOn = d.AuraOn;
            l.BeatPulse = d.BeatPulse;
            l.Nightmare = d.Nightmare;
            l.Playing = d.Playing;
            // Set to true because the sender has already folded Boombox into Playing.
            l.Boombox = true;
            l.Aura = (AuraType)d.Aura;
            l.ColorIndex = d.Color;
            l.Parts = (AuraParts)d.Parts;
            l.Intensity = d.Intensity;
            l.Volume = d.Volume;
            l.Range = d.Range;
            l.Effects = (Fx)d.Effects;
            l.TrackFile = d.Track;
            // With LastDrop 4, a message carrying 5 queues one drop for the next Tick.
            if (remote.LastDrop >= 0 && d.DropCount != remote.LastDrop) remote.PendingDrop = true;
            remote.LastDrop = d.DropCount;
            remote.SentTime = d.TrackTime;
            remote.RecvAt = Time.unscaledTime;
            remote.LastSeen = Time.unscaledTime;
        }

        /// <summary>
        /// Pose is updated even when effects are hidden, so a queued drop still has a position.
        /// </summary>
        public static void Tick(float dt, Vector3 viewer)
        {
            if (!Online) { if (remotes.Count > 0) ClearAll(); return; }

            List<byte> gone = null;
            foreach (var kv in remotes)
            {
                Remote r = kv.Value;
                NetworkPlayer np = null;
                bool have = false;
                try { have = NetworkPlayerManager.TryGetPlayer(kv.Key, out np); } catch { }
                bool present = have && np != null && np.HasRig;

                // A missing rig only hides the effects and stops the audio; only 12 seconds
                // without a message removes the record.
                if (!present || Time.unscaledTime - r.LastSeen > 12f)
                {
                    // Collected and removed after the loop, because the dictionary cannot change
                    // while it is enumerated.
                    if (Time.unscaledTime - r.LastSeen > 12f) (gone ?? (gone = new List<byte>())).Add(kv.Key);
                    if (r.Fx != null) { r.Fx.HideAll(); r.Fx.Audio.Stop(); }
                    continue;
                }

                // Effects are built lazily, the first time the player's rig is present.
                if (r.Fx == null) r.Fx = new AvatarFx(false);
                bool show = Settings.ShowOthers;
                if (r.Fx.Root.activeSelf != show) r.Fx.Root.SetActive(show);

                RigRefs rig = np.RigRefs;
                r.Pose.Update(rig.RigManager,
                    rig.Headset != null ? rig.Headset : rig.Head,
                    rig.LeftHand != null ? rig.LeftHand.transform : null,
                    rig.RightHand != null ? rig.RightHand.transform : null);

                if (show) r.Fx.Tick(r.Look, r.Pose, dt, viewer);
                if (r.PendingDrop) { r.PendingDrop = false; Drop.TriggerRemote(r.Pose, r.Look.AuraColor); }
                SyncAudio(r);
            }

            if (gone != null)
                foreach (byte id in gone) { remotes[id].Fx?.Destroy(); remotes.Remove(id); }
        }

        private static void SyncAudio(Remote r)
        {
            AudioSource src = r.Fx.Audio;
            LookState l = r.Look;
            src.volume = l.Volume;
            src.spatialBlend = 1f;
            // Range 15 gives min 2 and max 15; Range 4 gives min 1 and max 4.
            src.maxDistance = Mathf.Max(1f, l.Range);
            src.minDistance = Mathf.Min(2f, l.Range * 0.25f);

            // Paused rather than stopped, so the same clip resumes through the not-playing branch.
            if (!l.Playing || !Settings.ShowOthers)
            {
                if (src.isPlaying) src.Pause();
                return;
            }
            AudioClip clip = Music.Request(Music.Find(l.TrackFile));
            if (clip == null) return;

            // SentTime 30 received 2 seconds ago gives target 32.
            float target = r.SentTime + (Time.unscaledTime - r.RecvAt);
            // A target past the clip end leaves the source as it is.
            if (target > clip.length) return;
            if (src.clip == null || src.clip.Pointer != clip.Pointer)
            {
                src.clip = clip;
                src.time = Mathf.Clamp(target, 0f, clip.length - 0.1f);
                src.Play();
            }
            else if (!src.isPlaying)
            {
                src.time = Mathf.Clamp(target, 0f, clip.length - 0.1f);
                src.Play();
            }
            else if (Mathf.Abs(src.time - target) > 1.5f)
            {
                src.time = Mathf.Clamp(target, 0f, clip.length - 0.1f);
            }
        }

        public static void ClearAll()
        {
            foreach (var r in remotes.Values) r.Fx?.Destroy();
            remotes.Clear();
        }
    }
}
