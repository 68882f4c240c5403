/*
 * Turns a material cloned from the stadium (or a fresh URP/Lit one) into a plain mod material.
 * Prepare puts the given texture in the base map with tiling 1 and offset 0, whitens every tint,
 * points the donor's extra maps at neutral solid textures, zeroes its primer, decal, snow and
 * shine values and makes it double-sided; glow adds emission from the same texture. SolidTex
 * hands out small single-colour textures, cached per colour for the whole session, so many
 * materials of one colour share one texture. AlphaClip switches on cut-out transparency for
 * badges and logos with transparent edges.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FM27StadiumMod
{
    /// <summary>Makes cloned game materials usable as flat or textured mod materials.</summary>
    internal static class MatFix
    {
        /// <summary>
        /// Solid textures keyed by their 8-bit RGBA value and colour space; never cleared, and a
        /// destroyed entry is rebuilt on the next request.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _solid = new();

        public static void Prepare(Material m, Texture tex, bool glow)
        {
            if (m == null) return;
            // The texture carries the colour or the image, so the tints go to white.
            foreach (var p in new[] { "_BaseMap", "_MainTex" })
                if (m.HasProperty(p))
                {
                    m.SetTexture(p, tex);
                    m.SetTextureScale(p, Vector2.one);
                    m.SetTextureOffset(p, Vector2.zero);
                }
            foreach (var p in new[] { "_BaseColor", "_Color", "_PrimerColor", "_ColorA", "_ColorB", "_ColorC" })
                if (m.HasProperty(p)) m.SetColor(p, Color.white);
            // Neutral data maps (linear): white occlusion, no metal and little shine, flat normals,
            // and black recolour, layer and decal masks.
            Map(m, "_AO", Solid(Color.white, true));
            Map(m, "_MOS", Solid(new Color(0f, 1f, 0.06f, 1f), true));
            Map(m, "_Normals", Solid(new Color(0.5f, 0.5f, 1f, 1f), true));
            Map(m, "_BumpMap", Solid(new Color(0.5f, 0.5f, 1f, 1f), true));
            foreach (var p in new[] { "_RecolourMask", "_LayerMap", "_Decal" })
                Map(m, p, Solid(Color.black, true));
            foreach (var (p, v) in new[]
            {
                ("_PrimerStrength", 0f), ("_DecalOpacity", 0f), ("_SnowIntensity", 0f),
                ("_UVTiling", 1f), ("_UVRotation", 0f), ("_WorldSpaceUV", 0f),
                ("_Metallic", 0f), ("_Smoothness", 0.15f),
                ("_Emissive_Multiplier", glow ? 1f : 0f),
                // 0 is CullMode.Off: both faces are drawn, so flags and signs show from behind too.
                ("_Cull", 0f), ("_CullMode", 0f),
            })
                if (m.HasProperty(p)) m.SetFloat(p, v);
            m.doubleSidedGI = true;
            // Glow: the texture is also the emission map, at 80% so bright colours do not bloom
            // into white.
            if (m.HasProperty("_EmissionColor"))
                m.SetColor("_EmissionColor", glow ? new Color(0.8f, 0.8f, 0.8f, 1f) : Color.black);
            Map(m, "_EmissionMap", glow ? tex : Solid(Color.black, false));
            if (glow) m.EnableKeyword("_EMISSION");
            else m.DisableKeyword("_EMISSION");
        }

        /// <summary>A 4×4 texture of one colour (sRGB), shared by every caller asking for it.</summary>
        public static Texture2D SolidTex(Color c) => Solid(c, false);

        /// <summary>URP alpha clipping: pixels under the cutoff alpha are not drawn.</summary>
        public static void AlphaClip(Material m, float cutoff)
        {
            if (m == null) return;
            if (m.HasProperty("_AlphaClip")) m.SetFloat("_AlphaClip", 1f);
            if (m.HasProperty("_Cutoff")) m.SetFloat("_Cutoff", cutoff);
            m.EnableKeyword("_ALPHATEST_ON");
            m.SetOverrideTag("RenderType", "TransparentCutout");
            // AlphaTest queue, drawn after the opaque geometry.
            m.renderQueue = 2450;
        }

        private static void Map(Material m, string p, Texture t)
        {
            if (m.HasProperty(p)) m.SetTexture(p, t);
        }

        private static Texture2D Solid(Color c, bool linear)
        {
            var k = (Color32)c;
            var key = $"{k.r},{k.g},{k.b},{k.a},{linear}";
            if (_solid.TryGetValue(key, out var t) && t != null) return t;
            t = new Texture2D(4, 4, TextureFormat.RGBA32, false, linear)
            { name = "FM27StadiumMod_Solid", hideFlags = HideFlags.DontUnloadUnusedAsset };
            var px = new Color32[16];
            for (int i = 0; i < px.Length; i++) px[i] = k;
            t.SetPixels32(px);
            t.Apply(false, false);
            return _solid[key] = t;
        }
    }
}
