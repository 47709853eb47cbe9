/*
 * Plays one bass-drop effect at a time, using line renderers and a point light built once and kept
 * across scene loads. TriggerLocal and TriggerRemote find a ground point and call Play. Play
 * replaces any running effect and fixes bolt targets; for a local drop it also pushes nearby
 * rigidbodies and slows time when offline. Tick must run every frame. It eases the time scale
 * back, advances the effect on unscaled time, and animates or hides the rings, bolts and flash.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

namespace VelraNia
{
    /*
     * The bass drop. A ground shockwave, expanding rings, lightning bolts and
     * a bright flash. The local drop also batters physics props nearby;
     * drops from other players are visual only.
     */
    public static class Drop
    {
        /// <summary>
        /// One running drop; t is elapsed unscaled seconds since Play.
        /// </summary>
        private class Effect
        {
            public Vector3 center;
            public Color color;
            public float t;
            public bool local;
        }
        /// <summary>
        /// Holds at most one effect, because Play clears it before adding and Tick reads only
        /// active[0].
        /// </summary>
        private static readonly List<Effect> active = new List<Effect>();
        /// <summary>
        /// Unscaled time after which Tick starts restoring savedScale, the time scale saved before
        /// slowing.
        /// </summary>
        private static float slowUntil = -1f;
        private static float savedScale = 1f;

        /// <summary>
        /// Counts local drops only; remote drops leave it unchanged.
        /// </summary>
        public static int Count;

        private static GameObject root;
        private static LineRenderer[] rings;
        private static LineRenderer[] bolts;
        private static Light flash;
        /// <summary>
        /// While set, a second drop cannot overwrite savedScale with an already slowed value.
        /// </summary>
        private static bool slowing;
        private const float Duration = 1.6f;

        private static void Build()
        {
            // Builds only once; DontDestroyOnLoad keeps root across levels. Rings get 72 looped
            // points and bolts 16 open points.
            if (root != null) return;
            root = new GameObject("Cymetor_Drop");
            UnityEngine.Object.DontDestroyOnLoad(root);
            rings = new LineRenderer[3];
            bolts = new LineRenderer[8];
            for (int i = 0; i < rings.Length; i++) rings[i] = Line("ring" + i, 72, true);
            for (int i = 0; i < bolts.Length; i++) bolts[i] = Line("bolt" + i, 16, false);
            var fl = new GameObject("flash");
            fl.transform.SetParent(root.transform, false);
            flash = fl.AddComponent<Light>();
            flash.type = LightType.Point;
            flash.range = 25f;
            flash.shadows = LightShadows.None;
            flash.enabled = false;
        }

        private static LineRenderer Line(string n, int count, bool loop)
        {
            var go = new GameObject(n);
            go.transform.SetParent(root.transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = Assets.MatLaser;
            lr.positionCount = count;
            lr.loop = loop;
            lr.useWorldSpace = true;
            // Positions are world space, matching the absolute points Tick writes.
            lr.alignment = LineAlignment.View;
            lr.numCapVertices = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.enabled = false;
            return lr;
        }

        /// <summary>you pressed it — one drop at your feet</summary>
        public static void TriggerLocal()
        {
            var p = Core.Pose;
            if (!p.valid) return;
            Count++;
            Vector3 center = GroundUnder(p);
            Play(center, Core.Look.AuraColor, true);
            // Forces the next frame's network send.
            Core.MarkDirty();
        }

        /// <summary>a drop another player just did</summary>
        public static void TriggerRemote(BodyPose p, Color c)
        {
            // Remote drops are skipped when ShowOthers is off, and only local ones push props or
            // slow time.
            if (!p.valid || !Settings.ShowOthers) return;
            Play(GroundUnder(p), c, false);
        }

        private static Vector3 GroundUnder(BodyPose p)
        {
            // Casts 3 m down from the hips, ignoring triggers, and lifts the hit 5 cm. With no hit
            // it uses the midpoint of the feet.
            Vector3 feet = (p.lFoot + p.rFoot) * 0.5f;
            if (Physics.Raycast(p.hips, Vector3.down, out var hit, 3f, ~0, QueryTriggerInteraction.Ignore))
                return hit.point + Vector3.up * 0.05f;
            return feet;
        }

        private static void Play(Vector3 center, Color c, bool local)
        {
            Build();
            // A new drop restarts the effect instead of stacking on a running one.
            active.Clear();
            active.Add(new Effect { center = center, color = c, t = 0f, local = local });
            // bolt targets, fixed when fired so they don't jump about
            boltSeeds.Clear();
            // Each bolt gets a random angle, a radius of 1.5–7 m, a ground snap from 3 m above
            // reaching 5 m below, a start delay of 0–0.35 s and a jitter seed.
            for (int i = 0; i < bolts.Length; i++)
            {
                float a = UnityEngine.Random.value * Mathf.PI * 2f;
                float r = UnityEngine.Random.Range(1.5f, 7f);
                Vector3 target = center + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                if (Physics.Raycast(target + Vector3.up * 3f, Vector3.down, out var hit, 8f, ~0, QueryTriggerInteraction.Ignore))
                    target = hit.point;
                boltSeeds.Add((target, UnityEngine.Random.Range(0f, 0.35f), UnityEngine.Random.Range(0, 9999)));
            }
            if (local)
            {
                Shockwave(center);
                // Slow motion happens only offline and when not already slowed. Min keeps a lower
                // existing scale: 1 becomes 0.3, while 0.2 stays 0.2.
                if (!Core.Online && !slowing)
                {
                    savedScale = Time.timeScale;
                    Time.timeScale = Mathf.Min(savedScale, 0.3f);
                    slowing = true;
                }
                slowUntil = Time.unscaledTime + 0.9f;
                Core.Haptic(true); Core.Haptic(false);
            }
        }

        private static void Shockwave(Vector3 center)
        {
            try
            {
                // Pushes everything within 9 m. The pointer set makes a rigidbody with several
                // colliders receive one push, and kinematic bodies and anything under a RigManager
                // are skipped.
                var cols = Physics.OverlapSphere(center, 9f, ~0, QueryTriggerInteraction.Ignore);
                var done = new HashSet<IntPtr>();
                foreach (var col in cols)
                {
                    var rb = col.attachedRigidbody;
                    if (rb == null || rb.isKinematic || !done.Add(rb.Pointer)) continue;
                    if (rb.GetComponentInParent<Il2CppSLZ.Marrow.RigManager>() != null) continue; // never punt player rigs
                    // Force is 14 × mass clamped to 1–40: a 0.5 kg prop gets 14, 10 kg gets 140,
                    // and 100 kg is capped at 560.
                    rb.AddExplosionForce(14f * Mathf.Clamp(rb.mass, 1f, 40f), center, 9f, 1.2f, ForceMode.Impulse);
                }
            }
            catch (Exception e) { MelonLoader.MelonLogger.Warning("Drop: " + e.Message); }
        }

        /// <summary>
        /// Indexed in step with bolts and filled by Play; Tick reads it only while an effect is
        /// active, so it is always filled by then.
        /// </summary>
        private static readonly List<(Vector3 target, float delay, int seed)> boltSeeds = new List<(Vector3, float, int)>();

        public static void Tick()
        {
            // restore time if we slowed it
            if (slowing && Time.unscaledTime > slowUntil)
            {
                // Closes 25% of the remaining gap each frame and snaps within 0.02. Going from 0.3
                // to 1 gives about 0.475, then 0.606.
                Time.timeScale = Mathf.Lerp(Time.timeScale, savedScale, 0.25f);
                if (Mathf.Abs(Time.timeScale - savedScale) < 0.02f) { Time.timeScale = savedScale; slowing = false; }
            }
            if (root == null) return;
            if (active.Count == 0) { Hide(); return; }

            var fx = active[0];
            // Unscaled delta keeps the effect at real-time speed during slow motion.
            fx.t += Time.unscaledDeltaTime;
            float k = fx.t / Duration;
            if (k >= 1f) { active.Clear(); Hide(); return; }

            // expanding ground rings, staggered
            for (int ri = 0; ri < rings.Length; ri++)
            {
                var lr = rings[ri];
                // Staggered phases: ring 0 shows for k from 0 to about 0.71, and ring 2 for k from
                // about 0.17 to 0.89.
                float t = k * 1.4f - ri * 0.12f;
                if (t <= 0f || t >= 1f) { lr.enabled = false; continue; }
                lr.enabled = true;
                // Cubic ease-out from 0.3 to 9 m; at t=0.5 the radius is about 7.9 m.
                float radius = Mathf.Lerp(0.3f, 9f, 1f - Mathf.Pow(1f - t, 3f));
                int n = lr.positionCount;
                for (int i = 0; i < n; i++)
                {
                    float a = (float)i / n * Mathf.PI * 2f;
                    // Each ring sits 8 cm above the previous one, with a moving six-lobe wobble of
                    // ±3 cm.
                    lr.SetPosition(i, fx.center + new Vector3(Mathf.Cos(a) * radius,
                        0.05f + ri * 0.08f + Mathf.Sin(a * 6f + fx.t * 20f) * 0.03f,
                        Mathf.Sin(a) * radius));
                }
                float alpha = 1f - t;
                lr.widthMultiplier = 0.12f * (1f - t) + 0.02f;
                // Goes from white to the effect color, fully colored once t reaches 2/3, since
                // Lerp clamps.
                Color ce = Color.Lerp(Color.white, fx.color, t * 1.5f);
                ce.a = alpha;
                lr.startColor = lr.endColor = ce;
            }

            // lightning bolts, jittered each frame while alive
            for (int bi = 0; bi < bolts.Length; bi++)
            {
                var lr = bolts[bi];
                var seed = boltSeeds[bi];
                float age = fx.t - seed.delay;
                // A bolt lives 0.45 s after its delay. It is solid for the first 0.12 s, then
                // shows on about 60% of frames, which makes it flicker.
                bool on = age > 0f && age < 0.45f && (age < 0.12f || UnityEngine.Random.value < 0.6f);
                lr.enabled = on;
                if (!on) continue;
                // The seed steps 25 times per second, so each bolt's shape holds for 40 ms and
                // then changes.
                var rnd = new System.Random(seed.seed + (int)(age * 25f));
                // Starts 22 m up, within ±2 m sideways. Inner points bend up to ±0.8 m scaled by
                // sin(uπ), so the ends stay put and the middle bends most.
                Vector3 start = seed.target + new Vector3((float)rnd.NextDouble() * 4f - 2f, 22f, (float)rnd.NextDouble() * 4f - 2f);
                int n = lr.positionCount;
                for (int i = 0; i < n; i++)
                {
                    float u = (float)i / (n - 1);
                    Vector3 p = Vector3.Lerp(start, seed.target, u);
                    if (i > 0 && i < n - 1)
                        p += new Vector3((float)rnd.NextDouble() - 0.5f, 0f, (float)rnd.NextDouble() - 0.5f) * 1.6f * Mathf.Sin(u * Mathf.PI);
                    lr.SetPosition(i, p);
                }
                // Width narrows from 0.11 to 0.02 over the bolt's life.
                lr.widthMultiplier = 0.09f * (1f - age / 0.45f) + 0.02f;
                Color ce = Color.Lerp(Color.white, fx.color, 0.45f);
                ce.a = 1f;
                lr.startColor = ce;
                lr.endColor = new Color(fx.color.r, fx.color.g, fx.color.b, 0.8f);
            }

            // The flash is off in performance mode. Its intensity falls from 12 at k=0 to 0 at
            // k=0.4, with a random +6 on about a fifth of frames before that.
            flash.enabled = !Settings.Performance;
            if (flash.enabled)
            {
                flash.transform.position = fx.center + Vector3.up * 3f;
                flash.color = Color.Lerp(Color.white, fx.color, 0.5f);
                flash.intensity = Mathf.Max(0f, 1f - k * 2.5f) * 12f + (UnityEngine.Random.value < 0.2f && k < 0.4f ? 6f : 0f);
            }
        }

        /// <summary>
        /// Called when nothing is active or the effect has finished, so no renderer stays visible.
        /// </summary>
        private static void Hide()
        {
            foreach (var lr in rings) lr.enabled = false;
            foreach (var lr in bolts) lr.enabled = false;
            flash.enabled = false;
        }
    }
}
