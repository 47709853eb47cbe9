/*
 * Builds every texture, sprite, material, font reference and sound the effects and menu read,
 * once, at runtime. Init is the only entry point and its order matters: FindShader must run before
 * any FxMat call, the generated textures must exist before their materials, and LoadAtlas fills
 * Atlas before AtlasSprite cuts it. The results sit in public static fields for other code to read
 * after Ready turns true. Objects made here are flagged DontSave, so Resources.UnloadUnusedAssets
 * does not free them.
 */
using MelonLoader;
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Il2CppTMPro;

namespace VelraNia
{
    /// <summary>
    /// Agent Cymetor's visual identity — procedurally-generated FX textures, the embedded menu
    /// atlas, synthesized UI sounds and the VFX/UI shader setup. Everything is built at runtime
    /// (no external asset bundle), so a simple reinstall of the single DLL is all that's required.
    /// </summary>
    public static class Assets
    {
        /// <summary>
        /// Set only as Init's last step, so an exception midway leaves it false and a later Init
        /// call runs the whole build again.
        /// </summary>
        public static bool Ready;
        public static Shader FxShader;
        /// <summary>
        /// True when a URP particle shader was found; FxMat uses it to choose which material
        /// properties to set.
        /// </summary>
        public static bool FxIsUrp;

        // ---- FX textures -------------------------------------------------
        public static Texture2D GlowTex, LineTex, FlameTex, SmokeTex, SparkTex, RoundTex;
        /// <summary>
        /// CircleSprite starts as a generated disc and is replaced by the atlas Circle when the
        /// atlas loads.
        /// </summary>
        public static Sprite RoundSprite, CircleSprite;
        public static Texture2D Atlas;
        public static Sprite Logo, Wordmark, Chamfer, ChamferLine, Circle, Grid, Stripes, Glow, Bracket;
        public static Sprite ChamferOne, ChamferOneLine;
        public static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Icon order equals column order in the atlas icon row: entry i sits at x = i*64, so 16
        /// names fill the 1024-pixel width exactly.
        /// </summary>
        static readonly string[] IconNames = { "overview","auras","modes","music","effects","body","settings","power","close","play","pause","prev","next","plus","minus","skull" };
        public static TMP_FontAsset Font;
        public static AudioClip ClickClip, OpenClip, CloseClip;

        // ---- materials ---------------------------------------------------
        public static Material MatLine, MatSpark, MatFlame, MatSmoke, MatGlow, MatLaser;

