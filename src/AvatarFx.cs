/*
 * Builds and drives one avatar's effect rig: a root object kept across scene loads that owns line
 * renderers for lightning arcs, a ground ring, a head halo and wing strokes, two hand trails, five
 * world-space particle systems, a point light, an optional name tag and a spatial audio source.
 * The constructor creates every piece in an idle state. Tick runs each frame with the current look
 * and body pose: it hides everything when the pose is invalid, otherwise it updates the aura and
 * then calls TickEffects for the flag-driven extras. Particles are pushed one at a time through
 * Emit, with fractional per-frame rates carried between frames in accumulator fields. The music
 * envelope from the audio source feeds Pulse, which boosts intensity, ring size, halo width and
 * wing flutter.
 */
using System.Collections.Generic;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.Rendering;


namespace VelraNia
{
    /// <summary>
    /// Every object it creates is parented under Root, so destroying Root tears the whole rig down.
    /// </summary>
    public class AvatarFx
    {
        /// <summary>
        /// Set once; local rigs get full particle quality, skip eye glow and never create a name
        /// tag.
        /// </summary>
        public readonly bool IsLocal;
        /// <summary>
        /// Marked DontDestroyOnLoad, so it survives scene changes and must be removed through
        /// Destroy.
        /// </summary>
        public readonly GameObject Root;
        /// <summary>
        /// While it plays, its clip and playback time drive the envelope; Tick moves it to the
        /// chest every valid frame.
        /// </summary>
        public readonly AudioSource Audio;

        /// <summary>
        /// Fixed pool of 14 arcs built once; Tick uses only the first `wanted` entries and disables
        /// the rest.
        /// </summary>
        private readonly List<Arc> arcs = new List<Arc>();
        /// <summary>
        /// Emission is disabled on all of these, so particles appear only through Emit.
        /// </summary>
        private readonly ParticleSystem psSpark, psFlame, psFlameCore, psSmoke, psGlow;
        private readonly LineRenderer ring, halo;
        /// <summary>
        /// Three-point strokes: indices 0–4 form the left wing and 5–9 the right.
        /// </summary>
        private readonly LineRenderer[] wings = new LineRenderer[10];
        private readonly TrailRenderer trailL, trailR;
        private readonly GameObject trailLGo, trailRGo;
        /// <summary>
        /// Stays null for local rigs or when Assets.Font is null; every use checks for that.
        /// </summary>
        private readonly TextMeshPro nameTag;
        private readonly Light light;

        /// <summary>
        /// A red of -1 differs from any colour with components in 0..1, so the first trail frame
        /// always builds the gradient.
        /// </summary>
        private Color trailColor = new Color(-1, 0, 0);
        /// <summary>
        /// Fingertip positions from the previous valid frame, used to estimate hand speed for
        /// sparks.
        /// </summary>
        private Vector3 lastL, lastR;
        /// <summary>
        /// Each gains rate × dt per frame; whole units are emitted and the remainder carries over,
        /// so slow rates still emit over several frames.
        /// </summary>
        private float arcGlowAcc, flameAcc, smokeAcc, moteAcc, ringAcc;
        /// <summary>
        /// Smoothed music level: it jumps up quickly and decays at a dt-scaled rate.
        /// </summary>
        private float envelope;
        /// <summary>
        /// Equals the envelope when the look has BeatPulse set, otherwise 0.
        /// </summary>
        public float Pulse;
        public string LoadedTrack = "";

        /// <summary>
        /// One lightning bolt's current shape, rerolled every 0.04–0.11 seconds.
        /// </summary>
        private class Arc
        {
            public LineRenderer lr;
            // anchor indices; b == -1 means a free end offset from anchor a
            public int a, b;
            /// <summary>
            /// offA is a small jitter at the start point and is reused at the end of a connected
            /// arc; offB is the free end's offset of length `reach`.
            /// </summary>
            public Vector3 offA, offB;
            /// <summary>
            /// Counts down by dt; reaching zero or below triggers a reroll.
            /// </summary>
            public float timer;
            /// <summary>
            /// Rerolled with an 82% chance of being visible until the next reroll.
            /// </summary>
            public bool on;
            /// <summary>
            /// Twelve entries to match the twelve points of each arc's line renderer: a signed
            /// sideways amount in -1..1 and its direction.
            /// </summary>
            public float[] jag = new float[12];
            public Vector3[] jagDir = new Vector3[12];
        }

