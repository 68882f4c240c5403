/*
 * Renders the whole pitch plan into a texture in one pass. Each pixel centre is turned into metres
 * and given a mowing-band sign that lightens or darkens the base grass. It is then overlaid in
 * turn by patchy bare ground, wear, the coloured surround with optional lane lines and, last, the
 * white markings, so later layers cover earlier ones. Settings are read once before the loop, each
 * falling back to a default when missing, and Line takes its half-width from a static field that
 * Draw sets first.
 */
using System;
using UnityEngine;
using Il2CppInterop.Runtime;

namespace FM27StadiumMod
{
    // Paints a whole pitch-plan texture: grass with the mowing pattern, surface and wear,
    // the surround ring and the white markings.
    internal static class PitchArt
    {
        /// <summary>
        /// Field is the pitch plus the fieldZ and byZ margins on both sides: 77 = 68 + 2×4.5 and
        /// 115 = 105 + 2×5.
        /// </summary>
        private const float FieldW = 77f;     // touchline to touchline + bands, metres
        private const float FieldL = 115f;    // goal line to goal line + bands, metres
        private const float PitchW = 68f;     // touchlines
        private const float PitchL = 105f;    // goal lines

        private static float _lineW = 0.18f;   // white line half-width, metres

        public static void Draw(Texture2D tex, PitchConfig p)
        {
            int W = tex.width, H = tex.height;
            var px = new Color32[W * H];
            string pattern = (p?.Pattern ?? "game").ToLowerInvariant();
            int n = Math.Max(1, p?.Count ?? 20);
            int nx = p?.CountAcross ?? Mathf.RoundToInt(n * 0.65f);
            bool horizontal = string.Equals(p?.Direction, "width", StringComparison.OrdinalIgnoreCase);
            // darkness 0.5..4 -> contrast; flat is plain grass
            float k4 = Mathf.Clamp(p?.Intensity ?? 2.5f, PitchPatterns.MinIntensity, PitchPatterns.MaxIntensity) / PitchPatterns.MaxIntensity;
            // Example: stripes at intensity 2.5 and strength 0.16 give k4 0.625 and contrast 0.04
            // + 0.05 = 0.09, so the bands shade the grass ×1.09 and ×0.91; game fixes 0.06 before
            // the strength factor, and flat gives 0.
            float contrast = (pattern == "flat" ? 0f : pattern == "game" ? 0.06f : 0.04f + 0.08f * k4) * Mathf.Clamp((p?.Strength ?? 0.16f) / 0.16f, 0.4f, 1.6f);
            var baseCol = new Color(0.22f, 0.5f, 0.2f);
            string surface = (p?.Surface ?? "natural").ToLowerInvariant();
            // The tint is rescaled so its brightest channel matches the base's 0.5, then blended
            // 60%: pure green (0,1,0) becomes (0,0.5,0), and the result is about (0.09,0.5,0.08).
            if (ConfigStore.TryColor(p?.GrassTint, out var tint)) baseCol = Color.Lerp(baseCol, tint * (baseCol.maxColorComponent / Math.Max(0.01f, tint.maxColorComponent)), 0.6f);
            if (surface == "artificial") baseCol = new Color(baseCol.r * 0.8f, baseCol.g * 1.18f, baseCol.b * 0.8f); // artificial carpet: greener
            // Wear 100 on natural grass gives 1, hybrid halves it and artificial removes it;
            // heating below caps it at 0.35.
            float wear = (p?.Wear ?? 100) / 100f * (surface == "artificial" ? 0f : surface == "hybrid" ? 0.5f : 1f);
            bool dirt = surface == "dirt", village = surface == "village", sparse = surface == "sparse";
            var dirtCol = new Color(0.55f, 0.43f, 0.29f);
            string sur = (p?.Surround ?? "grass").ToLowerInvariant();
            Color? ring = sur switch { "track" or "red" => new Color(0.66f, 0.22f, 0.16f), "blue" => new Color(0.16f, 0.33f, 0.62f), "grey" => new Color(0.52f, 0.52f, 0.5f), "green" => new Color(0.1f, 0.35f, 0.16f), _ => null };
            bool track = sur == "track" || sur == "red" || sur == "blue";
            if (p?.Heating == true) wear = Math.Min(wear, 0.35f);
            Color whiteCol = ConfigStore.TryColor(p?.LineColor, out var lc) ? lc : new Color(0.95f, 0.95f, 0.95f);
            _lineW = 0.18f * Mathf.Clamp(p?.LineWidth ?? 100, 60, 160) / 100f;
            var dmg = new Color(0.36f, 0.29f, 0.18f);
            const float fieldZ = 4.5f, byZ = 5f;
            for (int pz = 0; pz < H; pz++)
                for (int x = 0; x < W; x++)
                {
                    float fx = (x + 0.5f) / W * FieldW;        // across the pitch, metres
                    float fz = (pz + 0.5f) / H * FieldL;       // along the pitch, metres
                    // 0 at the near goal line (5 m) and 1 at the far one (110 m), outside 0..1 in
                    // the margins; tx likewise spans 4.5..72.5 m.
                    float tz = (fz - byZ) / PitchL;
                    float tx = (fx - fieldZ) / PitchW;
                    float band = pattern switch
                    {
                        "stripes" => Sgn(horizontal ? tx : tz, n),
                        "checks" => Sgn(tz, n) * Sgn(tx, Math.Max(1, nx)),
                        "diagonal" => Sgn((tz + tx * 0.65f) / 1.65f, n),
                        "circles" => Sgn(Mathf.Sqrt((tz - 0.5f) * (tz - 0.5f) + (tx - 0.5f) * 0.65f * ((tx - 0.5f) * 0.65f)) / 0.6f, n),
                        "game" => Sgn(tz, 20),                 // 20 bands along the pitch
                        _ => 0f,                               // flat
                    };
                    var col = baseCol * (1f + band * contrast);
                    if (dirt || village || sparse)
                    {
                        // patchy surfaces: dirt = bare; village = grass patches on dirt; sparse = mostly grass with dirt patches
                        float big = Mathf.PerlinNoise(fx * 0.18f + 3, fz * 0.18f + 7) * 0.7f + Mathf.PerlinNoise(fx * 0.9f, fz * 0.9f) * 0.3f;
                        // Village grass appears only where the noise exceeds 0.48 and is full at
                        // 0.73; sparse starts at 0.25 and is full near 0.58.
                        float grassShare = dirt ? 0 : village ? Mathf.Clamp01((big - 0.48f) * 4f) : Mathf.Clamp01((big - 0.25f) * 3f);
                        col = Color.Lerp(dirtCol * (0.9f + Mathf.PerlinNoise(fx * 1.7f, fz * 1.7f) * 0.2f), sparse ? baseCol * 1.05f : baseCol * 0.85f, grassShare);
                    }
                    if (wear > 0.01f)
                    {
                        // worn areas: goal mouths and the centre circle
                        float across = fx - fieldZ - PitchW / 2f;
                        float h = fz - byZ;
                        float along = Mathf.Min(Mathf.Abs(h), Mathf.Abs(h - PitchL));
                        // The first term is 1 at the middle of each goal line and reaches 0 once
                        // |across|/9 + along/7 hits 1.25; the second peaks at 0.6 on the centre spot
                        // and fades to 0 over 10 m.
                        float path = Mathf.Max(Mathf.Clamp01(1f - (Mathf.Abs(across) / 9f + along / 7f) * 0.8f),
                                               Mathf.Clamp01(1f - Mathf.Sqrt(across * across + (h - 52.5f) * (h - 52.5f)) / 10f) * 0.6f);
                        float nz = Mathf.PerlinNoise(fx * 0.35f, fz * 0.35f);
                        // Example: path 1 and noise 0.5 give (0.9 − 0.35) × 2.2 = 1.21, clamped to
                        // 1, then multiplied by wear × 0.6, so even full wear blends at most 60%
                        // toward bare earth.
                        float w = Mathf.Clamp01((path * (0.4f + nz) - 0.35f) * 2.2f) * Mathf.Clamp01(wear * 0.6f);
                        col = Color.Lerp(col, dmg, w);
                    }
                    if (ring.HasValue)
                    {
                        // The ring starts 1.2 m outside the touchlines and 1.5 m beyond the goal
                        // lines; pixels between the lines and the ring keep their grass.
                        bool outB = fx < fieldZ - 1.2f || fx > FieldW - fieldZ + 1.2f, outK = fz < byZ - 1.5f || fz > FieldL - byZ + 1.5f;
                        if (outB || outK)
                        {
                            col = ring.Value * (0.95f + Mathf.PerlinNoise(fx * 2f, fz * 2f) * 0.08f);
                            if (track)
                            {
                                // lane markings, 1.22m spacing from the ring's inner edge
                                float dAlong = outB ? Mathf.Min(Mathf.Abs(fx - (fieldZ - 1.2f)), Mathf.Abs(fx - (FieldW - fieldZ + 1.2f))) : Mathf.Min(Mathf.Abs(fz - (byZ - 1.5f)), Mathf.Abs(fz - (FieldL - byZ + 1.5f)));
                                // A 0.09 m line every 1.22 m, measured from the ring's inner edge,
                                // which itself gets the first line.
                                if (Mathf.Repeat(dAlong, 1.22f) < 0.09f) col = new Color(0.95f, 0.95f, 0.95f);
                            }
                        }
                    }
                    if (Line(fx - fieldZ, fz - byZ)) col = whiteCol;
                    col.a = 1f; px[pz * W + x] = col;
                }
            tex.SetPixels32(px);
            tex.Apply(true, false);
        }

