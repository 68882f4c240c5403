/*
 * Builds a 512-square mowing-pattern texture whose alpha carries the pattern. Each generator
 * evaluates a ±1 band function through Fill over pitch-relative coordinates. Build scales that
 * value by the clamped strength around a neutral 127 inside the pitch band and leaves the surround
 * neutral. Flat gives an all-neutral map, image reads a greyscale file from the data folder, and
 * an unknown name throws. Build returns null with an error message when the image cannot be used.
 */
using System;
using System.IO;
using HarmonyLib;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;

namespace FM27StadiumMod
{
    // Mowing-pattern texture for the pitch fill. The pattern is stored in the alpha channel around
    // a neutral mid value: alternating bands push it up and down by equal amounts.
    internal static class PitchPatterns
    {
        public const float MaxStrength = 0.25f;     // upper clamp of the tint amplitude
        public const float MaxIntensity = 4f;       // darkest end of the darkness range
        public const float MinIntensity = 0.5f;     // weakest end of the darkness range

        // The pitch band of the 512px map; beyond it is the surround ring, which takes no tint.
        private const int Size = 512;
        /// <summary>
        /// The pitch band is columns 13..498 and rows 10..501, which is 486 by 492 px.
        /// </summary>
        private const int BorderU = 13, BorderV = 10;

        // Returns null when the pattern has nothing to draw (pattern=image without a usable file).
        public static Texture2D Build(PitchConfig cfg, out string error)
        {
            error = null;
            string p = (cfg.Pattern ?? "game").Trim().ToLowerInvariant();
            float[] f = p switch
            {
                "flat" => null,                               // no tint: the stock pitch
                "stripes" => Stripes(cfg),
                "checks" => Checks(cfg),
                "diagonal" => Diagonal(cfg),
                "circles" => Circles(cfg),
                "image" => Image(cfg, out error),
                _ => throw new ArgumentException("unknown pitch pattern '" + cfg.Pattern + "'"),
            };
            if (p == "image" && f == null) return null;       // error already saying what is wrong
            // The amplitude is clamped to 0.03..0.25 of the half-range.
            float amp = Mathf.Clamp(cfg.Strength, 0.03f, MaxStrength);
            var px = new Color32[Size * Size];
            for (int v = 0; v < Size; v++)
                for (int u = 0; u < Size; u++)
                {
                    int i = v * Size + u;
                    byte a = 127;                             // surround ring: no tint
                    byte g = 127;
                    bool pitch = u >= BorderU && u < Size - BorderU && v >= BorderV && v < Size - BorderV;
                    if (f != null && pitch)
                    {
                        float t = f[i];
                        // With strength 0.16, +1 gives 127.5 + 20.4 → 148 and −1 gives 107,
                        // symmetric around the neutral value.
                        a = (byte)Mathf.Clamp(Mathf.RoundToInt(127.5f + t * amp * 127.5f), 0, 255);
                    }
                    // The colour channels are constant; only alpha varies.
                    px[i] = new Color32(255, g, 126, a);
                }
            var name = "FM27StadiumMod_Pattern_" + p;
            // Linear, so the alpha values are not gamma-converted; mipmaps are kept, and trilinear
            // filtering blends between them.
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, mipChain: true, linear: true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            // Keeps the texture from being freed by unused-asset unloading.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            tex.SetPixels32(px);
            tex.Apply(updateMipmaps: true, makeNoLongerReadable: false);
            return tex;
        }

        // Evaluates f over the map with pitch-relative coordinates, 0..1 across the pitch band, clamped outside it.
        private static float[] Fill(Func<float, float, float> f)
        {
            var a = new float[Size * Size];
            for (int v = 0; v < Size; v++)
            {
                // Row 10 gives 0 and row 501 about 0.998; rows outside the band clamp, so the
                // margins repeat the edge value.
                float z = (v - BorderV) / (float)(Size - 2 * BorderV);
                for (int u = 0; u < Size; u++)
                {
                    float x = (u - BorderU) / (float)(Size - 2 * BorderU);
                    a[v * Size + u] = f(Mathf.Clamp01(x), Mathf.Clamp01(z));
                }
            }
            return a;
        }

        private static float Sign(float t, int n) => Mathf.FloorToInt(t * n) % 2 == 0 ? 1f : -1f;     // n bands, starting positive

        private static float[] Stripes(PitchConfig c)
        {
            int n = Math.Max(1, c.Count);
            bool width = string.Equals(c.Direction, "width", StringComparison.OrdinalIgnoreCase);
            return Fill((u, v) => Sign(width ? u : v, n));
        }

        private static float[] Checks(PitchConfig c)
        {
            int nz = Math.Max(1, c.Count);
            // By default, a Count of 20 gives 13 checks across.
            int nx = Math.Max(1, c.CountAcross ?? Mathf.RoundToInt(nz * 0.65f));
            return Fill((u, v) => Sign(v, nz) * Sign(u, nx));
        }

        private static float[] Diagonal(PitchConfig c)
        {
            int n = Math.Max(1, c.Count);
            // Dividing by 1.65 makes the sum span 0..1, so exactly n bands cross the pitch
            // diagonally.
            return Fill((u, v) => Sign((v + u * 0.65f) / 1.65f, n));
        }

        private static float[] Circles(PitchConfig c)
        {
            int n = Math.Max(1, c.Count);
            return Fill((u, v) =>
            {
                float dx = (u - 0.5f) * 0.65f, dz = v - 0.5f;                 // keep the rings round on the pitch's proportions
                // The farthest corner is √(0.325² + 0.5²) ≈ 0.596 from centre, so dividing by 0.6
                // fits all n rings inside the pitch.
                return Sign(Mathf.Sqrt(dx * dx + dz * dz) / 0.6f, n);
            });
        }

        private static float[] Image(PitchConfig c, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(c.Image)) { error = "pattern=image needs \"image\": \"file.png\""; return null; }
            string path = Path.Combine(Plugin.DataDir, c.Image);
            if (!File.Exists(path)) { error = "image not found: " + path; return null; }
            var src = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false, linear: true);
            // LoadImage replaces the 2×2 size with the file's own dimensions; the texture stays
            // readable so that its pixels can be sampled.
            if (!ImageConversion.LoadImage(src, File.ReadAllBytes(path), markNonReadable: false)) { error = "cannot decode " + path; UnityEngine.Object.Destroy(src); return null; }
            // Grey levels 0..1 map to −1..1: black darkens, white lightens and mid grey is
            // neutral.
            var col = Fill((u, v) => src.GetPixelBilinear(u, v).grayscale * 2f - 1f);   // stretched over the whole pitch
            // The source is needed only for sampling and is destroyed once Fill has returned.
            UnityEngine.Object.Destroy(src);
            return col;
        }
    }
}