        /// <summary>
        /// Root is created first because Line, PS and Trail all parent their objects to it.
        /// </summary>
        public AvatarFx(bool local)
        {
            IsLocal = local;
            Root = new GameObject(local ? "Cymetor_LocalFx" : "Cymetor_RemoteFx");
            UnityEngine.Object.DontDestroyOnLoad(Root);

            // Arc renderers get 12 points each, the same length as the jag arrays.
            for (int i = 0; i < 14; i++)
            {
                var lr = Line("arc" + i, Assets.MatLine, 12, false);
                arcs.Add(new Arc { lr = lr });
            }

            // Arguments are maximum particles, stretched rendering (sparks only), gravity modifier
            // (negative values make flames and smoke rise) and an alpha-over-lifetime gradient;
            // Grad(1, 1, 0) stays opaque to 15% of life, then fades to zero.
            psSpark = PS("sparks", Assets.MatSpark, 600, true, 0.6f, Grad(1, 1, 0));
            psFlame = PS("flames", Assets.MatFlame, 900, false, -0.15f, Grad(0, 1, 0));
            psFlameCore = PS("flamecore", Assets.MatFlame, 500, false, -0.1f, Grad(0, 1, 0));
            psSmoke = PS("smoke", Assets.MatSmoke, 400, false, -0.05f, Grad(0, 0.8f, 0));
            psGlow = PS("glow", Assets.MatGlow, 400, false, 0, Grad(0.6f, 1, 0));

            // Sizes multiply the start size over lifetime: smoke grows 0.4 → 1 → 1.4 while sparks
            // shrink to nothing.
            SizeCurve(psFlame, 0.7f, 1f, 0.2f);
            SizeCurve(psFlameCore, 0.8f, 0.7f, 0.1f);
            SizeCurve(psSmoke, 0.4f, 1f, 1.4f);
            SizeCurve(psSpark, 1f, 0.7f, 0f);

            // Closed loops with 64 and 40 points; wings are open three-point polylines.
            ring = Line("ring", Assets.MatLine, 64, true);
            halo = Line("halo", Assets.MatLine, 40, true);
            for (int i = 0; i < wings.Length; i++) wings[i] = Line("wing" + i, Assets.MatLine, 3, false);

            trailLGo = new GameObject("trailL"); trailLGo.transform.SetParent(Root.transform, false);
            trailRGo = new GameObject("trailR"); trailRGo.transform.SetParent(Root.transform, false);
            trailL = Trail(trailLGo);
            trailR = Trail(trailRGo);

            // The name tag starts inactive and is shown only by TickEffects.
            if (!local && Assets.Font != null)
            {
                var ng = new GameObject("nametag"); ng.transform.SetParent(Root.transform, false);
                nameTag = ng.AddComponent<TextMeshPro>();
                nameTag.font = Assets.Font;
                nameTag.fontSize = 1.1f;
                nameTag.alignment = TextAlignmentOptions.Center;
                nameTag.enableWordWrapping = false;
                nameTag.rectTransform.sizeDelta = new Vector2(3, 0.5f);
                nameTag.fontStyle = FontStyles.Bold;
                ng.SetActive(false);
            }

            var lg = new GameObject("auraLight"); lg.transform.SetParent(Root.transform, false);
            light = lg.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 2.5f;
            // Starts dark; Tick sets the real intensity and enables the light only while the aura
            // is on.
            light.intensity = 0;
            light.shadows = LightShadows.None;

            var bg = new GameObject("boombox");
            bg.transform.SetParent(Root.transform, false);
            Audio = bg.AddComponent<AudioSource>();
            // Fully 3D with linear falloff between 2 and 15 units and no doppler; playback is
            // started elsewhere.
            Audio.playOnAwake = false;
            Audio.loop = false;
            Audio.dopplerLevel = 0;
            Audio.rolloffMode = AudioRolloffMode.Linear;
            Audio.spread = 60;
            Audio.spatialBlend = 1f;
            Audio.minDistance = 2f;
            Audio.maxDistance = 15f;
            Audio.priority = 64;
        }

        public void Destroy()
        {
            // Destroying Root removes every child; exceptions are swallowed.
            try { if (Root != null) UnityEngine.Object.Destroy(Root); } catch { }
        }

