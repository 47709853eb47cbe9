// The lobby's part, with --fusion only: LabFusion is loaded before the mod starts, and only this
// class touches it. Another player joins with a rig 2 m in front and sends a message of the mod's
// own type, written as its copy of the mod would; what the local player relayed is read back from
// the route it went to.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Il2CppSLZ.Marrow;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using LabFusion.Utilities;
using UnityEngine;
using VelraNia;

namespace Example
{
    /// <summary>
    /// Holds every lobby-only step: Open is called by Host before the mod loads, and Execute
    /// receives only the four lobby commands Host forwards to it.
    /// </summary>
    internal static class Lobby
    {
        /// <summary>
        /// Each joined peer's root object, keyed by its small ID. Join adds to it, closing the
        /// lobby empties it, and its count sets where the next rig stands.
        /// </summary>
        private static readonly Dictionary<byte, GameObject> rigs = new Dictionary<byte, GameObject>();

        /// <summary>
        /// The local player takes small ID 0, so Peer refuses to add a peer with ID 0.
        /// </summary>
        public static void Open()
        {
            NetworkInfo.HasServer = true;
            PlayerIDManager.LocalSmallID = 0;
            LocalPlayer.Username = "Wren";
        }

        /// <summary>
        /// Shows "none" when the avatar has no override, otherwise up to three decimals, so 1.5
        /// reads "1.5".
        /// </summary>
        public static string HeightOverride()
        {
            float? h = LocalAvatar.HeightOverride;
            return h.HasValue ? h.Value.ToString("0.###", CultureInfo.InvariantCulture) : "none";
        }

        /// <summary>
        /// Host forwards only peer, peers, sent and offline, so the default branch is "offline". It
        /// ends the lobby and removes every peer rig and player, after which Peer answers "not in a
        /// lobby".
        /// </summary>
        public static string Execute(string[] a)
        {
            switch (a[0].ToLowerInvariant())
            {
                case "peer": return Peer(a);
                case "peers": return Peers();
                case "sent": return Sent();
                default:
                    NetworkInfo.HasServer = false;
                    foreach (var r in rigs.Values) UnityEngine.Object.Destroy(r);
                    rigs.Clear();
                    NetworkPlayerManager.Players.Clear();
                    return "lobby closed\n";
            }
        }

        /// <summary>
        /// The ID is parsed before the lobby check, so a bad ID gives "bad argument" even with no
        /// lobby. A value over 255 throws OverflowException, which Host's catch reports.
        /// </summary>
        private static string Peer(string[] a)
        {
            if (a.Length < 3) throw new FormatException();
            byte id = byte.Parse(a[1], CultureInfo.InvariantCulture);
            if (!NetworkInfo.HasServer) return "not in a lobby\n";
            if (id == PlayerIDManager.LocalSmallID) throw new FormatException();
            // Fields not given are those of a new look.
            var look = new LookState();
            var d = new CymetorData
            {
                Player = id, Name = a[2], AuraOn = look.AuraOn, Aura = (byte)look.Aura, Color = look.ColorIndex, Parts = (byte)look.Parts,
                Intensity = look.Intensity, BeatPulse = look.BeatPulse, Effects = (int)look.Effects, Volume = look.Volume, Range = look.Range, Boombox = look.Boombox,
            };
            // Key=value pairs override the defaults in order, so the later of two duplicates wins.
            // A bad pair throws before any rig joins or any message goes out.
            foreach (string kv in a.Skip(3)) Set(d, kv);
            // Sending again with a known ID reuses that peer's rig and only delivers the new
            // message.
            if (!rigs.ContainsKey(id)) Join(id);
            var w = new NetWriter();
            d.Serialize(w);
            ModuleMessageManager.Deliver<CymetorMessage>(id, w.ToArray());
            return $"peer {id} {a[2]} sent a message\n";
        }