        /// <summary>
        /// Alternates by band index; C#'s negative remainder (-1 % 2 == -1) keeps the bands
        /// alternating in the margins too.
        /// </summary>
        private static float Sgn(float t, int n) => Mathf.FloorToInt(t * n) % 2 == 0 ? 1f : -1f;

        // white markings: touchlines, goal lines, halfway line, centre circle, penalty and goal areas.
        private static bool Line(float x, float y)
        {
            float w = _lineW;
            if (x < -w || x > PitchW + w || y < -w || y > PitchL + w) return false;
            if (Mathf.Abs(x) < w || Mathf.Abs(x - PitchW) < w || Mathf.Abs(y) < w || Mathf.Abs(y - PitchL) < w) return true;
            if (Mathf.Abs(y - 52.5f) < w) return true;
            float dx = x - 34f, dy = y - 52.5f;
            if (Mathf.Abs(Mathf.Sqrt(dx * dx + dy * dy) - 9.15f) < w) return true;
            foreach (float z in new[] { 0f, PitchL })
            {
                float dz = Mathf.Abs(y - z);
                // Penalty area at each end: the edge 16.5 m out, spanning 20.15 m either side of
                // centre, plus both sides up to that depth.
                if (Mathf.Abs(dz - 16.5f) < w && Mathf.Abs(dx) <= 20.15f || Mathf.Abs(Mathf.Abs(dx) - 20.15f) < w && dz <= 16.5f) return true;
                if (Mathf.Abs(dz - 5.5f) < w && Mathf.Abs(dx) <= 9.15f || Mathf.Abs(Mathf.Abs(dx) - 9.15f) < w && dz <= 5.5f) return true;
            }
            return false;
        }
    }
}