        /// <summary>
        /// Per-frame entry point: dt is the frame time, and viewerPos is passed on so the name tag
        /// can face the viewer.
        /// </summary>
        public void Tick(LookState look, BodyPose p, float dt, Vector3 viewerPos)
        {
            // Accumulators, arc timers and envelope keep their values, and particles already
            // emitted live out their lifetimes.
            if (!p.valid) { HideAll(); return; }

            // Quality is 1 for the local rig and 0.7 for remote ones, halved in performance mode
            // (remote with performance on: 0.35).
            float perf = Settings.Performance ? 0.5f : 1f;
            float quality = perf * (IsLocal ? 1f : 0.7f);

            Color c = look.AuraColor;

            float target = 0f;
            if (Audio.isPlaying) target = Music.Envelope(Audio.clip, Audio.time);
            // The rise lerps 60% of the way per frame regardless of dt (0 → 0.6 → 0.84 toward a
            // target of 1); the fall uses dt × 6, about 10% per frame at 60 fps.
            envelope = target > envelope ? Mathf.Lerp(envelope, target, 0.6f) : Mathf.Lerp(envelope, target, dt * 6f);
            Pulse = look.BeatPulse ? envelope : 0f;

            // Pulse can boost intensity by up to 1.9×: Intensity 0.5 at full pulse gives k = 0.95.
            float k = look.Intensity * (1f + Pulse * 0.9f);

            Audio.transform.position = p.chest;

            bool on = look.AuraOn;
            var aura = look.Aura;
            // Storm turns on both arcs and flames; every other aura type enables at most one
            // emitter.
            bool emitArcs = on && (aura == AuraType.Lightning || aura == AuraType.Storm);
            bool emitFlame = on && (aura == AuraType.Flames || aura == AuraType.Storm);
            bool emitSmoke = on && aura == AuraType.VoidSmoke;
            bool emitMotes = on && aura == AuraType.Particles;
            bool emitRing = on && aura == AuraType.GlowRing;

            // The returned list is a shared buffer that is refilled on each call, so it is valid
            // only for this frame.
            var anchors = Anchors(look.Parts, p);

            // arcs
            int wanted = emitArcs ? Mathf.RoundToInt(Mathf.Lerp(3, 14, look.Intensity) * (Settings.Performance ? 0.6f : 1f)) : 0;
            // Mathf.Lerp clamps its factor, so Intensity 1 gives 14 arcs, or 8 in performance mode
            // (14 × 0.6 = 8.4); Storm adds two, capped at the pool size.
            if (emitArcs && aura == AuraType.Storm) wanted = Mathf.Min(14, wanted + 2);

            for (int i = 0; i < arcs.Count; i++)
            {
                var a = arcs[i];
                // Arcs past `wanted` are hidden and their timers stop until they are needed again.
                if (i >= wanted) { if (a.lr.enabled) a.lr.enabled = false; continue; }

                a.timer -= dt;
                if (a.timer <= 0)
                {
                    a.timer = UnityEngine.Random.Range(0.04f, 0.11f);
                    a.on = UnityEngine.Random.value < 0.82f;
                    // The anchor count can shrink between rerolls when look.Parts changes, so
                    // later reads clamp this index with Mathf.Min.
                    a.a = UnityEngine.Random.Range(0, anchors.Count);

                    float reach = UnityEngine.Random.Range(0.1f, 0.32f) * p.scale * (0.8f + look.Intensity * 0.5f);

                    // With more than two anchors, 35% of rerolls try to join two anchors; the
                    // joint is dropped back to a free end if they are more than 0.8 × scale apart.
                    if (anchors.Count > 2 && UnityEngine.Random.value < 0.35f)
                    {
                        a.b = UnityEngine.Random.Range(0, anchors.Count);
                        if (Vector3.Distance(anchors[a.a], anchors[a.b]) > 0.8f * p.scale) a.b = -1;
                    }
                    else a.b = -1;

                    // The small start jitter has a radius of 0.05 × scale.
                    a.offA = UnityEngine.Random.insideUnitSphere * 0.05f * p.scale;
                    a.offB = UnityEngine.Random.onUnitSphere * reach;

                    for (int j = 0; j < a.jag.Length; j++)
                    {
                        a.jag[j] = UnityEngine.Random.Range(-1f, 1f);
                        a.jagDir[j] = UnityEngine.Random.onUnitSphere;
                    }

                    // Half of the visible rerolls throw three sparks (scaled by quality) at the
                    // far end.
                    if (a.on && UnityEngine.Random.value < 0.5f)
                        EmitSparks(EndB(a, anchors), c, 3, quality);
                }

                // Hidden arcs stay off until their next reroll.
                if (!a.on) { a.lr.enabled = false; continue; }
                a.lr.enabled = true;

                Vector3 va = anchors[Mathf.Min(a.a, anchors.Count - 1)] + a.offA;
                Vector3 vb = EndB(a, anchors);
                float len = Vector3.Distance(va, vb);

                int n = a.lr.positionCount;
                for (int j = 0; j < n; j++)
                {
                    // Points run evenly from va to vb; sin(t·π) is zero at both ends, so the
                    // endpoints stay put while the middle jags most. With len 0.3 and jag 1, point
                    // 6 (t ≈ 0.545) shifts about 0.053.
                    float t = j / (float)(n - 1);
                    Vector3 pos = Vector3.Lerp(va, vb, t)
                        + a.jagDir[j] * (a.jag[j] * len * 0.18f * Mathf.Sin(t * Mathf.PI));
                    a.lr.SetPosition(j, pos);
                }

                // Arcs get thicker as k rises.
                float w = 0.006f * p.scale * (0.6f + k);
                a.lr.widthMultiplier = w;

                // A new random alpha every frame gives the flicker; the start is whitened 25% and
                // the end fades to 60% of that alpha.
                float alpha = UnityEngine.Random.Range(0.7f, 1f);
                var cc = Color.Lerp(c, Color.white, 0.25f); cc.a = alpha;
                a.lr.startColor = cc;
                a.lr.endColor = new Color(c.r, c.g, c.b, alpha * 0.6f);
            }

            // glow motes at the arc anchors
            if (emitArcs)
            {
                // Ten glow particles per anchor per second at k = 1, each at a random anchor.
                arcGlowAcc += dt * 10f * k * quality * anchors.Count;
                while (arcGlowAcc >= 1)
                {
                    arcGlowAcc -= 1;
                    var pos = anchors[UnityEngine.Random.Range(0, anchors.Count)];
                    Emit(psGlow, pos + UnityEngine.Random.insideUnitSphere * 0.05f,
                        Vector3.zero, UnityEngine.Random.Range(0.15f, 0.3f) * p.scale, 0.12f, WithA(c, 0.35f));
                }
            }

            // flames
            if (emitFlame)
            {
                // 55 per anchor per second: with k = 1, quality 1, 11 anchors and dt 0.016, the
                // accumulator gains 9.68, emits 9 flames and keeps 0.68.
                flameAcc += dt * 55f * k * quality * anchors.Count;
                while (flameAcc >= 1)
                {
                    flameAcc -= 1;
                    var pos = anchors[UnityEngine.Random.Range(0, anchors.Count)];
                    pos = pos + UnityEngine.Random.insideUnitSphere * 0.045f * p.scale;
                    var vel = Vector3.up * UnityEngine.Random.Range(0.5f, 1.1f) * p.scale
                        + UnityEngine.Random.insideUnitSphere * 0.15f;
                    float s = UnityEngine.Random.Range(0.07f, 0.16f) * p.scale * (0.8f + look.Intensity * 0.4f);
                    Emit(psFlame, pos, vel, s, UnityEngine.Random.Range(0.35f, 0.6f),
                        WithA(c, UnityEngine.Random.Range(0.6f, 0.9f)));
                    // Each flame has a 55% chance of a smaller, whiter core moving at 80% of its
                    // velocity, and a 5% chance of one spark.
                    if (UnityEngine.Random.value < 0.55f)
                        Emit(psFlameCore, pos, vel * 0.8f, UnityEngine.Random.Range(0.04f, 0.08f) * p.scale, UnityEngine.Random.Range(0.2f, 0.35f),
                            WithA(Color.Lerp(c, Color.white, 0.65f), 0.9f));
                    if (UnityEngine.Random.value < 0.05f) EmitSparks(pos, c, 1, quality);
                }
            }

            // void smoke
            if (emitSmoke)
            {
                smokeAcc += dt * 22f * k * quality * anchors.Count;
                // Near-black base tinted 22% toward the aura colour; puffs drift up and backward
                // against p.fwd.
                var dark = Color.Lerp(new Color(0.02f, 0.01f, 0.03f), c, 0.22f);
                while (smokeAcc >= 1)
                {
                    smokeAcc -= 1;
                    var pos = anchors[UnityEngine.Random.Range(0, anchors.Count)];
                    Emit(psSmoke, pos + UnityEngine.Random.insideUnitSphere * 0.08f * p.scale,
                        Vector3.up * UnityEngine.Random.Range(0.05f, 0.2f) - p.fwd * UnityEngine.Random.Range(0.1f, 0.3f),
                        UnityEngine.Random.Range(0.22f, 0.45f) * p.scale, UnityEngine.Random.Range(1.4f, 2.4f), WithA(dark, 0.55f));
                    // Occasional small ember in the aura colour among the smoke.
                    if (UnityEngine.Random.value < 0.15f)
                        Emit(psGlow, pos + UnityEngine.Random.insideUnitSphere * 0.1f, Vector3.up * 0.1f,
                            0.03f * p.scale, 0.8f, WithA(c, 0.8f));
                }
            }

            // particles rising from the feet
            if (emitMotes)
            {
                // Rate does not depend on the anchor count: 40 per second at k = 1, scattered in a
                // 0.45 × scale disc around the midpoint between the feet.
                moteAcc += dt * 40f * k * quality;
                var ft = (p.lFoot + p.rFoot) * 0.5f;
                // Heights range from the feet up to the head, with a floor of 0.5 so the range is
                // never empty or negative.
                float rise = Mathf.Max(0.5f, p.head.y - ft.y);
                while (moteAcc >= 1)
                {
                    moteAcc -= 1;
                    var off = UnityEngine.Random.insideUnitCircle * 0.45f * p.scale;
                    var pos = ft + new Vector3(off.x, UnityEngine.Random.Range(0, rise), off.y);
                    Emit(psGlow, pos, Vector3.up * UnityEngine.Random.Range(0.12f, 0.35f) + UnityEngine.Random.insideUnitSphere * 0.03f,
                        UnityEngine.Random.Range(0.015f, 0.04f) * p.scale, UnityEngine.Random.Range(1.4f, 2.6f),
                        WithA(Color.Lerp(c, Color.white, UnityEngine.Random.value * 0.4f), 1f));
                }
            }

            // glow ring on the ground
            ring.enabled = emitRing;
            if (emitRing)
            {
                // The radius breathes ±0.03 around 0.42 (times scale) and grows 15% at full pulse;
                // the ring is centred just above the hips.
                float R = (0.42f + 0.03f * Mathf.Sin(Time.time * 2f)) * p.scale * (1 + Pulse * 0.15f);
                var origin = p.hips + Vector3.up * 0.05f;
                int n = ring.positionCount;
                float ph = Time.time * 1.4f;
                for (int i = 0; i < n; i++)
                {
                    // The whole loop turns with phase ph, and the bump adds three vertical waves
                    // around it.
                    float a = (i / (float)n) * Mathf.PI * 2f;
                    float bump = Mathf.Sin(a * 3f + ph * 2f) * 0.03f * p.scale;
                    ring.SetPosition(i, origin + new Vector3(Mathf.Cos(a + ph) * R, bump, Mathf.Sin(a + ph) * R));
                }
                ring.widthMultiplier = 0.014f * p.scale * (0.7f + k * 0.6f);
                ring.startColor = ring.endColor = WithA(Color.Lerp(c, Color.white, 0.2f), 1f);

                // Ring motes spawn on the flat circle of radius R, ignoring the bump, at 25 per
                // second when k = 1.
                ringAcc += dt * 25f * k * quality;
                while (ringAcc >= 1)
                {
                    ringAcc -= 1;
                    float a = UnityEngine.Random.value * Mathf.PI * 2f;
                    Emit(psGlow, origin + new Vector3(Mathf.Cos(a) * R, 0f, Mathf.Sin(a) * R),
                        Vector3.up * UnityEngine.Random.Range(0.05f, 0.25f), 0.025f * p.scale,
                        UnityEngine.Random.Range(0.5f, 1f), WithA(c, 1f));
                }
            }

            // The light is always off in performance mode; arcs add a random flicker and Nightmare
            // boosts it 1.6×.
            bool lightOn = on && !Settings.Performance;
            light.enabled = lightOn;
            if (lightOn)
            {
                light.transform.position = p.chest + p.fwd * 0.2f;
                light.color = c;
                float flick = emitArcs ? UnityEngine.Random.Range(0.6f, 1f) : 1f;
                light.intensity = (0.8f + Pulse * 1.5f) * look.Intensity * flick * (look.Nightmare ? 1.6f : 1f);
                light.range = 2.2f * p.scale;
            }

            TickEffects(look, p, c, k, dt, quality, viewerPos);
        }

