// The game's part, played for the mod on the stand-ins: loads it the way MelonLoader does (the
// assembly's MelonInfo attribute names the class it creates), builds a level and the local
// player's rig, runs frames, moves the hands and presses the controllers, and prints what the
// player would see and hear, read from the objects the mod created. The lobby's part is in
// Lobby.cs and runs only with --fusion, so that LabFusion stays unloaded in singleplayer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using VelraNia;
using Object = UnityEngine.Object;

namespace Example
{
    public sealed class Host
    {
        public const float FrameTime = 1f / 90f;
        // Where a 1.76 m avatar's parts stand, from the floor under the rig; a taller one's scale
        // with its height.
        private static readonly Vector3 HeadAt = new Vector3(0f, 1.65f, 0f);
        private static readonly Vector3 LeftRest = new Vector3(-0.2f, 0.95f, 0.25f), RightRest = new Vector3(0.2f, 0.95f, 0.25f);
        private static readonly (HumanBodyBones bone, Vector3 at)[] Bones =
        {
            (HumanBodyBones.Hips, new Vector3(0f, 0.92f, 0f)),
            (HumanBodyBones.Spine, new Vector3(0f, 1.1f, 0f)),
            (HumanBodyBones.Chest, new Vector3(0f, 1.3f, 0f)),
            (HumanBodyBones.LeftLowerArm, new Vector3(-0.22f, 1.08f, 0.02f)),
            (HumanBodyBones.RightLowerArm, new Vector3(0.22f, 1.08f, 0.02f)),
            (HumanBodyBones.LeftFoot, new Vector3(-0.1f, 0.1f, 0f)),
            (HumanBodyBones.RightFoot, new Vector3(0.1f, 0.1f, 0f)),
            (HumanBodyBones.LeftEye, new Vector3(-0.032f, 1.69f, 0.07f)),
            (HumanBodyBones.RightEye, new Vector3(0.032f, 1.69f, 0.07f)),
        };
        // The last finger bones, from the left hand; the index finger is on the thumb's side (+x).
        private static readonly Vector3 IndexTip = new Vector3(0.01f, 0f, 0.09f), MiddleTip = new Vector3(-0.01f, 0f, 0.095f);

        public readonly bool Fusion;
        public readonly MelonMod Mod;
        public readonly GameObject Rig;
        /// <summary>What the local player punches.</summary>
        public readonly ImpactProperties PunchBag;
        private readonly RigManager rigManager;
        private readonly Transform head, leftHand, rightHand;
        private readonly Transform leftIndex, leftMiddle, rightIndex, rightMiddle;
        /// <summary>The avatar's height over 1.76 m.</summary>
        private float bodyScale = 1f;
        private readonly BaseController leftController, rightController;
        private readonly Player_Health health;
        private readonly TriggerRefProxy fist;
        private readonly List<Rigidbody> props = new List<Rigidbody>();

        public Host(bool fusion)
        {
            Fusion = fusion;
            Time.fixedDeltaTime = FrameTime;
            var floor = new GameObject("Floor").AddComponent<BoxCollider>();
            floor.center = new Vector3(0f, -0.5f, 0f);
            floor.size = new Vector3(100f, 1f, 100f);
            PunchBag = new GameObject("PunchBag").AddComponent<ImpactProperties>();

            Rig = new GameObject("RigManager");
            rigManager = Rig.AddComponent<RigManager>();
            health = Rig.AddComponent<Player_Health>();
            rigManager.health = health;
            head = Part("Head", HeadAt).transform;
            leftHand = Part("LeftHand", LeftRest).transform;
            rightHand = Part("RightHand", RightRest).transform;
            leftIndex = Finger(leftHand, "LeftIndexDistal");
            leftMiddle = Finger(leftHand, "LeftMiddleDistal");
            rightIndex = Finger(rightHand, "RightIndexDistal");
            rightMiddle = Finger(rightHand, "RightMiddleDistal");
            rigManager.avatar = NewAvatar(1.76f);
            fist = rightHand.gameObject.AddComponent<TriggerRefProxy>();
            fist.root = Rig;
            leftController = Part("LeftController", LeftRest).AddComponent<BaseController>();
            rightController = Part("RightController", RightRest).AddComponent<BaseController>();
            var body = Part("Body", Vector3.zero);
            body.AddComponent<Rigidbody>().mass = 80f;
            var box = body.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.9f, 0f);
            box.size = new Vector3(0.4f, 1.8f, 0.3f);

