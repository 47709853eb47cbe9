/*
 * Runs a BONELAB mod through MelonLoader: it sets up on load, drives a per-frame loop, and opens a
 * menu when one hand is brought to the other forearm. On initialization it loads settings and
 * music and checks for the LabFusion assembly, then registers network sync, BoneMenu entries,
 * Harmony patches and BoneLib hooks, each inside its own try/catch. Every frame, Frame stops
 * outside a level. Otherwise it refreshes the shared Pose and ticks music, effects, modes, the
 * drop, the gesture, powers and the menu in a fixed order, then sends network state. Look and Pose
 * are the shared state the other classes read, and dirty records that Look must be resent.
 */
using System;
using UnityEngine;
using Il2CppSLZ.Marrow;
using System.Linq;
using MelonLoader;
using HarmonyLib;

[assembly: MelonInfo(typeof(VelraNia.Core), "VelraNia", "1.2", "Tobren")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace VelraNia
{
    public class Core : MelonMod
    {
        /// <summary>
        /// Local appearance and toggle state that Settings loads and saves, and that NetSend
        /// transmits each frame.
        /// </summary>
        public static LookState Look = new LookState();
        /// <summary>
        /// Refreshed once per frame in Frame; its valid flag gates the gesture, the menu entry and
        /// the drop.
        /// </summary>
        public static BodyPose Pose = new BodyPose();
        /// <summary>
        /// Rebuilt in Frame when it is null or its Root has been destroyed on the native side.
        /// </summary>
        public static AvatarFx LocalFx;

        /// <summary>
        /// True only when LabFusion is loaded and RegisterFusion did not throw; every Net call sits
        /// behind it.
        /// </summary>
        private static bool fusion;
        /// <summary>
        /// Set by MarkDirty, passed to NetSend as the force flag, then cleared after a send that
        /// does not throw.
        /// </summary>
        private static bool dirty;
        /// <summary>
        /// Seconds the trigger has been held with the palm on the menu forearm; gestureFired keeps
        /// the panic to once per press.
        /// </summary>
        private static float gestureHold;
        private static bool gestureFired;
        private static int lastTrack = -2;
        private static bool lastPlaying;
        /// <summary>
        /// Unscaled time before which further errors are not logged. OnUpdate and the network block
        /// share it, so together they log at most one warning per 5 seconds.
        /// </summary>
        private static float errorCooldown;

        public override void OnInitializeMelon()
        {
            Settings.Load(Look);
            Powers.CheckOwner();
            Music.Init();

            // Matches loaded assemblies by name, so the mod still runs when Fusion is absent.
            fusion = AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "LabFusion");
            if (fusion)
            {
                // If registration throws, fusion is cleared so later frames skip all network work.
                try { RegisterFusion(); }
                catch (Exception e) { fusion = false; MelonLogger.Warning("Fusion sync disabled: " + e.Message); }
            }

            try { SetupBoneMenu(); }
            catch (Exception e) { MelonLogger.Warning("BoneMenu: " + e.Message); }

            try { Powers.Patch(HarmonyInstance); }
            catch (Exception e) { MelonLogger.Warning("Patches: " + e.Message); }

            // Handlers swallow their own exceptions so nothing is thrown back into BoneLib's hook
            // call.
            BoneLib.Hooking.OnSwitchAvatarPostfix += _ => { try { Powers.OnAvatarSwitched(); } catch { } };
            BoneLib.Hooking.OnLevelUnloaded += () => { try { Menu.Close(); Modes.OnLevelUnloaded(); } catch { } };

            MelonLogger.Msg("VelraNia loaded. Grab your forearm + trigger to open.");
        }

        private static void RegisterFusion() { Net.Register(); }

        private static void SetupBoneMenu()
        {
            var p = BoneLib.BoneMenu.Page.Root.CreatePage("VelraNia", new Color(0.62f, 0.3f, 1f));
            p.CreateFunction("Open / close menu", Color.white, () => { if (Pose.valid) Menu.Toggle(Pose); });
            p.CreateFunction("BASS DROP", new Color(0.62f, 0.3f, 1f), () => Drop.TriggerLocal());
            p.CreateFunction("All off", new Color(1f, 0.23f, 0.36f), () => AllOff());
            p.CreateFunction("Reload music folder", Color.white, () => Music.Init());
        }

        // ---- actions ----
        public static void MarkDirty() { dirty = true; }

        /// <summary>
        /// Also stops music and saves settings, then marks Look dirty so the next frame forces a
        /// network send.
        /// </summary>
        public static void AllOff()
        {
            Modes.AllOff(Look);
            Look.AuraOn = false; Look.Effects = Fx.None; Look.BeatPulse = false;
            Music.Stop(Look); Settings.Save(Look);
            MarkDirty();
        }

        public static void Haptic(bool left)
        {
            if (!Settings.Haptics) return;
            try
            {
                var c = left ? BoneLib.Player.LeftController : BoneLib.Player.RightController;
                if (c == null) return;
                c.haptor?.Haptic_Tap();
            }
            catch { }
        }

        // ---- the loop ----
        public override void OnUpdate()
        {
            // A failing frame is caught so the loop keeps running on the next update.
            try { Frame(); }
            catch (Exception e)
            {
                if (Time.unscaledTime > errorCooldown)
                {
                    errorCooldown = Time.unscaledTime + 5f;
                    MelonLogger.Warning("Cymetor: " + e);
                }
            }
        }

        public override void OnFixedUpdate()
        {
            try { Modes.FixedTick(); } catch { }
        }

        private static void Frame()
        {
            float dt = Time.deltaTime;
            var rm = BoneLib.Player.RigManager;
            // Both the rig manager and the head must exist. Without them the menu is closed and
            // nothing else is ticked.
            bool inLevel = rm != null && BoneLib.Player.Head != null;
            if (!inLevel)
            {
                if (Menu.IsOpen) Menu.Close();
                return;
            }

            if (!Assets.Ready) Assets.Init();
            if (LocalFx == null || LocalFx.Root == null || LocalFx.Root.WasCollected) LocalFx = new AvatarFx(true);
            if (fusion)
            {
                // A null name, returned when Net throws, leaves Look.Name unchanged.
                string n = SafeName();
                if (n != null && n != Look.Name)
                {
                    Look.Name = n;
                    MarkDirty();
                }
            }

            Pose.Update(rm, BoneLib.Player.Head,
                BoneLib.Player.LeftHand != null ? BoneLib.Player.LeftHand.transform : null,
                BoneLib.Player.RightHand != null ? BoneLib.Player.RightHand.transform : null);

            // Order matters: Modes reads LocalFx.Pulse as updated this frame, and Gesture runs
            // before Menu.Tick so a toggle is seen within the same frame.
            Music.Tick(Look, LocalFx);
            LocalFx.Tick(Look, Pose, dt, BoneLib.Player.Head.position);
            Modes.Tick(Look, Pose, LocalFx.Pulse, dt);
            Drop.Tick();
            Gesture(dt);
            Powers.Tick();
            Menu.Tick(Pose, dt);

            // refresh the music page when the track changes
            if (Music.Current != lastTrack || Look.Playing != lastPlaying)
            {
                lastTrack = Music.Current;
                lastPlaying = Look.Playing;
                if (Menu.IsOpen && (Menu.Page == "Music" || Menu.Page == "Overview")) Menu.Refresh();
            }

            if (fusion)
            {
                try
                {
                    // If NetSend throws, dirty stays set and the forced send is retried next
                    // frame.
                    NetSend(dirty);
                    dirty = false;
                    NetTick(dt, BoneLib.Player.Head.position);
                }
                catch (Exception e)
                {
                    if (Time.unscaledTime > errorCooldown)
                    {
                        errorCooldown = Time.unscaledTime + 5f;
                        MelonLogger.Warning("Cymetor net: " + e.Message);
                    }
                }
            }
        }

        public static bool HasFusion => fusion;

        public static void SetHeightOverride(float? h)
        {
            if (fusion) NetSetHeight(h);
        }

        public static float CurrentAvatarHeight()
        {
            // Uses the network height first, then the rig's avatar height, and 1.76 only if both
            // throw.
            if (fusion) { try { return NetHeight(); } catch { } }
            try { return BoneLib.Player.RigManager.avatar.height; } catch { return 1.76f; }
        }

        private static void NetSetHeight(float? h) { Net.SetHeight(h); }

        private static float NetHeight() { return Net.AvatarHeight(); }

        public static bool Online => fusion && SafeOnline();
        public static int Players => fusion ? SafePlayers() : 1;

        private static bool SafeOnline() { try { return Net.Online; } catch { return false; } }
        private static int SafePlayers() { try { return Net.PlayerCount; } catch { return 1; } }
        private static string SafeName() { try { return Net.LocalName(); } catch { return null; } }

        private static void NetSend(bool force) { Net.Send(Look, force); }
        private static void NetTick(float dt, Vector3 viewer) { Net.Tick(dt, viewer); }

        // bring the other hand to the menu forearm + trigger to open the menu.
        // Holding the same gesture for 2s fires a panic (all off).
        private static void Gesture(float dt)
        {
            if (!Pose.valid) return;
            bool left = Settings.LeftArmMenu;
            var mine = left ? BoneLib.Player.RightController : BoneLib.Player.LeftController;
            if (mine == null) return;
            Vector3 palm = left ? Pose.rHand : Pose.lHand;          // hand reaching for the menu arm
            Vector3 otherLower = left ? Pose.lLower : Pose.rLower;
            Vector3 otherHand = left ? Pose.lHand : Pose.rHand;
            // The palm counts as close within 0.10 m × max(0.7, scale) of the forearm, trimmed to
            // the stretch from 10% to 85% of the way from lower arm to hand. At scale 1.2 that is
            // 0.12 m; at scale 0.5 it is 0.07 m.
            bool palmClose = DistToSegment(palm,
                Vector3.Lerp(otherLower, otherHand, 0.1f),
                Vector3.Lerp(otherLower, otherHand, 0.85f)) < 0.10f * Mathf.Max(0.7f, Pose.scale);

            // A fresh press toggles the menu and re-arms the panic by resetting the hold timer and
            // gestureFired.
            if (palmClose && mine.GetPrimaryInteractionButtonDown())
            {
                Menu.Toggle(Pose);
                Haptic(!left);
                gestureHold = 0f; gestureFired = false;
            }

            // The press frame also counts toward the hold, so the menu that opened is closed again
            // at 2 s. After the panic fires it will not fire again until the next press, even if
            // the hold continues.
            if (palmClose && mine.GetPrimaryInteractionButton())
            {
                gestureHold += dt;
                if (gestureHold > 2f && !gestureFired)
                {
                    gestureFired = true;
                    AllOff();
                    Menu.Close();
                    Haptic(!left); Haptic(left);
                }
            }
            else
            {
                gestureHold = 0f;
            }
        }

        /// <summary>
        /// Projects p onto ab and clamps t to [0,1]. A segment shorter than 1e-3 falls back to a.
        /// Example: a=(0,0,0), b=(1,0,0), p=(2,1,0) gives t=2, clamped to 1, so the distance is 1.
        /// </summary>
        private static float DistToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude < 1e-6f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector3.Distance(p, a + ab * t);
        }
    }
}