        /// <summary>
        /// Optional extras chosen by Fx bit flags in look.Effects; Tick calls this after the aura
        /// on every frame with a valid pose.
        /// </summary>
        private void TickEffects(LookState look, BodyPose p, Color c, float k, float dt, float quality, Vector3 viewer)
        {
            var fx = look.Effects;

            bool trail = (fx & Fx.HandTrails) != 0;
            // The trail objects follow the fingertips every valid frame, whether or not they are
            // emitting.
            trailLGo.transform.position = p.lTip;
            trailRGo.transform.position = p.rTip;
            trailL.emitting = trail;
            trailR.emitting = trail;
            // The gradient and width are rebuilt only when the colour changes, so the width
            // follows p.scale only at that moment.
            if (trail && c != trailColor)
            {
                trailColor = c;
                var g = new Gradient();
                g.SetKeys(new[] { new GradientColorKey(Color.Lerp(c, Color.white, 0.4f), 0f), new GradientColorKey(c, 1f) },
                          new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0f, 1f) });
                trailL.colorGradient = g;
                trailR.colorGradient = g;
                trailL.widthMultiplier = trailR.widthMultiplier = 0.028f * p.scale;
            }

            if ((fx & Fx.HandSparks) != 0 && dt > 0)
            {
                // Speed is the distance moved since the last frame divided by dt; the dt > 0 check
                // prevents division by zero. At 4.7 units/s this gives 4 sparks, and remote
                // quality 0.7 turns that into 3.
                float vl = (p.lTip - lastL).magnitude / dt;
                float vr = (p.rTip - lastR).magnitude / dt;
                if (vl > 2.2f) EmitSparks(p.lTip, c, Mathf.Min(6, (int)vl), quality);
                if (vr > 2.2f) EmitSparks(p.rTip, c, Mathf.Min(6, (int)vr), quality);
            }
            // Updated even when sparks are off, so turning them on later measures from a fresh
            // position.
            lastL = p.lTip; lastR = p.rTip;