        private static bool Bool(string s)
        {
            if (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (s == "0" || s.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            throw new FormatException();
        }

        private static float Num(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        private static void Set(CymetorData d, string kv)
        {
            // The split stops at the first '=', so "track=a=b" sets the track to "a=b". Values
            // cannot hold spaces, because Host splits the command line on them.
            string[] p = kv.Split('=', 2);
            if (p.Length != 2) throw new FormatException();
            string v = p[1];
            switch (p[0].ToLowerInvariant())
            {
                // Enum names match regardless of case. An unknown name throws ArgumentException,
                // which Host also turns into "bad argument".
                case "aura": d.Aura = (byte)Enum.Parse<AuraType>(v, true); break;
                case "on": d.AuraOn = Bool(v); break;
                case "color": d.Color = byte.Parse(v, CultureInfo.InvariantCulture); break;
                case "parts": d.Parts = (byte)Enum.Parse<AuraParts>(v, true); break;
                case "intensity": d.Intensity = Num(v); break;
                case "beat": d.BeatPulse = Bool(v); break;
                case "fx": d.Effects = (int)Enum.Parse<Fx>(v, true); break;
                case "nightmare": d.Nightmare = Bool(v); break;
                case "playing": d.Playing = Bool(v); break;
                case "boombox": d.Boombox = Bool(v); break;
                case "track": d.Track = v; break;
                case "time": d.TrackTime = Num(v); break;
                case "volume": d.Volume = Num(v); break;
                case "range": d.Range = Num(v); break;
                case "drop": d.DropCount = int.Parse(v, CultureInfo.InvariantCulture); break;
                default: throw new FormatException();
            }
        }

        /// <summary>A rig 2 m in front, facing the local player; each later one a metre to the side.</summary>
        private static void Join(byte id)
        {
            var root = new GameObject("Peer" + id);
            // The count is read before this rig is added, so the first peer stands at x=0 and the
            // second at x=1.
            float x = rigs.Count;
            Transform Part(string name, Vector3 at)
            {
                var t = new GameObject(name).transform;
                t.SetParent(root.transform, false);
                t.position = at;
                // Turning 180° about y faces each part toward -z, that is, toward the local player
                // near the origin.
                t.rotation = Quaternion.Euler(0f, 180f, 0f);
                return t;
            }
            // The head is created first, so Peers finds it as child 0. The hands stand 0.25 m
            // nearer, and with the rig turned around, its left hand is at +x.
            Transform head = Part("Head", new Vector3(x, 1.65f, 2f));
            var refs = new RigRefs
            {
                RigManager = root.AddComponent<RigManager>(), Headset = head, Head = head,
                LeftHand = Part("LeftHand", new Vector3(x + 0.2f, 0.95f, 1.75f)).gameObject.AddComponent<Hand>(),
                RightHand = Part("RightHand", new Vector3(x - 0.2f, 0.95f, 1.75f)).gameObject.AddComponent<Hand>(),
            };
            rigs[id] = root;
            NetworkPlayerManager.Players[id] = new NetworkPlayer { RigRefs = refs };
        }

        /// <summary>Each other player's shown effects, matched to the nearest rig.</summary>
        private static string Peers()
        {
            var sb = new StringBuilder();
            foreach (var fx in Host.FindAll("Cymetor_RemoteFx"))
            {
                AudioSource box = Host.Child<AudioSource>(fx, "boombox");
                var tag = Host.Child<Il2CppTMPro.TextMeshPro>(fx, "nametag");
                Vector3 at = box.transform.position;
                // The nearest rig is found by the horizontal distance from its head to the
                // boombox. If no rigs exist, FirstOrDefault yields ID 0.
                byte id = rigs.OrderBy(r => Flat(r.Value.transform.GetChild(0).position - at)).Select(r => r.Key).FirstOrDefault();
                int particles = Host.LiveSystems(fx).Sum(p => p.particleCount);
                sb.Append($"peer {id}: tag={(tag != null && tag.gameObject.activeSelf ? tag.text : "-")} visible={fx.activeSelf} arcs={Host.On(fx, "arc")} particles={particles} ")
                  .Append($"clip={(box.clip != null ? box.clip.name : "-")} playing={box.isPlaying} time={Host.F(box.time)}\n");
            }
            return sb.Length > 0 ? sb.ToString() : "no other players shown\n";
        }

        /// <summary>
        /// The squared distance in the floor plane, ignoring height: (3, 1, 4) gives 25.
        /// </summary>
        private static float Flat(Vector3 v) { return v.x * v.x + v.z * v.z; }

        private static string Sent()
        {
            // Null until the local player has relayed something on this route.
            byte[] bytes = CommonMessageRoutes.ReliableToOtherClients.LastSent;
            if (bytes == null) return "sent nothing\n";
            var d = new ReceivedMessage(null, bytes).ReadData<CymetorData>();
            // Each public field is written as name=value with invariant formatting, so 0.5 prints
            // as "0.5".
            return string.Join(" ", typeof(CymetorData).GetFields().Select(f => f.Name + "=" + Convert.ToString(f.GetValue(d), CultureInfo.InvariantCulture))) + "\n";
        }
    }
}