        public static void Init()
        {
            if (Ready) return;
            // Must come before the FxMat calls below, which build their materials from FxShader.
            FindShader();
            GlowTex  = MakeRadial(64, 2.2f, false);
            SparkTex = MakeRadial(32, 4f, false);
            LineTex  = MakeLine();
            FlameTex = MakeFlame(128);
            SmokeTex = MakeRadial(128, 1.4f, true);
            RoundTex = MakeRounded(64, 18);
            foreach (var t in new[] { GlowTex, SparkTex, LineTex, FlameTex, SmokeTex, RoundTex })
                t.hideFlags = HideFlags.DontSave;
            // The 20-pixel nine-slice border exceeds the 18-pixel corner radius, so stretching the
            // sprite never distorts the rounded corners.
            RoundSprite  = Sprite.Create(RoundTex,  new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(20, 20, 20, 20));
            // With radius 32 on a 64-pixel texture the corner clamp collapses to the centre,
            // giving a full circle.
            CircleSprite = Sprite.Create(MakeRounded(64, 32), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
            RoundSprite.hideFlags = CircleSprite.hideFlags = HideFlags.DontSave;

            // MatLine and MatLaser share LineTex and differ only in the brightness multiplier.
            MatLine  = FxMat(LineTex,  true, 2.2f);
            MatLaser = FxMat(LineTex,  true, 2.6f);
            MatSpark = FxMat(SparkTex, true, 2.4f);
            MatFlame = FxMat(FlameTex, true, 1.7f);
            MatGlow  = FxMat(GlowTex,  true, 1.8f);
            // The only alpha-blended material; every other one here is additive.
            MatSmoke = FxMat(SmokeTex, false, 1f);

            // If this fails, the atlas sprites and Icons stay empty while the procedural textures
            // above remain usable.
            LoadAtlas();
            FindFont();
            ClickClip = Tone("vx_click", 0.05f, 1400, 900, 0.35f);
            OpenClip  = Tone("vx_open",  0.22f, 300, 1200, 0.3f);
            CloseClip = Tone("vx_close", 0.18f, 1000, 260, 0.25f);
            Ready = true;
        }

        static void FindShader()
        {
            // Exact URP names come first. A prefix scan of loaded shaders follows, then UI/Default
            // as the last resort.
            foreach (var n in new[] { "Universal Render Pipeline/Particles/Unlit", "Universal Render Pipeline/Particles/Simple Lit" })
            {
                var sh = Shader.Find(n);
                if (sh != null) { FxShader = sh; FxIsUrp = true; break; }
            }
            if (FxShader == null)
            {
                try
                {
                    foreach (var sh in Resources.FindObjectsOfTypeAll<Shader>())
                        if (sh != null && sh.name.StartsWith("Universal Render Pipeline/Particles/Unlit")) { FxShader = sh; FxIsUrp = true; break; }
                }
                catch { }
            }
            if (FxShader == null)
            {
                // Lists loaded particle shaders in the log so a missing URP shader can be
                // diagnosed.
                try { foreach (var sh in Resources.FindObjectsOfTypeAll<Shader>()) if (sh != null && sh.name.ToLowerInvariant().Contains("particle")) MelonLogger.Msg("  available shader: " + sh.name); } catch { }
                // FxIsUrp false makes FxMat use only mainTexture and color, which UI/Default
                // understands.
                FxShader = Shader.Find("UI/Default"); FxIsUrp = false;
            }
            MelonLogger.Msg("VFX shader: " + (FxShader != null ? FxShader.name : "NONE"));
        }

        static void FindFont()
        {
            // Wrapped in try because reading TMP settings can throw before TextMeshPro is set up.
            try { Font = TMP_Settings.defaultFontAsset; } catch { }
            if (Font == null)
            {
                try
                {
                    var fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                    TMP_FontAsset fallback = null;
                    foreach (var f in fonts)
                    {
                        if (f == null) continue;
                        // The first non-null font is kept so some font is used even when no
                        // preferred name matches.
                        if (fallback == null) fallback = f;
                        var n = f.name.ToLowerInvariant();
                        // The first font whose name contains a preferred family replaces the
                        // fallback and ends the search.
                        if (n.Contains("roboto") || n.Contains("liberation") || n.Contains("inter") || n.Contains("arial")) { fallback = f; break; }
                    }
                    Font = fallback;
                }
                catch (System.Exception ex) { MelonLogger.Warning("Font search failed: " + ex.Message); }
            }
            MelonLogger.Msg("Menu font: " + (Font != null ? Font.name : "NONE"));
        }

        /// <summary>Load the deflate-compressed 1024x512 menu atlas that ships embedded in the DLL.</summary>
        static void LoadAtlas()
        {
            try
            {
                byte[] raw;
                // The resource is raw deflate data (DeflateStream, no gzip or zlib header) holding
                // plain RGBA bytes.
                using (var z = typeof(Assets).Assembly.GetManifestResourceStream("VelraNia.atlas.bin"))
                using (var ds = new DeflateStream(z, CompressionMode.Decompress))
                using (var ms = new MemoryStream())
                { ds.CopyTo(ms); raw = ms.ToArray(); }
                // No mipmaps: LoadRawTextureData expects exactly 1024*512*4 = 2,097,152 bytes, and
                // a wrong size makes the load throw into the catch below.
                Atlas = new Texture2D(1024, 512, TextureFormat.RGBA32, false);
                Atlas.filterMode = FilterMode.Bilinear;
                Atlas.wrapMode = TextureWrapMode.Clamp;
                Atlas.LoadRawTextureData(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>(raw));
                Atlas.Apply(false, false);
                Atlas.hideFlags = HideFlags.DontSave;
                // Coordinates are measured from the atlas top; AtlasSprite flips them to Unity's
                // bottom-left origin.
                Logo = AtlasSprite(0, 0, 256, 256);
                Wordmark = AtlasSprite(256, 0, 560, 128);
                Chamfer = AtlasSprite(256, 128, 64, 64, 20f); ChamferLine = AtlasSprite(320, 128, 64, 64, 20f);
                Circle = AtlasSprite(384, 128, 64, 64); Grid = AtlasSprite(448, 128, 64, 64); Stripes = AtlasSprite(512, 128, 64, 64);
                Glow = AtlasSprite(576, 128, 64, 64); Bracket = AtlasSprite(640, 128, 64, 64);
                ChamferOne = AtlasSprite(704, 128, 64, 64, 16f); ChamferOneLine = AtlasSprite(768, 128, 64, 64, 16f);
                // Icons use the row starting 256 pixels from the top; e.g. "close" (i = 8) is cut
                // at x = 512.
                for (int i = 0; i < IconNames.Length; i++) Icons[IconNames[i]] = AtlasSprite(i * 64, 256, 64, 64);
                // Only reached on success, so a failed atlas load keeps the generated circle.
                CircleSprite = Circle;
            }
            catch (System.Exception e) { MelonLogger.Warning("Atlas: " + e.Message); }
        }

        // sprite from the atlas at pixel coords (x,y,w,h — y from top)
        internal static Sprite AtlasSprite(int x, int y, int w, int h, float border = 0)
        {
            // Flips y: the Logo at (0,0,256,256) becomes Rect y = 512-0-256 = 256, the atlas's top
            // half. The border sets nine-slice insets, used by Chamfer (20) and ChamferOne (16).
            var sp = Sprite.Create(Atlas, new Rect(x, 512 - y - h, w, h), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
            sp.hideFlags = HideFlags.DontSave;
            return sp;
        }

        /// <summary>Build an additive-blended, unlit material that works under both URP Particles/Unlit
        /// and a plain UI/Default shader (vertex colours + texture alpha drive the look).</summary>
        public static Material FxMat(Texture tex, bool additive, float hdr = 1.6f)
        {
            var m = new Material(FxShader);
            m.hideFlags = HideFlags.DontSave;
            // The numeric values follow Unity's enums: _Surface 1 is Transparent, _SrcBlend 5 is
            // SrcAlpha, _DstBlend 1 is One (additive) and 10 is OneMinusSrcAlpha, _Cull 0 is Off;
            // _Blend 2 selects Additive in URP's particle shader.
            if (FxIsUrp)
            {
                m.SetFloat("_Surface", 1f);
                m.SetFloat("_Blend", additive ? 2f : 0f);
                m.SetFloat("_SrcBlend", 5f);
                m.SetFloat("_DstBlend", additive ? 1f : 10f);
                m.SetFloat("_ZWrite", 0f);
                m.SetFloat("_Cull", 0f);
                // Keywords are enabled by hand because setting the float properties alone does not
                // switch shader variants outside the material inspector.
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                if (additive) m.EnableKeyword("_BLENDMODE_ADD"); else m.EnableKeyword("_ALPHABLEND_ON");
                // 3000 is Unity's Transparent queue, so FX draw after opaque geometry.
                m.renderQueue = 3000;
                m.SetTexture("_BaseMap", tex);
                // Values above 1 brighten additive output, e.g. hdr 2.6 makes the laser 2.6 times
                // its texture brightness. The UI/Default branch ignores hdr.
                m.SetColor("_BaseColor", new Color(hdr, hdr, hdr, 1f));
            }
            else
            {
                m.mainTexture = tex;
                m.color = Color.white; // vertex colors drive the tint in UI/Default
                m.renderQueue = 3000;
            }
            return m;
        }

        // ---- texture generation (runs once at startup) ---------------------
        static Texture2D NewTex(int w, int h)
        {
            // Mipmapped and clamped so the soft falloffs do not bleed across edges when scaled
            // down.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            return t;
        }
        static void Apply(Texture2D t, Color[] px)
        {
            t.SetPixels(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color>(px));
            // Regenerates mipmaps from the new pixels and keeps the texture readable.
            t.Apply(true, false);
        }

        /// <summary>Soft round glow / spark — white, alpha = falloff^pow.</summary>
        static Texture2D MakeRadial(int s, float pow, bool noisy)
        {
            var t = NewTex(s, s);
            var px = new Color[s * s];
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    // Maps pixel centres to -1..1; for s = 64, x = 0 gives u = -0.984.
                    float u = (x + 0.5f) / s * 2f - 1f, v = (y + 0.5f) / s * 2f - 1f;
                    float d = Mathf.Sqrt(u * u + v * v);
                    float a = Mathf.Clamp01(1f - d);
                    // Higher pow tightens the glow: at d = 0.5, GlowTex (2.2) gives about 0.22
                    // alpha and SparkTex (4) gives 0.0625.
                    a = Mathf.Pow(a, pow);
                    // Scales alpha by 0.55 plus 0.45 times the Perlin value, so smoke keeps
                    // roughly 55–100% of its falloff and looks patchy.
                    if (noisy) a *= 0.55f + 0.45f * Mathf.PerlinNoise(x * 0.09f, y * 0.09f);
                    px[y * s + x] = new Color(1, 1, 1, a);
                }
            Apply(t, px);
            return t;
        }

        /// <summary>Horizontal glowing beam — bright core along the middle, soft edges.</summary>
        static Texture2D MakeLine()
        {
            int w = 8, h = 32;
            var t = NewTex(w, h);
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                // Distance from the beam centre line, 0 in the middle and 1 at the edges; the
                // texture is uniform across x.
                float v = Mathf.Abs((y + 0.5f) / h * 2f - 1f);
                // The core ends at v = 1/2.2 ≈ 0.45. At the centre row (v ≈ 0.031) the core is
                // about 0.87, the halo about 0.51, and their sum clamps to 1.
                float core = Mathf.Pow(Mathf.Clamp01(1f - v * 2.2f), 2f);
                float halo = Mathf.Pow(Mathf.Clamp01(1f - v), 2.5f) * 0.55f;
                float a = Mathf.Clamp01(core + halo);
                var col = new Color(1, 1, 1, a);
                for (int x = 0; x < w; x++) px[y * w + x] = col;
            }
            Apply(t, px);
            // Set after Apply; wrap mode is sampler state and needs no re-upload.
            t.wrapMode = TextureWrapMode.Repeat; // so beams using scaled UVs tile properly
            return t;
        }