            bool showHalo = (fx & Fx.Halo) != 0;
            halo.enabled = showHalo;
            if (showHalo)
            {
                // A circle of radius 0.115 × scale sits 0.24 × scale above the head, tilted 12°
                // about p.right, with a small animated vertical wobble.
                var center = p.head + Vector3.up * 0.24f * p.scale;
                float R = 0.115f * p.scale;
                int n = halo.positionCount;
                var tilt = Quaternion.AngleAxis(-12f, p.right);
                for (int i = 0; i < n; i++)
                {
                    float a = (i / (float)n) * Mathf.PI * 2f;
                    var local = new Vector3(Mathf.Cos(a) * R, Mathf.Sin(Time.time * 2f + a * 2f) * 0.004f, Mathf.Sin(a) * R);
                    halo.SetPosition(i, center + tilt * local);
                }
                halo.widthMultiplier = 0.009f * p.scale * (1f + Pulse * 0.5f);
                halo.startColor = halo.endColor = WithA(Color.Lerp(c, Color.white, 0.45f), 1f);
            }

            // wings: 5 segments per side off the upper back
            bool showWings = (fx & Fx.Wings) != 0;
            // A single flutter value is shared by all ten segments, so both wings move together.
            float flutter = Mathf.Sin(Time.time * 1.8f) * 0.06f + Pulse * 0.05f;
            for (int i = 0; i < wings.Length; i++)
            {
                var lr = wings[i];
                lr.enabled = showWings;
                if (!showWings) continue;
                // Outer segments reach wider, lower and further back, and are thinner and dimmer:
                // segment 4 reaches 0.8 sideways and −0.18 + flutter upward, with 0.52× width and
                // 0.55 alpha.
                int side = i < 5 ? -1 : 1;
                int seg = i % 5;
                var root = p.chest - p.fwd * 0.14f * p.scale + Vector3.up * 0.06f * p.scale;
                var span = (p.right * side * (0.28f + 0.13f * seg) + Vector3.up * (0.42f - 0.15f * seg + flutter) - p.fwd * (0.08f + 0.03f * seg)) * p.scale;
                lr.SetPosition(0, root + p.right * side * 0.04f * p.scale);
                lr.SetPosition(1, root + span * 0.55f + Vector3.up * 0.07f * p.scale);
                lr.SetPosition(2, root + span);
                lr.widthMultiplier = 0.012f * p.scale * (1f - seg * 0.12f);
                var cc = Color.Lerp(c, Color.white, 0.15f * (5 - seg) / 5f);
                cc.a = 0.95f - seg * 0.1f;
                lr.startColor = cc;
                lr.endColor = WithA(c, 0.25f);

                // The chance is per segment per frame, so the drip rate depends on frame rate.
                if (UnityEngine.Random.value < 0.12f * quality)
                    Emit(psGlow, root + span, Vector3.down * 0.15f + UnityEngine.Random.insideUnitSphere * 0.05f,
                        0.02f * p.scale, 0.8f, WithA(c, 1f));
            }

