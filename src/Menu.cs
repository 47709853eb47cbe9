/*
 * Builds and drives a world-space VR menu panel that floats in front of the player's head and is
 * pressed with bare fingertips instead of UI raycasts. Open builds the persistent frame once,
 * positions it and calls Refresh. Refresh destroys and rebuilds the body (header, nav and the
 * current page), registering each pressable control in a shared buttons list. Each frame Tick
 * eases the panel toward a yaw-locked point, animates it and runs Finger for both hands; Finger
 * hit-tests the fingertips against that list and invokes the pressed control's action. Most
 * actions change shared state and call Changed, which saves, marks dirty and calls Refresh again.
 * Accent images are recoloured every frame, so a new aura colour shows without a rebuild.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Il2CppTMPro;
using MelonLoader;

namespace VelraNia
{
    /// <summary>
    /// All state is static, so there is one menu per process; Build creates the GameObjects on the
    /// first Open and every later Open reuses them.
    /// </summary>
    public static class Menu
    {
        /// <summary>
        /// Panel size in canvas units. The root is scaled by Scale, so at the M size the panel is
        /// about 0.58 m wide (1040 × 0.00056).
        /// </summary>
        public const float W = 1040f;
        public const float H = 640f;

        /// <summary>
        /// Set only by Open and Close; Tick and Refresh do nothing while it is false.
        /// </summary>
        public static bool IsOpen;
        /// <summary>
        /// Must equal one of the names in Pages and a case in Refresh's switch; any other value
        /// draws the header and nav with an empty content area.
        /// </summary>
        public static string Page = "Overview";

        /// <summary>
        /// Order here is the nav order and the two-digit number shown beside each entry; the icon
        /// key is looked up through Icon.
        /// </summary>
        private static readonly (string name, string icon)[] Pages =
        {
            ("Overview", "overview"), ("Auras", "auras"), ("Modes", "modes"),
            ("Music", "music"), ("Effects", "effects"), ("Body", "body"),
            ("Settings", "settings"),
        };

        /// <summary>
        /// Carries the Canvas and CanvasGroup and is what Open moves and Close hides; null until
        /// the first Build.
        /// </summary>
        private static GameObject root;
        /// <summary>
        /// Current content subtree under frame, destroyed and recreated by every Refresh.
        /// </summary>
        private static GameObject body;
        /// <summary>
        /// Top-left-pivoted rect the size of the canvas; Finger converts fingertips into its local
        /// space, where x runs 0..W to the right and y runs 0..-H downward.
        /// </summary>
        private static RectTransform frame;
        private static CanvasGroup group;
        /// <summary>
        /// Border image whose alpha Tick drives from the beat pulse.
        /// </summary>
        private static Image frameLine;
        /// <summary>
        /// Reticles and the sweeping scan bar live on frame, not body, so Refresh only reorders
        /// them and never rebuilds them.
        /// </summary>
        private static Image cursorL, cursorR, scan;
        private static AudioSource sfx;

        /// <summary>
        /// Images that take the live aura colour every frame while keeping their own alpha; Refresh
        /// prunes the entries that belong to the body it is about to destroy.
        /// </summary>
        private static readonly List<Image> accents = new List<Image>();
        /// <summary>
        /// Every pressable control of the current body, in creation order; Finger hit-tests in this
        /// order and takes the first match.
        /// </summary>
        private static readonly List<Btn> buttons = new List<Btn>();
        /// <summary>
        /// Index 0 is the left hand and 1 the right, matching the Finger calls in Tick. A true
        /// entry latches a press until that finger leaves the wider release band.
        /// </summary>
        private static readonly bool[] touching = new bool[2];
        /// <summary>
        /// Seconds left before that hand may click again; it keeps counting below zero.
        /// </summary>
        private static readonly float[] cooldown = new float[2];

        /// <summary>
        /// Direction the panel is placed along; it follows the gaze only after the head turns far
        /// enough.
        /// </summary>
        private static Vector3 yawFwd;
        /// <summary>
        /// Pop-in progress from 0 to 1; Open resets it.
        /// </summary>
        private static float openAnim;

        // --- palette ------------------------------------------------
        private static readonly Color Bg = Palette.Hex("#0B0A12", 0.96f);
        private static readonly Color Panel = Palette.Hex("#13111D", 1f);
        private static readonly Color Panel2 = Palette.Hex("#1B1828", 1f);
        private static readonly Color Line = Palette.Hex("#2B2640", 1f);
        private static readonly Color TxtC = Palette.Hex("#EEEAF8", 1f);
        private static readonly Color Sub = Palette.Hex("#8C86A3", 1f);
        private static readonly Color Dim = Palette.Hex("#5C5672", 1f);
        private static readonly Color Red = Palette.Hex("#FF3B5C", 1f);
        private static readonly Color Dark = Palette.Hex("#07060C", 1f);
        /// <summary>
        /// Nearly transparent instead of zero alpha. Hover treats any alpha under 0.05 as empty and
        /// gives such buttons a solid hover fill.
        /// </summary>
        private static readonly Color Clear = new Color(0f, 0f, 0f, 0.001f);

        /// <summary>
        /// Read on every use, so a colour change shows in the next Tick's accent pass or the next
        /// Refresh.
        /// </summary>
        private static Color A => Core.Look.AuraColor;
        /// <summary>
        /// Scales RGB and forces full opacity, so a factor of 0.16 gives a dark, opaque fill of the
        /// same hue.
        /// </summary>
        private static Color Tint(Color c, float k) { return new Color(c.r * k, c.g * k, c.b * k, 1f); }
        /// <summary>
        /// Color is a struct, so only the returned copy changes.
        /// </summary>
        private static Color Alpha(Color c, float a) { c.a = a; return c; }

        /// <summary>
        /// Settings.MenuDistance selects 0.42, 0.52 or 0.62 m ahead of the headset and must stay
        /// within 0..2.
        /// </summary>
        private static float Dist => new[] { 0.42f, 0.52f, 0.62f }[Settings.MenuDistance];
        /// <summary>
        /// Metres per canvas unit, selected by Settings.MenuSize, which must stay within 0..2.
        /// </summary>
        private static float Scale => new[] { 0.00048f, 0.00056f, 0.00064f }[Settings.MenuSize];

        // ---------------------------------------------------------- open / close
        public static void Toggle(BodyPose p) { if (IsOpen) Close(); else Open(p); }

        /// <summary>
        /// An invalid pose is ignored. The panel is placed at its target at once instead of easing
        /// there. Refresh runs only after IsOpen is set, because Refresh returns early while the
        /// menu is closed.
        /// </summary>
        public static void Open(BodyPose p)
        {
            if (!p.valid) return;
            Build();
            // Seeding yawFwd from the current gaze puts the panel straight ahead of where the
            // player is looking.
            yawFwd = p.fwd;
            root.transform.position = Target(p);
            Face(p);
            root.SetActive(true);
            IsOpen = true;
            // Restarting the animation makes the next Ticks fade the panel in and stretch it up
            // from 60% height.
            openAnim = 0f;
            Refresh();
            Sound(Assets.OpenClip);
        }

        /// <summary>
        /// A second call returns early, so the close sound plays only once.
        /// </summary>
        public static void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            Sound(Assets.CloseClip);
            if (root != null) root.SetActive(false);
        }

        /// <summary>
        /// At MID the point is 0.52 m along yawFwd from the headset and 0.13 m below it. yawFwd is
        /// used as given, so any vertical part of it also moves the panel up or down.
        /// </summary>
        private static Vector3 Target(BodyPose p) => p.headset + yawFwd * Dist - Vector3.up * 0.13f;

        /// <summary>
        /// Turns the panel so its forward axis runs from the headset through the panel, which
        /// leaves local -z facing the player. The turn is skipped when the two are within 1 cm, to
        /// avoid a zero look direction.
        /// </summary>
        private static void Face(BodyPose p)
        {
            var d = root.transform.position - p.headset;
            if (d.sqrMagnitude > 0.0001f)
                root.transform.rotation = Quaternion.LookRotation(d.normalized, Vector3.up);
        }

        // ------------------------------------------------------------ per frame
        public static void Tick(BodyPose p, float dt)
        {
            // Also returns before the first Build, while root is still null.
            if (!IsOpen || root == null || !p.valid) return;

            // yaw-locked: turning your head does not drag the panel around
            if (Vector3.Angle(yawFwd, p.fwd) > 70f)
                yawFwd = Vector3.Slerp(yawFwd, p.fwd, dt * 3f).normalized;

            // yawFwd rotates toward the gaze only while the two are more than 70 degrees apart,
            // covering dt×3 of the angle per frame; inside that cone the panel stays where it is.
            var target = Target(p);
            // Each frame the panel covers dt×6 of the gap, about 10% at 60 fps. The clamp makes a
            // frame longer than 1/6 s snap to the target instead of overshooting.
            root.transform.position = Vector3.Lerp(root.transform.position, target, Mathf.Clamp01(dt * 6f));
            // Re-aimed every frame, so the panel keeps facing the headset while the head moves
            // inside the cone.
            Face(p);

            // pop-in animation
            openAnim = Mathf.Min(1f, openAnim + dt / 0.22f);
            // Cubic ease-out over 0.22 s. At half time e is already 0.875 (1 − 0.5³).
            var e = 1f - Mathf.Pow(1f - openAnim, 3f);
            group.alpha = e;
            // Only y is squashed, from 60% to full height, while the alpha fades in with it.
            root.transform.localScale = new Vector3(Scale, Scale * Mathf.Lerp(0.6f, 1f, e), Scale);

            // beat pulse on the frame border
            var b = Core.LocalFx != null ? Core.LocalFx.Pulse : 0f;
            // Worked range: a Pulse of 0 gives alpha 0.45 and a Pulse of 1 gives 0.85.
            frameLine.color = Alpha(A, 0.45f + b * 0.4f);
            // Only the colour channels are replaced; each image keeps its own alpha.
            foreach (var a in accents) if (a != null) a.color = Alpha(A, a.color.a);

            // scan line
            var sy = (Time.unscaledTime * 120f) % 840f - 100f;
            // sy cycles from -100 to 740 at 120 units per second, so the bar sweeps from 100 units
            // above the top edge to 100 below the bottom (H is 640) every 7 s. The value is
            // negated because frame y grows upward.
            scan.rectTransform.anchoredPosition = new Vector2(0f, -sy);

            // finger touch
            Btn l = Finger(0, p.lTip, cursorL, dt);
            // Both hands are tested every frame. An action that calls Refresh replaces the buttons
            // list, so the right hand then hit-tests the new controls, and a hover target from
            // before the rebuild matches nothing in the colouring loop below.
            Btn r = Finger(1, p.rTip, cursorR, dt);

            foreach (var b2 in buttons)
                if (b2.bg != null) b2.bg.color = (b2 == l || b2 == r) ? Hover(b2.baseCol) : b2.baseCol;

            // Runs after input, so a page built during this frame's press already shows the live
            // time.
            UpdateLive();
        }

        /// <summary>One finger. Moving over the panel + pushing into it clicks the thing
        /// under its tip. No snapping to the nearest control and no ray: what you touch is
        /// what you press.</summary>
        private static Btn Finger(int hand, Vector3 tip, Image cursor, float dt)
        {
            // Cooldown drains before any other check, so it keeps counting down while the hand is
            // away.
            cooldown[hand] -= dt;

            // The fingertip is mapped into frame space, so the z limits below are canvas units: at
            // size M, -220 is about 12 cm on the player's side of the panel and 60 is about 3 cm
            // behind it.
            var local = frame.InverseTransformPoint(tip);
            // Strict bounds, so a tip exactly on an edge counts as outside.
            bool over = local.x > 0 && local.x < W && local.y < 0 && local.y > -H;
            // The wider hover band, in which the reticle shows and a target is searched.
            bool near = over && local.z > -220f && local.z < 60f;

            cursor.gameObject.SetActive(near);
            if (near)
            {
                var rt = cursor.rectTransform;
                // Offset by half of the 24-unit reticle so that it centres on the tip.
                rt.anchoredPosition = new Vector2(local.x - 12f, local.y + 12f);

                // the reticle shrinks as your finger gets closer -- simple proximity feedback
                float t = Mathf.Clamp01(-local.z / 220f);
                // At z -220, t is 1 and the reticle grows to 2× (48 units); at z 0 or behind the
                // panel, t is 0 and it shrinks to 0.8× (about 19 units).
                rt.localScale = Vector3.one * Mathf.Lerp(0.8f, 2f, t);

                // Full opacity marks the touch zone (z above -30), so the player can see when a
                // press will fire.
                cursor.color = Alpha(A, local.z > -30f ? 1f : 0.6f);
            }

            // touch zone: from just in front of the panel to slightly behind it
            bool touch = over && local.z > -30f && local.z < 60f;
            // Searched only while near, so a null result can also mean the finger is out of range.
            Btn target = null;
            if (near)
                foreach (var b in buttons)
                {
                    if (b.rt == null) continue;
                    // Each button's rect is in its own local space with the top-left pivot from R,
                    // so Contains covers x 0..w and y -h..0. Where controls overlap, the first one
                    // created wins, for example the nav before the page content.
                    var lp = b.rt.InverseTransformPoint(tip);
                    if (b.rt.rect.Contains(new Vector2(lp.x, lp.y))) { target = b; break; }
                }

            // Fires only on the rising edge: touch is true now, touching is still false, a button
            // is under the tip and the cooldown is spent. touching clears only once the tip leaves
            // the band from -45 to 80 or leaves the panel, so jitter around -30 cannot fire a
            // second press.
            if (touch && !touching[hand] && target != null && cooldown[hand] <= 0f)
            {
                // Locks that hand out for 0.25 s after each press.
                cooldown[hand] = 0.25f;
                Sound(Assets.ClickClip);
                Core.Haptic(hand == 0);
                // An action that throws is logged and swallowed, so one failing control cannot
                // break the per-frame loop.
                try { target.act?.Invoke(); } catch (System.Exception ex) { MelonLogger.Warning("Menu action: " + ex); }
            }

            // bare-hand events are always a bit noisy, so require a real press
            if (!over || local.z <= -45f || local.z >= 80f) touching[hand] = false;
            else if (touch) touching[hand] = true;

            // Returned even when nothing is pressed, so Tick can show the hover.
            return target;
        }

        /// <summary>
        /// Worked example: a baseCol of (0.5, 0.5, 0.5) becomes (0.57, 0.56, 0.60), each channel
        /// capped at 1 and alpha kept.
        /// </summary>
        private static Color Hover(Color c)
        {
            // Near-transparent fills such as Clear get a fixed panel colour, since brightening a
            // nearly invisible colour would show nothing.
            if (c.a < 0.05f) return Alpha(Panel2, 0.9f);
            return new Color(Mathf.Min(1f, c.r + 0.07f), Mathf.Min(1f, c.g + 0.06f), Mathf.Min(1f, c.b + 0.10f), c.a);
        }

        /// <summary>
        /// Does nothing when UI sounds are off, the clip is missing or Build has not yet created
        /// the source; playback errors are swallowed.
        /// </summary>
        private static void Sound(AudioClip c)
        {
            if (!Settings.UiSounds || c == null || sfx == null) return;
            try { sfx.PlayOneShot(c, 0.6f); } catch { }
        }

        // ================================================================
        //  BUILD -- once. Content panes inside get rebuilt, the frame never does
        // ================================================================
        private static void Build()
        {
            // Runs once; DontDestroyOnLoad keeps the menu across scene loads, so later calls
            // return at once.
            if (root != null) return;
            root = new GameObject("Cymetor_Menu");
            Object.DontDestroyOnLoad(root);
            var c = root.AddComponent<Canvas>();
            c.renderMode = RenderMode.WorldSpace;
            c.sortingOrder = 50;
            group = root.AddComponent<CanvasGroup>();
            // Input comes from Finger's geometry tests, not from UI raycasts, so the group takes
            // no events and Img also turns off raycastTarget on every image.
            group.interactable = false;
            group.blocksRaycasts = false;

            var rt = root.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(W, H);
            rt.pivot = new Vector2(0.5f, 0.5f);
            // Only an initial value; Tick overwrites localScale every frame with the animated
            // Scale.
            root.transform.localScale = Vector3.one * Scale;

            // On its own object: deactivating root on Close would cut the close sound off.
            sfx = new GameObject("Cymetor_MenuSfx").AddComponent<AudioSource>();
            Object.DontDestroyOnLoad(sfx.gameObject);
            // A spatialBlend of 0 plays the sound in 2D, at the same volume wherever the panel is.
            sfx.spatialBlend = 0f;
            sfx.playOnAwake = false;

            // coordinates go down from the top-left, which is how everything below is placed
            frame = new GameObject("frame").AddComponent<RectTransform>();
            frame.SetParent(root.transform, false);
            // Anchored and pivoted at the root's top-left, so frame's origin is the visible
            // top-left corner and Finger's 0..W, 0..-H bounds match the drawn rectangle.
            frame.anchorMin = frame.anchorMax = new Vector2(0f, 1f);
            frame.pivot = new Vector2(0f, 1f);
            frame.anchoredPosition = Vector2.zero;
            frame.sizeDelta = new Vector2(W, H);

            // Children draw in creation order, so glow, body fill, grid and border stack from back
            // to front. The glow overhangs by 40 units on each side (1120 × 720).
            Img(frame, -40, -40, 1120, 720, Alpha(Palette.Colors[0].c, 0.10f), Assets.Glow, 0);   // outer glow
            Img(frame, 0, 0, W, H, Bg, Assets.Chamfer, 0.9f);                                     // body
            var grid = Img(frame, 0, 0, W, H, new Color(1f, 1f, 1f, 0.35f), Assets.Grid, 0);      // grid
            // Tiled instead of stretched, so the grid repeats across the panel.
            grid.type = Image.Type.Tiled;
            grid.pixelsPerUnitMultiplier = 1.4f;
            frameLine = Img(frame, 0, 0, W, H, Alpha(A, 0.5f), Assets.ChamferLine, 0.9f);         // border
            // Each call passes an outer corner 8 units outside the panel and the rotation that
            // turns the shared sprite inward.
            Bracket(frame, -8, -8, 0);
            Bracket(frame, W + 8, -8, -90);
            Bracket(frame, W + 8, H + 8, 180);
            Bracket(frame, -8, H + 8, 90);
            // A 3-unit bar with no sprite, which draws as a flat colour; Tick moves it down the
            // panel.
            scan = Img(frame, 0, 0, W, 3f, new Color(1, 1, 1, 0.05f), null, 0);
            cursorL = Img(frame, 0, 0, 24f, 24f, A, Assets.Circle, 0);
            cursorR = Img(frame, 0, 0, 24f, 24f, A, Assets.Circle, 0);
            // Hidden until Finger reports the hand near.
            cursorL.gameObject.SetActive(false);
            cursorR.gameObject.SetActive(false);

            // The menu starts hidden; Open activates it only after positioning.
            root.SetActive(false);
        }

        /// <summary>
        /// (x, y) is the corner point in top-down coordinates, and rot turns the sprite about its
        /// top-left pivot. For the top-right corner, -90 degrees maps the sprite's x 0..44, y
        /// -44..0 square to x -44..0, y -44..0, to the left of and below that point. Brackets are
        /// accents, so they follow the aura colour.
        /// </summary>
        private static void Bracket(Transform p, float x, float y, float rot)
        {
            var im = Img(p, x, y, 44, 44, A, Assets.Bracket, 0);
            im.rectTransform.pivot = new Vector2(0f, 1f);
            im.rectTransform.localEulerAngles = new Vector3(0f, 0f, rot);
            im.rectTransform.anchoredPosition = new Vector2(x, -y);
            accents.Add(im);
        }

        // ================================================================
        //  CONTENT -- rebuilt on open and on every change
        // ================================================================
        public static void Refresh()
        {
            // Does nothing before the first Build or while closed; Open calls it after setting
            // IsOpen.
            if (root == null || !IsOpen) return;
            // The old body's buttons and now-playing references are about to be destroyed, so they
            // are dropped first.
            buttons.Clear();
            liveTime = null;
            liveBar = null;
            // Object.Destroy is deferred, so the old body's images do not yet compare equal to
            // null. The IsChildOf test drops them explicitly, while images placed directly on
            // frame, such as brackets, stay.
            accents.RemoveAll(a => a == null || !a.transform.IsChildOf(frame) ||
                                   (body != null && a.transform.IsChildOf(body.transform)));

            if (body != null) Object.Destroy(body);
            var b = new GameObject("body").AddComponent<RectTransform>();
            body = b.gameObject;
            // The new body gets the same top-left geometry as frame, so page coordinates match
            // Finger's frame space.
            b.SetParent(frame, false);
            b.anchorMin = b.anchorMax = new Vector2(0f, 1f);
            b.pivot = new Vector2(0f, 1f);
            b.anchoredPosition = Vector2.zero;
            b.sizeDelta = new Vector2(W, H);

            // The new body was appended as frame's last child, so the scan bar and reticles are
            // moved back on top of it; sibling order is draw order in a UI canvas.
            scan.transform.SetAsLastSibling();
            cursorL.transform.SetAsLastSibling();
            cursorR.transform.SetAsLastSibling();

            Header(b);
            Nav(b);
            // Every page lays out inside this 772 × 512 area, to the right of the nav and below
            // the header.
            var c = R(b, 244, 108, 772, 512, "content");
            switch (Page)
            {
                case "Overview": PageOverview(c); break;
                case "Auras": PageAuras(c); break;
                case "Modes": PageModes(c); break;
                case "Music": PageMusic(c); break;
                case "Effects": PageEffects(c); break;
                case "Body": PageBody(c); break;
                case "Settings": PageSettings(c); break;
            }
        }

        private static void Header(RectTransform p)
        {
            // mark + wordmark
            Img(p, 22, 14, 66, 66, Color.white, Assets.Logo, 0);
            Img(p, 100, 22, 206, 47, Color.white, Assets.Wordmark, 0);

            var sub = Txt(p, "SERVICE", 316, 24, 150, 22, 15, A, TextAlignmentOptions.Left, true);
            sub.characterSpacing = 12f;
            // Owners see an owner label; everyone else sees which arm opens the menu.
            var ver = Txt(p, Powers.IsOwner ? "v1.2  //  OWNER" : "v1.2  //  " + (Settings.LeftArmMenu ? "LEFT" : "RIGHT") + " ARM", 316, 48, 220, 20, 12f, Dim, TextAlignmentOptions.Left, true);
            ver.characterSpacing = 4f;

            // lobby badge
            bool fusion = Core.Online;
            // Online state is read once per rebuild, so the badge and the player count change only
            // on the next Refresh.
            var badge = Img(p, 710, 22, 238, 46, Panel, Assets.ChamferOne, 3f);
            Img(badge.rectTransform, 16, 18, 10, 10, fusion ? Palette.Hex("#7BE0A8", 1f) : Dim, Assets.Circle, 0);
            var bl = Txt(badge.rectTransform, fusion ? "LINK  FUSION" : "LINK  OFFLINE", 36, 6, 190, 18, 12f, TxtC, TextAlignmentOptions.Left, true);
            bl.characterSpacing = 4f;
            var bs = Txt(badge.rectTransform, fusion ? Core.Players + " PLAYERS IN LOBBY" : "SINGLEPLAYER", 36, 24, 190, 16, 10f, Sub, TextAlignmentOptions.Left, true);
            bs.characterSpacing = 3f;

            // Registered like any other button, so a fingertip press runs Close.
            IconButton(p, 962, 22, 50, 46, "close", () => Close(), Panel, TxtC);

            Img(p, 22, 92, W - 44, 2f, Line, null, 0);
            // Accent stub on the divider line, recoloured with the aura.
            accents.Add(Img(p, 22, 91, 120f, 4f, A, null, 0));
            Img(p, 146, 91, 16, 4f, Alpha(A, 0.5f), null, 0);
        }

        private static void Nav(RectTransform p)
        {
            // Entries start at y 108 and step 56 with 52-unit buttons, so the seventh ends at 496,
            // above ALL OFF at 562.
            float y = 108f;
            for (int i = 0; i < Pages.Length; i++)
            {
                var (pg, icon) = Pages[i];
                bool on = pg == Page;
                // pg is declared inside the loop, so each closure keeps its own page name.
                // Switching pages also resets the track list to its first page.
                var b = Button(p, 22, y, 202, 52, () => { Page = pg; trackPage = 0; Refresh(); }, on ? Tint(A, 0.17f) : Clear, Assets.ChamferOne, 2.6f);
                // Side bar marking the active page; it follows the aura colour.
                if (on) accents.Add(Img(b.rt, 0, 10, 4f, 32f, A, null, 0));
                Img(b.rt, 18, 14, 24, 24, on ? A : Sub, Icon(icon), 0);
                var t = Txt(b.rt, pg.ToUpperInvariant(), 54, 0, 120, 52, 15, on ? TxtC : Sub, TextAlignmentOptions.Left, true);
                t.characterSpacing = 3f;
                // Two-digit position, for example 01 for the first entry.
                Txt(b.rt, (i + 1).ToString("00"), 160, 0, 30, 52, 11f, on ? A : Dim, TextAlignmentOptions.Right, true);
                y += 56f;
            }

            // all off
            var off = Button(p, 22, 562, 202, 56, () => { Core.AllOff(); Refresh(); }, Red, Assets.ChamferOne, 2.6f);
            // The ALL OFF button above calls Core.AllOff and Refresh without going through
            // Changed; this overlay tiles stripes at 18% black over its red fill.
            var st = Img(off.rt, 0, 0, 202, 56, new Color(0, 0, 0, 0.18f), Assets.Stripes, 0); st.type = Image.Type.Tiled; st.pixelsPerUnitMultiplier = 2f;
            var ol = Txt(off.rt, "ALL OFF", 0, 0, 202, 56, 17, Dark, TextAlignmentOptions.Center, true);
            ol.characterSpacing = 8f;
        }

        // ---------------------------------------------------------------- PAGES

        private static void PageOverview(RectTransform c)
        {
            // L is captured by the tile closures; each edits Core.Look in place and then calls
            // Changed.
            var L = Core.Look;

            // Four 184-unit stat cards at 196-unit steps fill the 772 width exactly (588 + 184).
            Stat(c, 0f, "AURA", L.AuraOn ? Name(L.Aura) : "OFF", Palette.Colors[L.ColorIndex].name + " / " + PartsName(L.Parts));
            Stat(c, 196f, "MODE", Modes.Mode == WorldMode.None ? "OFF" : ModeName(Modes.Mode), Modes.Mode == WorldMode.None ? "Pick one in Modes" : "Running");
            // Owners see immortality and strength; everyone else sees the size multiplier.
            Stat(c, 392f, "BODY", Powers.SizeNames[Powers.SizeIndex], Powers.IsOwner ? (Powers.Immortal ? "Immortal / " : "") + Powers.StrengthNames[Powers.StrengthIndex] + " strength" : Powers.Sizes[Powers.SizeIndex] + "x size");
            Stat(c, 588f, "LOBBY", Core.Online ? Core.Players + " PLAYERS" : "SOLO", Core.Online ? "Fusion" : "Not in a lobby");

            Section(c, "QUICK ACTIONS", 0f, 116f);
            // Tiles sit four to a row, 187 wide at 195-unit steps, in two rows at y 142 and 232.
            Tile(c, 0f, 142f, 187f, "auras", "Aura", L.AuraOn, A, () => { L.AuraOn = !L.AuraOn; Changed(); });
            // The mode tiles go through Modes.Set, which receives the current look.
            Tile(c, 195f, 142f, 187f, "skull", "Nightmare", Modes.Mode == WorldMode.Nightmare, Red, () => { Modes.Set(WorldMode.Nightmare, L); Changed(); });
            Tile(c, 390f, 142f, 187f, "effects", "Lasers", Modes.Mode == WorldMode.LaserShow, A, () => { Modes.Set(WorldMode.LaserShow, L); Changed(); });
            Tile(c, 585f, 142f, 187f, "modes", "Zero G", Modes.Mode == WorldMode.ZeroGravity, A, () => { Modes.Set(WorldMode.ZeroGravity, L); Changed(); });

            Tile(c, 0f, 232f, 187f, "music", "Music", L.Playing, A, () => { Music.TogglePause(L); Changed(); });
            // XOR flips one effect flag and leaves the others unchanged.
            Tile(c, 195f, 232f, 187f, "effects", "Trails", (L.Effects & Fx.HandTrails) != 0, A, () => { L.Effects ^= Fx.HandTrails; Changed(); });
            // The third slot of the second row is the Immortal tile for owners and the Halo tile
            // for everyone else.
            if (Powers.IsOwner)
                Tile(c, 390f, 232f, 187f, "power", "Immortal", Powers.Immortal, Palette.Hex("#F5B841", 1f), () => { Powers.Immortal = !Powers.Immortal; Changed(); });
            else
                Tile(c, 390f, 232f, 187f, "effects", "Halo", (L.Effects & Fx.Halo) != 0, A, () => { L.Effects ^= Fx.Halo; Changed(); });
            // Bass Drop gets the accent fill.
            var dr = Button(c, 585f, 232f, 187f, 80f, () => Drop.TriggerLocal(), A, Assets.ChamferOne, 2.4f);
            // The drop button is filled with the accent colour and registered in accents, so its
            // fill follows the aura. Its action neither saves nor refreshes.
            accents.Add(dr.bg);
            var ds = Img(dr.rt, 0, 0, 187, 80, new Color(0, 0, 0, 0.16f), Assets.Stripes, 0); ds.type = Image.Type.Tiled; ds.pixelsPerUnitMultiplier = 2f;
            Img(dr.rt, 16, 24, 32, 32, Dark, Icon("auras"), 0);
            var d1 = Txt(dr.rt, "BASS", 56, 14, 120, 26, 17, Dark, TextAlignmentOptions.Left, true); d1.characterSpacing = 4f;
            var d2 = Txt(dr.rt, "DROP", 56, 38, 120, 26, 17, Dark, TextAlignmentOptions.Left, true); d2.characterSpacing = 4f;

            // Compact now-playing card; it also sets the live bar and time that UpdateLive drives.
            NowPlaying(c, 0f, 330f, 772f, 120f, false);
            // The arm in the hint follows Settings.LeftArmMenu.
            Txt(c, "Grab your " + (Settings.LeftArmMenu ? "left" : "right") + " forearm + trigger to open / close.  Hold the trigger 2 s = ALL OFF.", 0f, 466f, 772f, 30f, 13f, Dim, TextAlignmentOptions.Left);
        }

        private static void PageAuras(RectTransform c)
        {
            // The closures below write straight into Core.Look, then save and rebuild through
            // Changed.
            var L = Core.Look;
            Section(c, "AURA TYPE", 0f, 0f);
            for (int i = 0; i < AuraList.Length; i++)
            {
                var (type, desc, badge) = AuraList[i];
                // A card shows as selected only while the aura is on; picking a card both sets the
                // type and turns the aura on.
                bool on = L.Aura == type && L.AuraOn;
                // Three columns 260 apart and rows 92 apart; for example, index 4 lands at x 260,
                // y 118.
                float x = (i % 3) * 260f, y = 26f + (i / 3) * 92f;
                var b = Card(c, x, y, 252f, 84f, on, () => { L.Aura = type; L.AuraOn = true; Changed(); });
                var n = Txt(b.rt, Name(type).ToUpperInvariant(), 18, 12, 170, 28, 17, on ? A : TxtC, TextAlignmentOptions.Left, true);
                n.characterSpacing = 2f;
                // An empty badge string draws no tag.
                if (badge != "") Tag(b.rt, 190, 14, badge, on ? A : Dim);
                Txt(b.rt, desc, 18, 44, 226, 28, 13f, Sub, TextAlignmentOptions.Left);
            }

            Section(c, "COLOR", 0f, 222f);
            for (int i = 0; i < Palette.Colors.Length; i++)
            {
                // idx copies the loop variable for the closure; without it every swatch would
                // capture the one shared for-loop variable.
                int idx = i; bool on = L.ColorIndex == i;
                float x = i * 66f;
                // The selected swatch gets an outline 5 units larger than it on each side.
                if (on) Img(c, x - 5f, 243f, 58f, 58f, TxtC, Assets.ChamferLine, 4f);
                Button(c, x, 248f, 48f, 48f, () => { L.ColorIndex = (byte)idx; Changed(); }, Palette.Colors[i].c, Assets.Chamfer, 4f);
            }
            // The name line notes when Nightmare is on.
            var cn = Txt(c, Palette.Colors[L.ColorIndex].name.ToUpperInvariant() + (L.Nightmare ? "  (NIGHTMARE = RED)" : ""), 0f, 306, 400, 20, 12f, Sub, TextAlignmentOptions.Left, true);
            cn.characterSpacing = 3f;

            Section(c, "INTENSITY", 412f, 222f);
            // Steps of 0.1, clamped to 0.2..1. The bar lights round(Intensity × 10) segments, so
            // 0.6 lights 6.
            Stepper(c, 412f, 248f, 360f, Mathf.RoundToInt(L.Intensity * 100f) + "%", L.Intensity,
                () => { L.Intensity = Mathf.Clamp(L.Intensity - 0.1f, 0.2f, 1f); Changed(); },
                () => { L.Intensity = Mathf.Clamp(L.Intensity + 0.1f, 0.2f, 1f); Changed(); });

            Section(c, "SHOW ON", 0f, 340f);
            // The selected segment is the enum's numeric value, and a pick casts the index back,
            // so the label order must match the AuraParts values.
            Seg(c, 0f, 366f, 400f, new[] { "HANDS", "FEET", "FULL BODY" }, (byte)L.Parts, (i) => { L.Parts = (AuraParts)i; Changed(); });
            // Shares the row with the parts selector and is 82 units tall, matching that column's
            // height.
            Toggle(c, 412f, 340f, 360f, 82f, "Pulse to the beat", "Reacts to your boombox", L.BeatPulse, () => { L.BeatPulse = !L.BeatPulse; Changed(); });

            // The same switch as the Aura tile on the overview page.
            Toggle(c, 0f, 436f, 772f, 66f, "Aura on", "Everyone with VelraNia sees it", L.AuraOn, () => { L.AuraOn = !L.AuraOn; Changed(); });
        }

        private static void PageModes(RectTransform c)
        {
            Section(c, "WORLD MODES  /  ONE AT A TIME", 0f, 0f);
            // Three cards at x 0, 260 and 520; pressing one passes its mode to Modes.Set.
            ModeCard(c, 0f, WorldMode.Nightmare, "skull", "HEAVY", "Nightmare", "Red sky, lasers, glitches and your Nightmare track.", Red);
            ModeCard(c, 260f, WorldMode.LaserShow, "effects", "VISUAL", "Laser Show", "Lasers sweep the map and pulse with the beat.", A);
            ModeCard(c, 520f, WorldMode.ZeroGravity, "modes", "WORLD", "Zero Gravity", "Props near you float. Throw anything and it keeps going.", A);

            Section(c, "NIGHTMARE SETUP", 0f, 226f);
            // The Nightmare options use red as their on colour instead of the aura accent.
            Toggle(c, 0f, 252f, 252f, 70f, "Lasers", "Sweeping red beams", Settings.NmLasers, () => { Settings.NmLasers = !Settings.NmLasers; Changed(); }, Red);
            Toggle(c, 260f, 252f, 252f, 70f, "Glitch", "Flicker and jitter", Settings.NmGlitch, () => { Settings.NmGlitch = !Settings.NmGlitch; Changed(); }, Red);
            Toggle(c, 520f, 252f, 252f, 70f, "Cubes", "Debris around you", Settings.NmCubes, () => { Settings.NmCubes = !Settings.NmCubes; Changed(); }, Red);

            Section(c, "NIGHTMARE TRACK", 0f, 340f);
            // Looks up the track by the stored file name; null leaves the box showing "None set".
            var nmt = Music.Find(Settings.NightmareTrack);
            var box = Img(c, 0, 366, 772f, 76f, Panel, Assets.ChamferOne, 2.4f);
            Img(box.rectTransform, 18, 22, 32, 32, Red, Icon("skull"), 0);
            Txt(box.rectTransform, nmt != null ? nmt.Title : "None set", 66, 12, 440, 28, 17, TxtC, TextAlignmentOptions.Left, true);
            Txt(box.rectTransform, nmt != null ? nmt.Artist : "Play a track in Music, then tap the button", 66, 42, 440, 22, 13, Sub, TextAlignmentOptions.Left);
            // Copies the playing track's File into settings; with nothing playing, a press does
            // nothing and nothing is saved.
            var use = Button(box.rectTransform, 540, 14, 216f, 48f, () =>
            {
                var cur = Music.CurrentTrack;
                if (cur != null) { Settings.NightmareTrack = cur.File; Changed(); }
            }, Panel2, Assets.ChamferOne, 3f);
            var ut = Txt(use.rt, "USE CURRENT TRACK", 0, 0, 216f, 48f, 12f, TxtC, TextAlignmentOptions.Center, true);
            ut.characterSpacing = 2f;

            var nm = Txt(c, "Modes change the world only for you. Your red Nightmare aura and your boombox are shared with everyone who has the mod.", 0, 456, 772, 44, 13, Dim, TextAlignmentOptions.Left);
            // Wrapping is turned back on here after Txt disables it.
            nm.enableWordWrapping = true;
        }

        private static void PageMusic(RectTransform c)
        {
            // L is passed to the music calls and edited by the volume and range steppers.
            var L = Core.Look;
            NowPlaying(c, 0f, 0f, 772f, 148f, true);

            const int perPage = 4;
            // With 9 tracks, ceil(9/4) gives 3 pages; with no tracks pages is still 1, so the
            // clamp range stays valid.
            int pages = Mathf.Max(1, Mathf.CeilToInt(Music.Tracks.Count / (float)perPage));
            // prev and next only step trackPage and call Refresh; this clamp keeps it in range, so
            // prev on page 0 gives -1 and is clamped back to 0.
            trackPage = Mathf.Clamp(trackPage, 0, pages - 1);

            Section(c, "TRACKS  /  " + Music.Tracks.Count, 0f, 162f);
            // The page arrows appear only when there is more than one page.
            if (pages > 1)
            {
                IconButton(c, 668, 158f, 48f, 28f, "prev", () => { trackPage--; Refresh(); }, Panel2, TxtC);
                IconButton(c, 724, 158f, 48f, 28f, "next", () => { trackPage++; Refresh(); }, Panel2, TxtC);
            }
            if (Music.Tracks.Count == 0)
                Txt(c, "No tracks found. Put .wav files into UserData/VelraNia/Music", 0, 200, 772f, 40, 14f, Sub, TextAlignmentOptions.Left);

            // The second page starts at track index 4; the loop stops early on a short last page.
            int start = trackPage * perPage;
            for (int i = 0; i < perPage && start + i < Music.Tracks.Count; i++)
            {
                int idx = start + i;
                var t = Music.Tracks[idx];
                // idx is the absolute track index, compared with Music.Current.
                bool on = idx == Music.Current;
                float y = 190f + i * 52f;
                // Pressing the current row toggles pause; any other row starts that track.
                var b = Button(c, 0, y, 772f, 46f, () => { if (idx == Music.Current) Music.TogglePause(L); else Music.Play(idx, L); Changed(); }, on ? Tint(A, 0.15f) : Clear, Assets.ChamferOne, 3f);
                if (on) accents.Add(Img(b.rt, 0, 8, 3f, 30f, A, null, 0));
                // The play icon replaces the row number only while the current track is playing.
                if (on && L.Playing) Img(b.rt, 18, 13, 20, 20, A, Icon("play"), 0);
                else Txt(b.rt, (idx + 1).ToString("00"), 16, 0, 40, 46, 13f, Dim, TextAlignmentOptions.Left, true);
                Txt(b.rt, t.Title, 60, 0, 420, 46, 15f, on ? TxtC : Palette.Hex("#C9C3DB", 1f), TextAlignmentOptions.Left, on);
                Txt(b.rt, t.Artist, 486, 0, 190, 46, 12f, Sub, TextAlignmentOptions.Left);
                // Without a loaded clip the duration shows ERROR, LOADING or --:--, checked in
                // that order.
                string dur = t.Clip != null ? Music.Fmt(t.Clip.length) : (t.Failed ? "ERROR" : t.Loading ? "LOADING" : "--:--");
                Txt(b.rt, dur, 680, 0, 80, 46, 12f, t.Failed ? Red : Dim, TextAlignmentOptions.Right, true);
                // A divider goes under every slot except the fourth.
                if (i < perPage - 1) Img(c, 12, y + 48, 748f, 1f, Line, null, 0);
            }

            Section(c, "VOLUME", 0f, 404f);
            // Steps of 0.1 within 0..1; the bar lights round(Volume × 10) segments.
            Stepper(c, 0f, 430f, 380f, Mathf.RoundToInt(L.Volume * 100f) + "%", L.Volume,
                () => { L.Volume = Mathf.Clamp01(L.Volume - 0.1f); Changed(); },
                () => { L.Volume = Mathf.Clamp01(L.Volume + 0.1f); Changed(); });

            Section(c, "BOOMBOX RANGE", 392f, 404f);
            // The stepper goes from "only me" through the ranges up to the whole map.
            // A range between two steps snaps up to the next one.
            float[] ranges = { 5f, 10f, 15f, 25f, 50f, 200f }; // 200 = whole map
            // The first step at or above the range, with 0.1 tolerance; a range of 20 matches 25
            // at index 3.
            int ri = System.Array.FindIndex(ranges, r => r >= L.Range - 0.1f);
            // A range above the last step (over 200.1) is shown as the last step.
            if (ri < 0) ri = ranges.Length - 1;
            // The last step reads WHOLE MAP; any other step shows its whole metres.
            string rangeLabel = !L.Boombox ? "ONLY ME" : ri == ranges.Length - 1 ? "WHOLE MAP" : ((int)ranges[ri]) + " M";
            // The bar lights (ri+1)/6: 25 m gives 4/6, which rounds to 7 of 10 segments. Minus
            // from the first step turns the boombox off and does nothing when it is already off;
            // plus from off turns it on at 5 m and stops at the last step.
            Stepper(c, 392f, 430f, 380f, rangeLabel, L.Boombox ? (ri + 1f) / ranges.Length : 0f,
                () => { if (!L.Boombox) return; if (ri == 0) L.Boombox = false; else L.Range = ranges[ri - 1]; Changed(); },
                () => { if (!L.Boombox) { L.Boombox = true; L.Range = ranges[0]; } else L.Range = ranges[Mathf.Min(ri + 1, ranges.Length - 1)]; Changed(); });
        }

        private static void PageEffects(RectTransform c)
        {
            var L = Core.Look;
            // Each entry pairs one Fx flag with its label and hint; the name tag hint quotes the
            // look's current name.
            var list = new (Fx f, string name, string hint)[]
            {
                (Fx.HandTrails, "Hand trails", "Light ribbons follow your fingers"),
                (Fx.HandSparks, "Hit sparks", "Sparks when your hands move fast"),
                (Fx.Halo, "Halo", "A ring of light above your head"),
                (Fx.Wings, "Energy wings", "Glowing wings on your back"),
                (Fx.EyeGlow, "Eye glow", "Glowing eyes (only others see it)"),
                (Fx.NameTag, "Name tag", "“" + L.Name + "” above you (others see it)"),
            };
            // The label says effects stack on the aura; each toggle flips one flag independently.
            Section(c, "EFFECTS  /  STACK ON TOP OF YOUR AURA", 0f, 0f);
            for (int i = 0; i < list.Length; i++)
            {
                var e = list[i];
                // Two columns 390 apart and three rows 90 apart. e is declared inside the loop, so
                // each closure flips its own flag.
                Toggle(c, (i % 2) * 390f, 26f + (i / 2) * 90f, 382f, 80f, e.name, e.hint, (L.Effects & e.f) != 0, () => { L.Effects ^= e.f; Changed(); });
            }
            var nt = Txt(c, "Effects use your aura color. Everyone in the lobby who has VelraNia installed sees them.", 0, 310, 772f, 40, 13f, Dim, TextAlignmentOptions.Left);
            // Wrapping is turned back on here after Txt disables it.
            nt.enableWordWrapping = true;
        }

        private static void PageBody(RectTransform c)
        {
            Section(c, "SIZE", 0f, 0f);
            // One card per size, 156 units apart.
            for (int i = 0; i < Powers.Sizes.Length; i++)
            {
                // idx copies the loop variable for the SetSize closure.
                int idx = i; bool on = Powers.SizeIndex == i;
                var b = Card(c, i * 156f, 26f, 148f, 96f, on, () => { Powers.SetSize(idx); Changed(); });
                // Icon size follows the multiplier: 1× gives t = (1 − 0.35)/2.15 ≈ 0.30 and k ≈ 23
                // units, between 14 at 0.35× and 44 at 2.5×.
                float k = Mathf.Lerp(14f, 44f, Mathf.InverseLerp(0.35f, 2.5f, Powers.Sizes[i]));
                // Icons are centred on x 74 and share a baseline at y 54, so larger sizes grow
                // upward.
                Img(b.rt, 74f - k / 2f, 54f - k, k, k, on ? A : Sub, Icon("body"), 0);
                var sn = Txt(b.rt, Powers.SizeNames[i].ToUpperInvariant(), 0, 58, 148, 20, 13f, on ? TxtC : Sub, TextAlignmentOptions.Center, true);
                sn.characterSpacing = 3f;
                Txt(b.rt, Powers.Sizes[i] + "x", 0, 76, 148, 16, 11f, on ? A : Dim, TextAlignmentOptions.Center, true);
            }
            // A non-empty SizeError replaces the hint and turns it red.
            Txt(c, Powers.SizeError != "" ? Powers.SizeError : "Scales your whole avatar evenly. Fusion players see your new size too.", 0, 130, 772f, 22f, 13f, Powers.SizeError != "" ? Red : Dim, TextAlignmentOptions.Left);

            Section(c, "OWNER POWERS", 0f, 172f);
            // Everyone else gets a locked box, and the page ends here.
            if (!Powers.IsOwner)
            {
                var lockBox = Img(c, 0, 198, 772f, 120f, Panel, Assets.ChamferOne, 2.4f);
                Img(lockBox.rectTransform, 24, 36, 48f, 48f, Dim, Icon("power"), 0);
                var lt = Txt(lockBox.rectTransform, "LOCKED", 92, 28, 500, 30, 20f, TxtC, TextAlignmentOptions.Left, true);
                lt.characterSpacing = 6f;
                Txt(lockBox.rectTransform, "Immortality and Strength are owner-only for now.", 92, 62, 600f, 24f, 14f, Sub, TextAlignmentOptions.Left);
                return;
            }

            Color gold = Palette.Hex("#F5B841", 1f);
            // Gold marks the on state for this toggle instead of the aura accent.
            Toggle(c, 0f, 198f, 772f, 80f, "Immortality", "You can't die, in singleplayer and in every Fusion lobby", Powers.Immortal, () => { Powers.Immortal = !Powers.Immortal; Changed(); }, gold);

            Section(c, "STRENGTH  /  DAMAGE OF YOUR HITS", 0f, 296f);
            int n = Powers.StrengthLevels.Length;
            // Equal widths with 8-unit gaps; with 5 levels each button is (772 − 32)/5 = 148 wide.
            float w = (772f - (n - 1) * 8f) / n;
            for (int i = 0; i < n; i++)
            {
                int idx = i; bool on = Powers.StrengthIndex == i;
                // The last level is styled apart: red when selected, red text otherwise and a
                // smaller font.
                bool god = i == n - 1;
                var b = Button(c, i * (w + 8), 322f, w, 64f, () => { Powers.SetStrength(idx); Changed(); }, on ? (god ? Red : gold) : Panel, Assets.ChamferOne, 3f);
                // Unselected buttons get an outline; selected ones are filled instead.
                if (!on) Img(b.rt, 0, 0, w, 64f, Line, Assets.ChamferOneLine, 3f);
                var t1 = Txt(b.rt, Powers.StrengthNames[i], 0, 0, w, 64f, god ? 12f : 17f, on ? Dark : (god ? Red : TxtC), TextAlignmentOptions.Center, true);
                t1.characterSpacing = god ? 1f : 0f;
            }
            var hint = Txt(c, "Multiplies the damage of your punches and melee hits, also in Fusion. ONE PUNCH = every hit is a one-hit.", 0, 398, 772f, 44f, 13f, Dim, TextAlignmentOptions.Left);
            hint.enableWordWrapping = true;
        }

        private static void PageSettings(RectTransform c)
        {
            var L = Core.Look;
            Section(c, "MENU ARM", 0f, 0f);
            // LEFT is index 0, so a pick of 0 sets LeftArmMenu to true.
            Seg(c, 0f, 26f, 252f, new[] { "LEFT", "RIGHT" }, Settings.LeftArmMenu ? 0 : 1, (i) => { Settings.LeftArmMenu = i == 0; Changed(); });
            Section(c, "DISTANCE", 260f, 0f);
            // Distance and size indexes feed Dist and Scale, which Tick reads every frame, so the
            // panel moves and resizes on the next frame.
            Seg(c, 260f, 26f, 252f, new[] { "NEAR", "MID", "FAR" }, Settings.MenuDistance, (i) => { Settings.MenuDistance = i; Changed(); });
            Section(c, "SIZE", 520f, 0f);
            Seg(c, 520f, 26f, 252f, new[] { "S", "M", "L" }, Settings.MenuSize, (i) => { Settings.MenuSize = i; Changed(); });

            // Each toggle flips one setting and saves it through Changed.
            Toggle(c, 0f, 102f, 382f, 66f, "UI sounds", "Clicks and swooshes", Settings.UiSounds, () => { Settings.UiSounds = !Settings.UiSounds; Changed(); });
            Toggle(c, 390f, 102f, 382f, 66f, "Haptics", "Vibrate on taps", Settings.Haptics, () => { Settings.Haptics = !Settings.Haptics; Changed(); });
            Toggle(c, 0f, 176f, 382f, 66f, "Sync to lobby", "Others see your aura and effects", Settings.SyncToLobby, () => { Settings.SyncToLobby = !Settings.SyncToLobby; Changed(); });
            Toggle(c, 390f, 176f, 382f, 66f, "Show others' effects", "Turn off for more FPS", Settings.ShowOthers, () => { Settings.ShowOthers = !Settings.ShowOthers; Changed(); });
            Toggle(c, 0f, 250f, 382f, 66f, "Performance mode", "Fewer particles, no aura light", Settings.Performance, () => { Settings.Performance = !Settings.Performance; Changed(); });
            Toggle(c, 390f, 250f, 382f, 66f, "Repeat one track", "Off = play the whole playlist", Settings.RepeatOne, () => { Settings.RepeatOne = !Settings.RepeatOne; Changed(); });

            // Credit box; the text below wraps across two lines.
            var credit = Img(c, 0, 334, 772f, 92f, Panel, Assets.ChamferOne, 2.4f);
            Img(credit.rectTransform, 18, 18, 56f, 56f, Color.white, Assets.Logo, 0);
            var v1 = Txt(credit.rectTransform, "VELRANIA  v1.2", 90, 14, 600, 26, 15f, TxtC, TextAlignmentOptions.Left, true);
            v1.characterSpacing = 4f;
            var v2 = Txt(credit.rectTransform, "Made by Tobren.  Music by ARKLO, VEXRA, DUNMOR, SILQE & tamiro! (used with permission).", 90, 42, 660, 40, 13f, Sub, TextAlignmentOptions.Left);
            v2.enableWordWrapping = true;

            // Settings.ResetDefaults is passed Core.Look, then Changed saves and rebuilds the
            // page.
            var rst = Button(c, 0f, 442f, 252f, 54f, () => { Settings.ResetDefaults(L); Changed(); }, Tint(Red, 0.16f), Assets.ChamferOne, 3f);
            Img(rst.rt, 0, 0, 252f, 54f, Red, Assets.ChamferOneLine, 3f);
            var rl = Txt(rst.rt, "RESET TO DEFAULTS", 0, 0, 252f, 54f, 13f, Red, TextAlignmentOptions.Center, true);
            rl.characterSpacing = 3f;
        }


        /// <summary>
        /// Hit-test rect, action, fill image and the colour the fill returns to when not hovered.
        /// </summary>
        private class Btn { public RectTransform rt; public System.Action act; public Image bg; public Color baseCol; }

        // ------------------------------------------------------------ components
        private static Btn Button(RectTransform p, float x, float y, float w, float h, System.Action act, Color bg, Sprite sp, float mul)
        {
            // Adds the control to buttons so Finger can hit-test it; the Image itself takes no
            // raycasts.
            var im = Img(p, x, y, w, h, bg, sp, mul);
            var b = new Btn { rt = im.rectTransform, act = act, bg = im, baseCol = bg };
            buttons.Add(b);
            return b;
        }

        private static Btn IconButton(RectTransform p, float x, float y, float w, float h, string icon, System.Action act, Color bg, Color fg)
        {
            var b = Button(p, x, y, w, h, act, bg, Assets.ChamferOne, 3f);
            // The icon is 46% of the shorter side, centred: a 50 × 46 button gets a 21.16-unit
            // icon at (14.42, 12.42).
            float k = Mathf.Min(w, h) * 0.46f;
            Img(b.rt, (w - k) / 2f, (h - k) / 2f, k, k, fg, Icon(icon), 0);
            return b;
        }

        private static Btn Card(RectTransform p, float x, float y, float w, float h, bool on, System.Action act)
        {
            // When selected, both fill and outline take the accent, and the outline joins accents
            // so it follows the aura.
            var b = Button(p, x, y, w, h, act, on ? Tint(A, 0.16f) : Panel, Assets.ChamferOne, 2.4f);
            var f = Img(b.rt, 0, 0, w, h, on ? A : Line, Assets.ChamferOneLine, 2.4f);
            if (on) accents.Add(f);
            return b;
        }

        private static void Toggle(RectTransform p, float x, float y, float w, float h, string label, string hint, bool on, System.Action act, Color? col = null)
        {
            Color K = col ?? A;
            // Built unselected, and then an on toggle tints baseCol with K, so its fill (red or
            // gold when passed in) survives Tick's hover reset.
            var b = Card(p, x, y, w, h, false, act);
            if (on) { b.baseCol = Tint(K, 0.12f); b.bg.color = b.baseCol; }
            // Without a hint the label fills the card height and sits centred vertically.
            Txt(b.rt, label, 18, hint != null ? 10 : 0, w - 110f, hint != null ? 28f : h, 16f, TxtC, TextAlignmentOptions.Left, true);
            if (hint != null) { var th = Txt(b.rt, hint, 18, 38, w - 110f, h - 44f, 12f, Sub, TextAlignmentOptions.Left); th.enableWordWrapping = true; }
            // switch
            var track = Img(b.rt, w - 84f, h / 2f - 14f, 64f, 28f, on ? K : Panel2, Assets.ChamferOne, 4f);
            if (!on) Img(track.rectTransform, 0, 0, 64f, 28f, Line, Assets.ChamferOneLine, 4f);
            // The knob moves from x 4 when off to x 38 when on.
            Img(track.rectTransform, on ? 38f : 4f, 4f, 22f, 20f, on ? Dark : Sub, Assets.ChamferOne, 6f);
        }

        private static void Tile(RectTransform p, float x, float y, float w, string icon, string label, bool on, Color col, System.Action act)
        {
            // Fixed 80-unit height; the fill and outline use the given colour when on.
            var b = Button(p, x, y, w, 80f, act, on ? Tint(col, 0.18f) : Panel, Assets.ChamferOne, 2.4f);
            Img(b.rt, 0, 0, w, 80f, on ? col : Line, Assets.ChamferOneLine, 2.4f);
            Img(b.rt, 16, 14, 26, 26, on ? col : Sub, Icon(icon), 0);
            var t = Txt(b.rt, label.ToUpperInvariant(), 16, 46, w - 24f, 24f, 14f, on ? TxtC : Palette.Hex("#C9C3DB", 1f), TextAlignmentOptions.Left, true);
            t.characterSpacing = 2f;
            // The ON/OFF tag sits 60 units from the right edge.
            Tag(b.rt, w - 60f, 14f, on ? "ON" : "OFF", on ? col : Dim);
        }

        private static void Tag(RectTransform p, float x, float y, string s, Color c)
        {
            // The tag fills at 14% alpha of its colour, with a full-colour outline and text.
            var im = Img(p, x, y, 46f, 22f, Alpha(c, 0.14f), Assets.ChamferOne, 6f);
            Img(im.rectTransform, 0, 0, 46f, 22f, c, Assets.ChamferOneLine, 6f);
            var t = Txt(im.rectTransform, s, 0, 0, 46f, 22f, 10f, c, TextAlignmentOptions.Center, true);
            t.characterSpacing = 2f;
        }

        /// <summary>
        /// k is the small caption, v the upper-cased value and d the detail line; the dot is an
        /// accent.
        /// </summary>
        private static void Stat(RectTransform p, float x, string k, string v, string d)
        {
            var im = Img(p, x, 0, 184f, 100f, Panel, Assets.ChamferOne, 2.4f);
            Img(im.rectTransform, 0, 0, 184f, 100f, Line, Assets.ChamferOneLine, 2.4f);
            accents.Add(Img(im.rectTransform, 16, 16, 8f, 8f, A, null, 0));
            var kk = Txt(im.rectTransform, k, 32, 10, 140, 20, 11f, Sub, TextAlignmentOptions.Left, true);
            kk.characterSpacing = 5f;
            Txt(im.rectTransform, v.ToUpperInvariant(), 16, 36, 160, 30, 19f, TxtC, TextAlignmentOptions.Left, true);
            Txt(im.rectTransform, d, 16, 68, 160, 20, 12f, Sub, TextAlignmentOptions.Left);
        }

        private static void Section(RectTransform p, string s, float x, float y)
        {
            // Coloured dot plus label; the dot joins accents.
            accents.Add(Img(p, x, y + 6f, 8f, 8f, A, null, 0));
            var t = Txt(p, s, x + 16f, y, 500, 20, 11f, Sub, TextAlignmentOptions.Left, true);
            t.characterSpacing = 5f;
        }

        private static void ModeCard(RectTransform p, float x, WorldMode m, string icon, string tag, string name, string desc, Color col)
        {
            bool on = Modes.Mode == m;
            // The whole card is the button; the switch drawn on it is only a visual.
            var b = Button(p, x, 26f, 252f, 186f, () => { Modes.Set(m, Core.Look); Changed(); }, on ? Tint(col, 0.16f) : Panel, Assets.ChamferOne, 2.4f);
            Img(b.rt, 0, 0, 252f, 186f, on ? col : Line, Assets.ChamferOneLine, 2.4f);
            Img(b.rt, 18, 18, 30, 30, on ? col : Sub, Icon(icon), 0);
            Tag(b.rt, 188f, 20f, tag, col);
            var n = Txt(b.rt, name.ToUpperInvariant(), 18, 60, 220, 28, 18f, TxtC, TextAlignmentOptions.Left, true);
            n.characterSpacing = 2f;
            var dd = Txt(b.rt, desc, 18, 90, 220, 50, 12f, Sub, TextAlignmentOptions.Left);
            dd.enableWordWrapping = true;
            // visible switch; the whole card selects the mode
            var show = Img(b.rt, 18, 146, 64f, 26f, on ? col : Panel2, Assets.ChamferOne, 4f);
            if (!on) Img(show.rectTransform, 0, 0, 64f, 26f, Line, Assets.ChamferOneLine, 4f);
            Img(show.rectTransform, on ? 38f : 4f, 4f, 22f, 18f, on ? Dark : Sub, Assets.ChamferOne, 6f);
            // Status text beside the switch, tinted with the card colour when running.
            var rl = Txt(b.rt, on ? "RUNNING" : "OFF", 94, 146, 140f, 26f, 11f, on ? col : Dim, TextAlignmentOptions.Left, true);
            rl.characterSpacing = 4f;
        }
        private static void Seg(RectTransform p, float x, float y, float w, string[] opts, int sel, System.Action<int> pick)
        {
            Img(p, x, y, w, 56f, Panel, Assets.ChamferOne, 2.4f);
            Img(p, x, y, w, 56f, Line, Assets.ChamferOneLine, 2.4f);
            // Options share the width minus 8 units of padding: 252 wide with 3 options gives
            // 81.33 per slot and 77.33-unit buttons.
            float ow = (w - 8f) / opts.Length;
            for (int i = 0; i < opts.Length; i++)
            {
                int idx = i; bool on = i == sel;
                // Only the selected segment gets the accent fill; the others use Clear, so they
                // take Hover's fixed fill.
                var b = Button(p, x + 4 + i * ow, y + 4f, ow - 4f, 48f, () => pick(idx), on ? A : Clear, Assets.ChamferOne, 3f);
                if (on) accents.Add(b.bg);
                var t = Txt(b.rt, opts[i], 0, 0, ow - 4f, 48f, 13f, on ? Dark : Sub, TextAlignmentOptions.Center, true);
                t.characterSpacing = 2f;
            }
        }

        private static void Stepper(RectTransform p, float x, float y, float w, string value, float pct, System.Action minus, System.Action plus)
        {
            Img(p, x, y, w, 60f, Panel, Assets.ChamferOne, 2.4f);
            Img(p, x, y, w, 60f, Line, Assets.ChamferOneLine, 2.4f);
            IconButton(p, x + 6, y + 6f, 56f, 48f, "minus", minus, Panel2, TxtC);
            IconButton(p, x + w - 62f, y + 6f, 56f, 48f, "plus", plus, Panel2, TxtC);
            // The value area lies between the two 56-unit buttons; w 360 gives aw 208 and 10
            // segments of (208 − 20 − 27)/10 = 16.1 units.
            float ax = x + 76f, aw = w - 152f;
            var v = Txt(p, value, ax, y + 6f, aw, 26, 15f, TxtC, TextAlignmentOptions.Center, true);
            v.characterSpacing = 3f;
            int segs = 10;
            float sw = (aw - 20f - (segs - 1) * 3f) / segs;
            // pct is clamped to 0..1 before rounding to whole segments.
            int lit = Mathf.RoundToInt(Mathf.Clamp01(pct) * segs);
            for (int i = 0; i < segs; i++)
            {
                var sg = Img(p, ax + 10f + i * (sw + 3f), y + 40f, sw, 6f, i < lit ? A : Line, null, 0);
                if (i < lit) accents.Add(sg);
            }
        }

        // ---- now playing ---------------------------------------------------
        private static TextMeshProUGUI liveTime;
        /// <summary>
        /// Set by NowPlaying and cleared by Refresh; UpdateLive skips while they are null, for
        /// example on pages without a now-playing card.
        /// </summary>
        private static RectTransform liveBar;
        /// <summary>
        /// Full width of the progress track, which UpdateLive scales by playback progress.
        /// </summary>
        private static float liveBarW;

        private static void NowPlaying(RectTransform p, float x, float y, float w, float h, bool big)
        {
            var L = Core.Look;
            var t = Music.CurrentTrack;
            var panel = Img(p, x, y, w, h, Panel, Assets.ChamferOne, 2.4f);
            Img(p, x, y, w, h, Line, Assets.ChamferOneLine, 2.4f);

            var card = panel.rectTransform;
            // Square cover art inset 16 on each side: h 148 gives 116 units.
            float art = h - 32f;
            var cover = Img(card, 16, 16, art, art, Tint(A, 0.22f), Assets.ChamferOne, 3f);
            Img(cover.rectTransform, art * 0.25f, art * 0.25f, art * 0.5f, art * 0.5f, A, Icon("music"), 0);

            float tx = art + 34f;
            // The 199 threshold matches the 200 m whole-map step on the Music page.
            string range = L.Boombox ? "BOOMBOX " + (L.Range >= 199f ? "WHOLE MAP" : ((int)L.Range) + " M") : "ONLY YOU";
            var tag = Txt(card, "NOW PLAYING  /  " + range, tx, 14, 440, 18, 11f, A, TextAlignmentOptions.Left, true);
            tag.characterSpacing = 4f;
            Txt(card, t != null ? t.Title : "Nothing playing", tx, 34, 420, big ? 34 : 28, big ? 23 : 18, TxtC, TextAlignmentOptions.Left, true);
            Txt(card, t != null ? t.Artist : "Pick a track", tx, big ? 68 : 62, 420, 22, 13f, Sub, TextAlignmentOptions.Left);

            // time + progress bar, updated every frame from the AudioSource
            float bar = h - 26f;
            // Space left after the text column and the 260-unit control strip: w 772 with tx 150
            // gives 362.
            float barW = w - tx - 260f;
            Img(card, tx, bar, barW, 4f, Line, null, 0);
            liveBarW = barW;
            // The fill starts at 4 units; UpdateLive resizes it every frame.
            liveBar = Img(card, tx, bar, 4f, 4f, A, null, 0).rectTransform;
            liveTime = Txt(card, "0:00", tx + barW + 10f, bar - 10f, 110f, 24f, 12f, Sub, TextAlignmentOptions.Left, true);

            // skip controls
            float cx = w - 232f;
            // Three buttons, 62, 84 and 62 wide with 8-unit gaps, ending 8 units from the card's
            // right edge (cx + 224 = w − 8).
            IconButton(card, cx, h / 2f - 28, 62f, 56f, "prev", () => { Music.Prev(L); Changed(); }, Panel2, TxtC);
            var bp = IconButton(card, cx + 70, h / 2f - 28, 84f, 56f, L.Playing ? "pause" : "play", () => { Music.TogglePause(L); Changed(); }, A, Dark);
            // The play button is filled with the accent and tracked in accents.
            accents.Add(bp.bg);
            IconButton(card, cx + 162, h / 2f - 28, 62f, 56f, "next", () => { Music.Next(L); Changed(); }, Panel2, TxtC);
        }

        private static void UpdateLive()
        {
            // Returns on pages without a now-playing card.
            if (liveBar == null || liveTime == null) return;
            // live time straight off the AudioSource
            var src = Core.LocalFx?.Audio;
            var t = Music.CurrentTrack;
            float len = t?.Clip != null ? t.Clip.length : 0f;
            // Time comes from the effects AudioSource and is 0 when it has no clip.
            float cur = src != null && src.clip != null ? src.time : 0f;
            // The fill is never thinner than 4 units; 90 s into a 180 s track on a 362-unit bar
            // gives 181.
            liveBar.sizeDelta = new Vector2(Mathf.Max(4f, liveBarW * (len > 0 ? cur / len : 0f)), 4f);
            // Shows LOADING while the current track loads, otherwise elapsed / total.
            liveTime.text = (t != null && t.Loading) ? "LOADING" : Music.Fmt(cur) + " / " + Music.Fmt(len);
        }

        /// <summary>
        /// Static, so the Music page keeps its place across rebuilds; a nav click resets it to 0.
        /// </summary>
        private static int trackPage;

        // ---------------------------------------------------------- primitives
        private static Sprite Icon(string n) { return Assets.Icons.TryGetValue(n, out var s) ? s : Assets.Circle; }

        /// <summary>
        /// x and y run right and down from the parent's top-left: (244, 108) becomes
        /// anchoredPosition (244, -108).
        /// </summary>
        private static RectTransform R(Transform parent, float x, float y, float w, float h, string name)
        {
            var go = new GameObject(name);
            var r = go.AddComponent<RectTransform>();
            r.SetParent(parent, false);
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
            return r;
        }

        /// <summary>
        /// A null sprite leaves a flat colour rect.
        /// </summary>
        private static Image Img(Transform parent, float x, float y, float w, float h, Color c, Sprite sprite, float mul)
        {
            var im = R(parent, x, y, w, h, "img").gameObject.AddComponent<Image>();
            im.raycastTarget = false;
            if (sprite != null)
            {
                im.sprite = sprite;
                // A positive mul draws a nine-sliced sprite with that border scale; 0 stretches
                // the whole sprite.
                if (mul > 0f) { im.type = Image.Type.Sliced; im.pixelsPerUnitMultiplier = mul; }
                else { im.type = Image.Type.Simple; im.preserveAspect = false; }
            }
            im.color = c;
            return im;
        }

        private static TextMeshProUGUI Txt(Transform parent, string s, float x, float y, float w, float h, float size, Color c, TextAlignmentOptions al = TextAlignmentOptions.Left, bool bold = false)
        {
            var t = R(parent, x, y, w, h, "txt").gameObject.AddComponent<TextMeshProUGUI>();
            // Falls back to the component's default font when no font asset is loaded.
            if (Assets.Font != null) t.font = Assets.Font;
            t.text = s;
            t.fontSize = size;
            t.color = c;
            t.raycastTarget = false;
            // left and right text sits on the midline
            t.alignment = al switch
            {
                TextAlignmentOptions.Left => TextAlignmentOptions.MidlineLeft,
                TextAlignmentOptions.Right => TextAlignmentOptions.MidlineRight,
                _ => al,
            };
            t.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
            // Wrapping is off and overflow ends in an ellipsis; callers that need several lines
            // turn wrapping back on after the call.
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Ellipsis;
            return t;
        }

        /// <summary>
        /// State-changing actions end here: persist the look, mark it dirty, then rebuild so the
        /// page shows the new state.
        /// </summary>
        private static void Changed()
        {
            Settings.Save(Core.Look);
            Core.MarkDirty();
            Refresh();
        }

        /// <summary>
        /// Only multi-word types get custom text; the rest use the enum name.
        /// </summary>
        private static string Name(AuraType t) { switch (t) { case AuraType.GlowRing: return "Glow Ring"; case AuraType.VoidSmoke: return "Void Smoke"; default: return t.ToString(); } }
        private static string ModeName(WorldMode m) { switch (m) { case WorldMode.LaserShow: return "Laser Show"; case WorldMode.ZeroGravity: return "Zero Gravity"; default: return m.ToString(); } }
        /// <summary>
        /// Only FullBody needs a spaced name.
        /// </summary>
        private static string PartsName(AuraParts p) { return p == AuraParts.FullBody ? "Full body" : p.ToString(); }

        /// <summary>
        /// Order sets the card grid on the Auras page; an empty badge means no tag.
        /// </summary>
        private static readonly (AuraType type, string desc, string badge)[] AuraList =
        {
            (AuraType.Lightning, "Arcs crawl over your body", "HOT"),
            (AuraType.Flames, "Fire from hands and feet", "NEW"),
            (AuraType.GlowRing, "A floating ring at your hips", ""),
            (AuraType.Particles, "Slow sparks drifting up", ""),
            (AuraType.VoidSmoke, "Dark smoke trailing you", ""),
            (AuraType.Storm, "Lightning + flames, heavy", "MAX"),
        };
    }
}