        /// <summary>Upward-tapering flame wisp; additive.</summary>
        static Texture2D MakeFlame(int s)
        {
            var t = NewTex(s, s);
            var px = new Color[s * s];
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    float u = (x + 0.5f) / s * 2f - 1f;
                    float vv = (y + 0.5f) / s;                 // 0 at bottom, 1 at top
                    // taper: wide at bottom, narrow at top, with noisy edges
                    float halfW = Mathf.Lerp(0.85f, 0.15f, Mathf.Pow(vv, 0.8f));
                    // Two Perlin octaves at different scales, averaged, roughen the flame outline.
                    float edgeN = Mathf.PerlinNoise(x * 0.06f, y * 0.11f) * 0.5f + Mathf.PerlinNoise(x * 0.17f + 9f, y * 0.21f) * 0.5f;
                    // The 0.05 floor keeps the division below from reaching zero.
                    float width = Mathf.Max(0.05f, halfW * (0.7f + 0.5f * edgeN));
                    float a = Mathf.Clamp01(1f - Mathf.Abs(u) / width);
                    // Alpha ramps in over the bottom sixth and fades to zero at the top.
                    float vfade = Mathf.Clamp01(1f - vv) * Mathf.Clamp01(vv * 6f);
                    a = Mathf.Pow(a, 1.4f) * vfade * (0.6f + 0.6f * edgeN);
                    // hot core near the bottom-center
                    float core = Mathf.Pow(a, 3f) * Mathf.Clamp01(1f - vv * 1.6f);
                    // Green drops by up to 0.1 away from the core, so the hot core alone stays
                    // pure white.
                    float r = 1f, g = 1f - 0.1f * (1f - core);
                    px[y * s + x] = new Color(r, g, 1f, Mathf.Clamp01(a));
                }
            Apply(t, px);
            return t;
        }