            // eyes (remote only)
            if ((fx & Fx.EyeGlow) != 0 && !IsLocal)
            {
                var ec = WithA(Color.Lerp(c, Color.white, 0.3f), 1f);
                // One short-lived particle per eye each frame keeps the glow looking steady while
                // the flag is set.
                Emit(psGlow, p.lEye, Vector3.zero, 0.045f * p.scale, 0.05f, ec);
                Emit(psGlow, p.rEye, Vector3.zero, 0.045f * p.scale, 0.05f, ec);
            }

            // name tag
            if (nameTag != null)
            {
                // The tag shows only when the flag is set and the name is non-empty; SetActive is
                // called only when that state changes.
                bool show = (fx & Fx.NameTag) != 0 && !string.IsNullOrEmpty(look.Name);
                if (nameTag.gameObject.activeSelf != show) nameTag.gameObject.SetActive(show);
                if (show)
                {
                    var pos = p.head + Vector3.up * 0.36f * p.scale;
                    nameTag.transform.position = pos;
                    // The tag's forward axis points from the viewer toward the tag; the length
                    // check avoids LookRotation with a near-zero vector.
                    var d = pos - viewer;
                    if (d.sqrMagnitude > 0.0001f)
                        nameTag.transform.rotation = Quaternion.LookRotation(d, Vector3.up);
                    // The text is assigned only when it differs, since each assignment makes the
                    // text mesh rebuild.
                    if (nameTag.text != look.Name) nameTag.text = look.Name;
                    nameTag.color = Color.Lerp(c, Color.white, 0.55f);
                }
            }
        }

        /// <summary>
        /// Hides renderers, trails, light and tag; the particle systems keep showing particles
        /// already emitted until they expire, and audio is not touched.
        /// </summary>
        public void HideAll()
        {
            foreach (var a in arcs) a.lr.enabled = false;
            ring.enabled = false;
            halo.enabled = false;
            foreach (var w in wings) w.enabled = false;
            trailL.emitting = trailR.emitting = false;
            light.enabled = false;
            if (nameTag != null && nameTag.gameObject.activeSelf) nameTag.gameObject.SetActive(false);
        }

        /// <summary>
        /// Reused by every call to Anchors to avoid a new list each frame.
        /// </summary>
        private List<Vector3> anchorBuf = new List<Vector3>();

        /// <summary>
        /// Yields 4 anchors for Hands (hands and fingertips), 2 for Feet, and 11 for every other
        /// value, including two points halfway from the hips to each foot.
        /// </summary>
        private List<Vector3> Anchors(AuraParts parts, BodyPose p)
        {
            anchorBuf.Clear();
            switch (parts)
            {
                case AuraParts.Hands:
                    anchorBuf.Add(p.lHand); anchorBuf.Add(p.rHand);
                    anchorBuf.Add(p.lTip); anchorBuf.Add(p.rTip);
                    break;
                case AuraParts.Feet:
                    anchorBuf.Add(p.lFoot); anchorBuf.Add(p.rFoot);
                    break;
                default:
                    anchorBuf.Add(p.lHand); anchorBuf.Add(p.rHand);
                    anchorBuf.Add(p.lFoot); anchorBuf.Add(p.rFoot);
                    anchorBuf.Add(p.chest); anchorBuf.Add(p.hips); anchorBuf.Add(p.head);
                    anchorBuf.Add(p.lLower); anchorBuf.Add(p.rLower);
                    anchorBuf.Add(Vector3.Lerp(p.hips, p.lFoot, 0.5f));
                    anchorBuf.Add(Vector3.Lerp(p.hips, p.rFoot, 0.5f));
                    break;
            }
            return anchorBuf;
        }

        /// <summary>
        /// A connected arc ends at anchor b plus the same offA as its start; otherwise the end
        /// floats at anchor a plus offB. The bounds check on b sends a stale index from a longer
        /// anchor list to the free-end branch.
        /// </summary>
        private Vector3 EndB(Arc a, List<Vector3> anchors)
        {
            int ai = Mathf.Min(a.a, anchors.Count - 1);
            if (a.b >= 0 && a.b < anchors.Count) return anchors[a.b] + a.offA;
            return anchors[ai] + a.offB;
        }

        private void EmitSparks(Vector3 pos, Color c, int n, float quality)
        {
            // At least one spark is always emitted, even when n*quality rounds to zero.
            n = Mathf.Max(1, Mathf.RoundToInt(n * quality));
            // Sparks fly in random directions at 0.8–2.6 units/s and are whitened 50%.
            for (int i = 0; i < n; i++)
                Emit(psSpark, pos, UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(0.8f, 2.6f),
                    UnityEngine.Random.Range(0.006f, 0.014f), UnityEngine.Random.Range(0.15f, 0.4f),
                    WithA(Color.Lerp(c, Color.white, 0.5f), 1f));
        }

        // ----- scaffolding -----

        private static Color WithA(Color c, float a) { c.a = a; return c; }

        /// <summary>
        /// Emits one particle with explicit position, velocity, size, lifetime and colour;
        /// applyShapeToPosition is off so the shape module cannot move it.
        /// </summary>
        private static void Emit(ParticleSystem ps, Vector3 pos, Vector3 vel, float size, float life, Color c)
        {
            var ep = new ParticleSystem.EmitParams();
            ep.position = pos;
            ep.velocity = vel;
            ep.startSize = size;
            ep.startLifetime = life;
            // Channels are clamped to 0..1 and truncated to bytes: 0.5 becomes 127.
            ep.startColor = new Color32((byte)(Mathf.Clamp01(c.r) * 255), (byte)(Mathf.Clamp01(c.g) * 255),
                (byte)(Mathf.Clamp01(c.b) * 255), (byte)(Mathf.Clamp01(c.a) * 255));
            ep.applyShapeToPosition = false;
            ps.Emit(ep, 1);
        }

        /// <summary>
        /// World-space, camera-facing, no shadows; it starts disabled until Tick enables it.
        /// </summary>
        private LineRenderer Line(string name, Material mat, int count, bool loop)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Root.transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = mat;
            lr.positionCount = count;
            lr.loop = loop;
            lr.useWorldSpace = true;
            lr.numCapVertices = 2;
            lr.numCornerVertices = 1;
            lr.alignment = LineAlignment.View;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.textureMode = LineTextureMode.Stretch;
            lr.enabled = false;
            return lr;
        }

        /// <summary>
        /// Trails last 0.22 seconds and taper from full width to zero along their length; colour
        /// and final width are set in TickEffects.
        /// </summary>
        private TrailRenderer Trail(GameObject go)
        {
            var tr = go.AddComponent<TrailRenderer>();
            tr.sharedMaterial = Assets.MatLine;
            tr.time = 0.22f;
            tr.minVertexDistance = 0.01f;
            tr.widthMultiplier = 0.028f;
            var curve = new AnimationCurve();
            curve.AddKey(0f, 1f);
            curve.AddKey(1f, 0f);
            tr.widthCurve = curve;
            tr.shadowCastingMode = ShadowCastingMode.Off;
            tr.receiveShadows = false;
            tr.alignment = LineAlignment.View;
            tr.emitting = false;
            tr.numCapVertices = 2;
            return tr;
        }

        /// <summary>
        /// The system is stopped and cleared before configuring, then played with emission off, so
        /// it only simulates and draws particles pushed by Emit.
        /// </summary>
        private ParticleSystem PS(string name, Material mat, int max, bool stretch, float gravity, Gradient g)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Root.transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.maxParticles = max;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.1f);
            main.gravityModifier = new ParticleSystem.MinMaxCurve(gravity);
            // Billboards get a random start rotation of 0–0.35 radians; stretched sparks get none,
            // since they align to their velocity.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, stretch ? 0f : 0.35f);
            var emission = ps.emission;
            emission.enabled = false;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(g);
            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = mat;
            rend.renderMode = stretch ? ParticleSystemRenderMode.Stretch : ParticleSystemRenderMode.Billboard;
            if (stretch) { rend.velocityScale = 0.035f; rend.lengthScale = 1.2f; }
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;
            rend.maxParticleSize = 2f;
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Three size keys at 0, 40% and 100% of lifetime, applied as a multiplier on each
        /// particle's start size.
        /// </summary>
        private static void SizeCurve(ParticleSystem ps, float a, float b, float c)
        {
            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            var curve = new AnimationCurve();
            curve.AddKey(0f, a); curve.AddKey(0.4f, b); curve.AddKey(1f, c);
            sol.size = new ParticleSystem.MinMaxCurve(1f, curve);
        }

        /// <summary>
        /// White colour keys leave the colour given by Emit unchanged; only alpha varies, with keys
        /// at 0, 15% and 100% of lifetime.
        /// </summary>
        private static Gradient Grad(float a0, float a1, float a2)
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(a0, 0f), new GradientAlphaKey(a1, 0.15f), new GradientAlphaKey(a2, 1f) });
            return g;
        }
    }
}