            BoneLib.Player.RigManager = rigManager;
            BoneLib.Player.Head = head;
            BoneLib.Player.LeftHand = leftHand.gameObject.AddComponent<Hand>();
            BoneLib.Player.RightHand = rightHand.gameObject.AddComponent<Hand>();
            BoneLib.Player.LeftController = leftController;
            BoneLib.Player.RightController = rightController;

            // In a lobby, Fusion is loaded before any mod starts.
            if (fusion) Lobby.Open();
            Mod = Load(Path.Combine(AppContext.BaseDirectory, "VelraNia.dll"));
            Mod.OnInitializeMelon();
        }

        /// <summary>As MelonLoader does: the MelonInfo attribute names the class to create.</summary>
        private static MelonMod Load(string path)
        {
            Assembly asm = Assembly.LoadFrom(path);
            var info = asm.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null) throw new InvalidOperationException(path + " has no MelonInfo");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            MelonLogger.Msg($"Loaded {info.Name} v{info.Version} by {info.Author}");
            return mod;
        }

        private GameObject Part(string name, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Rig.transform, false);
            go.transform.position = position;
            return go;
        }

        private static Transform Finger(Transform hand, string name)
        {
            var t = new GameObject(name).transform;
            t.SetParent(hand, false);
            return t;
        }

        /// <summary>
        /// A humanoid avatar of that height. Its Animator's bones stand at the places of a 1.76 m
        /// body scaled by the height; its head and hands are the rig's own, moved there, and the
        /// last finger bones sit on the hands.
        /// </summary>
        private Avatar NewAvatar(float height)
        {
            bodyScale = height / 1.76f;
            var go = new GameObject("Avatar");
            go.transform.SetParent(Rig.transform, false);
            var a = go.AddComponent<Avatar>();
            a.height = height;
            var anim = go.AddComponent<Animator>();
            anim.isHuman = true;
            foreach (var (bone, at) in Bones)
            {
                var t = new GameObject(bone.ToString()).transform;
                t.SetParent(go.transform, false);
                t.localPosition = at * bodyScale;
                anim.bones[bone] = t;
            }
            head.position = HeadAt * bodyScale;
            leftIndex.localPosition = IndexTip * bodyScale;
            leftMiddle.localPosition = MiddleTip * bodyScale;
            rightIndex.localPosition = new Vector3(-IndexTip.x, IndexTip.y, IndexTip.z) * bodyScale;
            rightMiddle.localPosition = new Vector3(-MiddleTip.x, MiddleTip.y, MiddleTip.z) * bodyScale;
            anim.bones[HumanBodyBones.Head] = head;
            anim.bones[HumanBodyBones.LeftHand] = leftHand;
            anim.bones[HumanBodyBones.RightHand] = rightHand;
            anim.bones[HumanBodyBones.LeftIndexDistal] = leftIndex;
            anim.bones[HumanBodyBones.LeftMiddleDistal] = leftMiddle;
            anim.bones[HumanBodyBones.RightIndexDistal] = rightIndex;
            anim.bones[HumanBodyBones.RightMiddleDistal] = rightMiddle;
            RestHands();
            return a;
        }

        public void Frame()
        {
            Time.Advance(FrameTime);
            Mod.OnUpdate();
            Mod.OnFixedUpdate();
            Physics.Simulate(Time.fixedDeltaTime);
            leftController.primaryDown = rightController.primaryDown = false;
        }

        public void Frames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }

        /// <summary>
        /// The other palm on the middle of the menu arm's forearm, between the avatar's lower-arm
        /// bone and hand, and that hand's trigger pressed for one frame and held for the given
        /// seconds, then let go. The menu arm is the left one unless Settings' MENU ARM is RIGHT.
        /// </summary>
        public void Gesture(float holdSeconds)
        {
            bool left = Settings.LeftArmMenu;
            Transform arm = left ? leftHand : rightHand, palm = left ? rightHand : leftHand;
            BaseController trigger = left ? rightController : leftController;
            var anim = rigManager.avatar.GetComponent<Animator>();
            palm.position = Vector3.Lerp(anim.GetBoneTransform(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm).position, arm.position, 0.5f);
            trigger.primaryDown = trigger.primaryHeld = true;
            Frame();
            Frames(Mathf.RoundToInt(holdSeconds / FrameTime));
            trigger.primaryHeld = false;
            RestHands();
            Frame();
        }

        internal static IEnumerable<GameObject> FindAll(string name)
        {
            return Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == name);
        }

        private static GameObject Find(string name) { return FindAll(name).FirstOrDefault(); }

        internal static T Child<T>(GameObject root, string name) where T : Component
        {
            var t = Descendants(root.transform, false).FirstOrDefault(x => x.name == name);
            return t == null ? null : t.GetComponent<T>();
        }

        private static IEnumerable<Transform> Descendants(Transform t, bool activeOnly)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                Transform c = t.GetChild(i);
                if (activeOnly && !c.gameObject.activeSelf) continue;
                yield return c;
                foreach (var d in Descendants(c, activeOnly)) yield return d;
            }
        }

        private static GameObject OpenMenu()
        {
            GameObject m = Find("Cymetor_Menu");
            return m != null && m.activeSelf ? m : null;
        }

        /// <summary>The open menu's texts, in the order they stand in the panel.</summary>
        private static IEnumerable<TMP_Text> MenuTexts(GameObject menu)
        {
            return Descendants(menu.transform, true).Select(t => t.GetComponent<TMP_Text>()).Where(t => t != null && t.text.Length > 0);
        }

        private static Transform PanelFrame() { return Child<Transform>(Find("Cymetor_Menu"), "frame"); }

        /// <summary>
        /// The nth button that holds a text reading text (case-insensitive), or null. Where
        /// several panels hold it, the buttons are those that light up under a hovering fingertip,
        /// as a player sees them.
        /// </summary>
        public RectTransform Button(string text, int n)
        {
            GameObject menu = OpenMenu();
            if (menu == null) return null;
            Settle();
            var panels = MenuTexts(menu)
                .Where(t => string.Equals(t.text, text, StringComparison.OrdinalIgnoreCase) && t.transform.parent.GetComponent<Image>() != null)
                .Select(t => (RectTransform)t.transform.parent).ToList();
            if (panels.Count > 1) panels = panels.Where(Lights).ToList();
            RestHands();
            return n >= 1 && n <= panels.Count ? panels[n - 1] : null;
        }

        private bool Lights(RectTransform panel)
        {
            Image image = panel.GetComponent<Image>();
            Color rest = image.color;
            Vector2 p = PanelPoint(panel);
            Fingertip(p.x, p.y, -100f);
            Frame();
            return image.color != rest;
        }

        /// <summary>Runs frames until the panel has finished popping in and stands still.</summary>
        private void Settle()
        {
            for (int i = 0; i < 60; i++)
            {
                Vector3 corner = PanelFrame().TransformPoint(new Vector3(Menu.W, -Menu.H, 0f));
                Frame();
                if ((PanelFrame().TransformPoint(new Vector3(Menu.W, -Menu.H, 0f)) - corner).sqrMagnitude < 1e-10f) return;
            }
        }

        /// <summary>The middle of a button on the panel: x right and y down from its top-left.</summary>
        public Vector2 PanelPoint(RectTransform button)
        {
            Rect r = button.rect;
            Vector3 p = PanelFrame().InverseTransformPoint(button.TransformPoint(new Vector3(r.x + r.width / 2f, r.y + r.height / 2f, 0f)));
            return new Vector2(p.x, -p.y);
        }

        /// <summary>
        /// The left fingertip at the panel point (x right, y down from its top-left, in the menu's
        /// units), z units behind the panel; a negative z is in front of it. The tip is up to
        /// 2.5 cm past the index finger's last bone, away from the middle finger's.
        /// </summary>
        public void Fingertip(float x, float y, float z)
        {
            Vector3 across = leftIndex.position - leftMiddle.position;
            Vector3 tip = leftIndex.position + across.normalized * Mathf.Min(0.025f, across.magnitude);
            leftHand.position = PanelFrame().TransformPoint(new Vector3(x, -y, z)) - (tip - leftHand.position);
        }

        public void RestHands()
        {
            leftHand.position = LeftRest * bodyScale;
            rightHand.position = RightRest * bodyScale;
        }

        /// <summary>
        /// Taps the panel point with the left fingertip: it hovers a third of a second in front,
        /// pushes in for a frame, then pulls away.
        /// </summary>
        public string Touch(float x, float y)
        {
            if (OpenMenu() == null) return "menu closed\n";
            for (int i = 0; i < 30; i++)
            {
                Fingertip(x, y, -100f);
                Frame();
            }
            Fingertip(x, y, 0f);
            Frame();
            RestHands();
            Frame();
            return "";
        }

        public string Tap(string text, int n)
        {
            if (OpenMenu() == null) return "menu closed\n";
            RectTransform b = Button(text, n);
            if (b == null) return "no button " + text + "\n";
            Vector2 p = PanelPoint(b);
            return Touch(p.x, p.y);
        }

        public string MenuText()
        {
            GameObject menu = OpenMenu();
            if (menu == null) return "menu closed\n";
            var sb = new StringBuilder();
            foreach (var t in MenuTexts(menu)) sb.Append(t.text).Append('\n');
            return sb.ToString();
        }

        public string PressBoneMenu(string label)
        {
            var pages = new List<Page> { Page.Root };
            for (int i = 0; i < pages.Count; i++) pages.AddRange(pages[i].Pages);
            var f = pages.SelectMany(p => p.Functions).FirstOrDefault(x => string.Equals(x.Name, label, StringComparison.OrdinalIgnoreCase));
            if (f == null) return "no BoneMenu function " + label + "\n";
            f.Callback();
            Frame();
            return "";
        }

        public Rigidbody AddProp(Vector3 at, float mass)
        {
            var go = new GameObject("Prop");
            go.transform.position = at;
            go.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
            var rb = go.AddComponent<Rigidbody>();
            rb.mass = mass;
            props.Add(rb);
            return rb;
        }

        public void SwitchAvatar(float height)
        {
            Object.Destroy(rigManager.avatar.gameObject);
            rigManager.avatar = NewAvatar(height);
            BoneLib.Hooking.OnSwitchAvatarPostfix?.Invoke(rigManager.avatar);
            Frame();
        }

        /// <summary>
        /// Unloads the level, taking its props along, and loads the next one, which is foggy.
        /// </summary>
        public void NextLevel()
        {
            BoneLib.Hooking.OnLevelUnloaded?.Invoke();
            foreach (var rb in props) Object.Destroy(rb.gameObject);
            props.Clear();
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogColor = new Color(0.4f, 0.45f, 0.5f);
            RenderSettings.fogDensity = 0.02f;
            Frame();
        }

        /// <summary>The local player's fist hits the punch bag with a melee attack.</summary>
        public float Punch(float damage)
        {
            PunchBag.ReceiveAttack(new Attack { damage = damage, attackType = AttackType.Blunt, proxy = fist });
            return PunchBag.lastDamage;
        }

        internal static string F(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }

        private static string Hex(Color c)
        {
            int B(float v) => Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);
            return $"#{B(c.r):X2}{B(c.g):X2}{B(c.b):X2}";
        }

        internal static int On(GameObject root, string prefix)
        {
            return root == null ? 0 : Descendants(root.transform, false).Count(t => t.name.StartsWith(prefix) && t.GetComponent<LineRenderer>().enabled);
        }

        /// <summary>The particle systems below root that have particles alive.</summary>
        internal static List<ParticleSystem> LiveSystems(GameObject root)
        {
            return Descendants(root.transform, false).Select(x => x.GetComponent<ParticleSystem>()).Where(p => p != null && p.particleCount > 0).ToList();
        }

        /// <summary>What the player sees and hears, one line a part.</summary>
        public string State()
        {
            var sb = new StringBuilder();
            LookState l = Core.Look;
            GameObject menu = OpenMenu();
            sb.Append("menu: ").Append(menu != null ? "open " + Menu.Page : "closed").Append('\n');
            string color = l.ColorIndex < Palette.Colors.Length ? Palette.Colors[l.ColorIndex].name : l.ColorIndex.ToString();
            sb.Append($"look: aura={l.Aura} on={l.AuraOn} color={color} intensity={F(l.Intensity)} parts={l.Parts} beat={l.BeatPulse} effects={l.Effects.ToString().Replace(" ", "")} name={l.Name}\n");

            GameObject fx = Find("Cymetor_LocalFx");
            AudioSource boombox = fx == null ? null : Child<AudioSource>(fx, "boombox");
            Track t = Music.CurrentTrack;
            sb.Append($"music: tracks={Music.Tracks.Count} current={(t != null ? t.Title : "-")} playing={boombox != null && boombox.isPlaying} time={F(boombox != null ? boombox.time : 0f)} volume={F(boombox != null ? boombox.volume : l.Volume)} boombox={boombox != null && boombox.spatialBlend == 1f} range={F(boombox != null ? boombox.maxDistance : 0f)}\n");

            GameObject modes = Find("Cymetor_Modes");
            Light red = modes == null ? null : Child<Light>(modes, "redLight");
            sb.Append($"mode: mode={Modes.Mode} fog={RenderSettings.fog} fogColor={Hex(RenderSettings.fogColor)} timeScale={F(Time.timeScale)} lasers={On(modes, "laser")} cubes={On(modes, "cube")} redLight={red != null && red.enabled}\n");

            if (fx != null)
            {
                var systems = LiveSystems(fx);
                Light light = Child<Light>(fx, "auraLight");
                sb.Append($"fx: arcs={On(fx, "arc")} particles={systems.Sum(p => p.particleCount)} systems={string.Join(",", systems.Select(p => p.name))} light={(light.enabled ? Hex(light.color) : "off")} ring={On(fx, "ring")} halo={On(fx, "halo")} wings={On(fx, "wing")} trails={Child<TrailRenderer>(fx, "trailL").emitting}\n");
            }

            GameObject drop = Find("Cymetor_Drop");
            Light flash = drop == null ? null : Child<Light>(drop, "flash");
            sb.Append($"drop: count={Drop.Count} rings={On(drop, "ring")} bolts={On(drop, "bolt")} flash={flash != null && flash.enabled}\n");
            sb.Append($"size: size={Powers.SizeNames[Powers.SizeIndex]} override={(Fusion ? Lobby.HeightOverride() : "none")} error={Powers.SizeError}\n");
            sb.Append($"health: {F(health.curr_Health)} mode={health.healthMode}\n");
            sb.Append($"haptics: left={leftController.haptor.Taps} right={rightController.haptor.Taps}\n");
            GameObject menuSfx = Find("Cymetor_MenuSfx");
            AudioSource sfx = menuSfx == null ? null : menuSfx.GetComponent<AudioSource>();
            // Unity stops a source's sound when its object is deactivated, so that one-shot is not heard.
            sb.Append("sound: ").Append(sfx != null && sfx.lastOneShot != null && sfx.gameObject.activeInHierarchy ? sfx.lastOneShot.name : "none").Append('\n');
            return sb.ToString();
        }

        private static int Int(string[] a, int i) { return i < a.Length ? int.Parse(a[i], CultureInfo.InvariantCulture) : throw new FormatException(); }
        private static float Float(string[] a, int i) { return i < a.Length ? float.Parse(a[i], CultureInfo.InvariantCulture) : throw new FormatException(); }

        /// <summary>Runs one command line; null means quit.</summary>
        public string Execute(string line)
        {
            string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return "";
            string rest = string.Join(" ", a.Skip(1));
            try
            {
                switch (a[0].ToLowerInvariant())
                {
                    case "frames": Frames(Int(a, 1)); return "";
                    case "bonemenu": return PressBoneMenu(rest);
                    case "gesture": Gesture(0f); return "";
                    case "hold": Gesture(Float(a, 1)); return "";
                    case "tap":
                        if (a.Length > 2 && int.TryParse(a[a.Length - 1], out int n)) return Tap(string.Join(" ", a.Skip(1).Take(a.Length - 2)), n);
                        return a.Length > 1 ? Tap(rest, 1) : throw new FormatException();
                    case "touch": return Touch(Float(a, 1), Float(a, 2));
                    case "menu": return MenuText();
                    case "state": return State();
                    case "prop":
                        Rigidbody rb = AddProp(new Vector3(Float(a, 1), Float(a, 2), Float(a, 3)), a.Length > 4 ? Float(a, 4) : 1f);
                        return $"prop {props.Count} at {rb.transform.position}\n";
                    case "props":
                        return string.Concat(props.Select((p, i) => $"prop {i + 1}: position {p.transform.position} velocity {p.velocity}\n"));
                    case "avatar": SwitchAvatar(Float(a, 1)); return "";
                    case "level": NextLevel(); return "";
                    case "damage":
                        health.TAKEDAMAGE(Float(a, 1));
                        return "health: " + F(health.curr_Health) + "\n";
                    case "punch": return "landed: " + F(Punch(Float(a, 1))) + "\n";
                    case "peer":
                    case "peers":
                    case "sent":
                    case "offline":
                        return Fusion ? Lobby.Execute(a) : a[0] + " needs --fusion\n";
                    case "quit": return null;
                    default: return "unknown command: " + a[0] + "\n";
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                return "bad argument: " + line + "\n";
            }
        }
    }
}