        /// <summary>Rounded-corner square badge (white, alpha mask) for menu tiles.</summary>
        static Texture2D MakeRounded(int s, int r)
        {
            var t = NewTex(s, s);
            var px = new Color[s * s];
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    // Clamping each coordinate into [r, s-r] measures interior pixels against
                    // themselves (d = 0) and corner pixels against the corner arc centre.
                    float dx = Mathf.Clamp(x + 0.5f, r, s - r), dy = Mathf.Clamp(y + 0.5f, r, s - r);
                    float d = Mathf.Sqrt((x + 0.5f - dx) * (x + 0.5f - dx) + (y + 0.5f - dy) * (y + 0.5f - dy));
                    // Gives a one-pixel antialiased edge. For s = 64, r = 18, pixel (0,0) has d ≈
                    // 24.7 and alpha 0.
                    float a = Mathf.Clamp01(r - d + 0.5f);
                    px[y * s + x] = new Color(1, 1, 1, a);
                }
            Apply(t, px);
            return t;
        }

        // ---- a tiny synthesized UI tone (instead of loading any audio asset) ----
        static AudioClip Tone(string name, float len, float f0, float f1, float vol)
        {
            // A 0.05 s click gives n = 44100*0.05 = 2205 mono samples.
            int rate = 44100, n = (int)(rate * len);
            var data = new float[n];
            float phase = 0;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / n;
                float f = Mathf.Lerp(f0, f1, t);
                // The phase is accumulated rather than computed as sin(2πft), so the sweep from f0
                // to f1 stays continuous without jumps.
                phase += 2f * Mathf.PI * f / rate;
                // The attack reaches full level at t = 1/40 of the clip, then decays as (1-t)^2,
                // about 0.95 at that peak.
                float env = Mathf.Clamp01(t * 40f) * Mathf.Pow(1f - t, 2f);
                // The fundamental plus a 20% octave peaks at 1, so samples never exceed vol.
                data[i] = (Mathf.Sin(phase) * 0.8f + Mathf.Sin(phase * 2f) * 0.2f) * env * vol;
            }
            var clip = AudioClip.Create(name, n, 1, rate, false);
            clip.SetData(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(data), 0);
            clip.hideFlags = HideFlags.DontSave;
            return clip;
        }
    }
}
