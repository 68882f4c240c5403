/*
 * The studio's flat plan of a stadium and the stand figures behind it. EffectiveStands turns
 * a registry record's stands into a StadiumSetupInfo, runs the real StandLayout.Apply on it (the
 * same layout, scale and slot rules the match build gets) and reads the eight stands back; the
 * last answer is kept, so the capacity line and the plan drawn for one edit share one run.
 * Footprint gives each stand's rectangle around the pitch, its depth growing with capacity, for
 * both this plan and the 3-D preview. Render paints the pitch with PitchArt, the stands as filled
 * rectangles in the seat colour (darker when roofed, hatched when under renovation) with their
 * capacity, and returns the texture, destroying the one it made before.
 */
using System.Collections.Generic;
using System.Text.Json;
using SI.Match;
using UnityEngine;

namespace FM27StadiumMod
{
    /// <summary>Top-down schema of the stadium and its effective stands.</summary>
    internal static class SchemaPreview
    {
        /// <summary>Half the field PitchArt paints (pitch plus margins), in metres: x along, z across.</summary>
        internal const float HalfLength = 57.5f, HalfWidth = 38.5f;
        /// <summary>Gap between the field's edge and the front of a stand.</summary>
        internal const float Gap = 3f;

        private static readonly string[] SlotNames =
            { "top", "bottom", "left", "right", "topLeft", "topRight", "bottomLeft", "bottomRight" };

        private static string _memoKey;
        private static Dictionary<string, StadiumRegistry.StandRec> _memo;
        private static Texture2D _last;

        /// <summary>
        /// The record's stands after the config's Layout, Scale and Slots (StandLayout.Apply); a
        /// missing record starts from eight empty stands.
        /// </summary>
        public static Dictionary<string, StadiumRegistry.StandRec> EffectiveStands(StandsConfig st, StadiumRegistry.Rec rec)
        {
            var key = JsonSerializer.Serialize(st) + "|" + (rec == null ? "" : rec.Capacity + JsonSerializer.Serialize(rec.Stands));
            if (key == _memoKey && _memo != null) return _memo;
            StandSetupInfo In(string slot)
            {
                var r = rec?.Stands != null && rec.Stands.TryGetValue(slot, out var x) && x != null ? x : new StadiumRegistry.StandRec();
                return new StandSetupInfo
                {
                    capacity = r.Capacity, age = r.Age,
                    hasRoof = (sbyte)(r.Roof ? 1 : 0), isUnderRennovation = (sbyte)(r.Renovation ? 1 : 0),
                };
            }
            var info = new StadiumSetupInfo
            {
                topStandSetupInfo = In("top"), botStandSetupInfo = In("bottom"),
                leftStandSetupInfo = In("left"), rightStandSetupInfo = In("right"),
                topLeftStandSetupInfo = In("topLeft"), topRightStandSetupInfo = In("topRight"),
                bottomLeftStandSetupInfo = In("bottomLeft"), bottomRightStandSetupInfo = In("bottomRight"),
                stadiumCapacity = rec?.Capacity ?? 0,
            };
            StandLayout.Apply(ref info, st);
            StadiumRegistry.StandRec Out(StandSetupInfo s) => new()
            {
                Capacity = s.capacity, Age = s.age, Roof = s.hasRoof != 0, Renovation = s.isUnderRennovation != 0,
            };
            _memo = new Dictionary<string, StadiumRegistry.StandRec>
            {
                ["top"] = Out(info.topStandSetupInfo), ["bottom"] = Out(info.botStandSetupInfo),
                ["left"] = Out(info.leftStandSetupInfo), ["right"] = Out(info.rightStandSetupInfo),
                ["topLeft"] = Out(info.topLeftStandSetupInfo), ["topRight"] = Out(info.topRightStandSetupInfo),
                ["bottomLeft"] = Out(info.bottomLeftStandSetupInfo), ["bottomRight"] = Out(info.bottomRightStandSetupInfo),
            };
            _memoKey = key;
            return _memo;
        }

        /// <summary>
        /// A stand's rectangle in metres around the pitch centre (x along the pitch, +z towards the
        /// top stand, -x the left end); false for an empty or unknown slot. Main stands run the
        /// length of their side, about 0.8 m of depth per row of two seats per metre, 4–40 m deep;
        /// corners are squares of the same seat density.
        /// </summary>
        internal static bool Footprint(string slot, int capacity, out float x0, out float x1, out float z0, out float z1)
        {
            x0 = x1 = z0 = z1 = 0f;
            if (capacity <= 0) return false;
            float hx = HalfLength + Gap, hz = HalfWidth + Gap;
            switch (slot)
            {
                case "top": case "bottom":
                {
                    float d = Depth(capacity, 2f * HalfLength);
                    x0 = -HalfLength; x1 = HalfLength;
                    (z0, z1) = slot == "top" ? (hz, hz + d) : (-hz - d, -hz);
                    return true;
                }
                case "left": case "right":
                {
                    float d = Depth(capacity, 2f * HalfWidth);
                    z0 = -HalfWidth; z1 = HalfWidth;
                    (x0, x1) = slot == "right" ? (hx, hx + d) : (-hx - d, -hx);
                    return true;
                }
                case "topLeft": case "topRight": case "bottomLeft": case "bottomRight":
                {
                    // s² / 0.4 seats fit on an s × s square.
                    float s = Mathf.Clamp(Mathf.Sqrt(capacity * 0.4f), 6f, 40f);
                    (x0, x1) = slot.EndsWith("Right") ? (hx, hx + s) : (-hx - s, -hx);
                    (z0, z1) = slot.StartsWith("top") ? (hz, hz + s) : (-hz - s, -hz);
                    return true;
                }
                default: return false;
            }
        }

        private static float Depth(int capacity, float length) => Mathf.Clamp(capacity / (length / 0.5f) * 0.8f, 4f, 40f);

        /// <summary>The config colour, else the fallback.</summary>
        internal static Color Col(string hex, Color fallback) => ConfigStore.TryColor(hex, out var c) ? c : fallback;

        internal static readonly Color SeatDefault = new Color(0.2f, 0.35f, 0.65f);
        internal static readonly Color ConcreteDefault = new Color(0.6f, 0.6f, 0.58f);

        public static Texture2D Render(StadiumConfig cfg, StadiumRegistry.Rec rec)
        {
            const int W = 640, H = 480;
            const float ppm = 2.6f;   // pixels per metre: 246 × 185 m fit
            var px = new Color32[W * H];
            var back = new Color32(14, 16, 26, 255);
            for (int i = 0; i < px.Length; i++) px[i] = back;

            // PitchArt paints across (x) × along (rows); the plan shows the length left to right,
            // so its pixels are read transposed. Rows here count from the bottom, as SetPixels32.
            int pw = (int)(2f * HalfWidth * ppm), ph = (int)(2f * HalfLength * ppm);
            var tmp = new Texture2D(pw, ph, TextureFormat.RGBA32, false);
            PitchArt.Draw(tmp, cfg?.Pitch);
            var pp = tmp.GetPixels32();
            UnityEngine.Object.Destroy(tmp);
            for (int r = 0; r < H; r++)
                for (int i = 0; i < W; i++)
                {
                    float x = (i + 0.5f - W / 2f) / ppm, z = (r + 0.5f - H / 2f) / ppm;
                    if (Mathf.Abs(x) >= HalfLength || Mathf.Abs(z) >= HalfWidth) continue;
                    int ax = Mathf.Min(pw - 1, (int)((z + HalfWidth) / (2f * HalfWidth) * pw));
                    int ay = Mathf.Min(ph - 1, (int)((x + HalfLength) / (2f * HalfLength) * ph));
                    px[r * W + i] = pp[ay * pw + ax];
                }

            var st = cfg?.Stands;
            var seat = Col(st?.SeatColor ?? rec?.SeatColor, SeatDefault);
            var concrete = (Color32)Col(st?.ConcreteColor, ConcreteDefault);
            int Pix(float m, int size) => Mathf.Clamp((int)(size / 2f + m * ppm), 0, size);
            var stands = EffectiveStands(st, rec);
            foreach (var slot in SlotNames)
            {
                var s = stands[slot];
                if (!Footprint(slot, s.Capacity, out var x0, out var x1, out var z0, out var z1)) continue;
                int i0 = Pix(x0, W), i1 = Pix(x1, W), r0 = Pix(z0, H), r1 = Pix(z1, H);
                var fill = s.Roof ? seat * 0.6f : seat;
                fill.a = 1f;
                var f32 = (Color32)fill;
                var edge = (Color32)Color.Lerp(fill, Color.white, 0.4f);
                for (int r = r0; r < r1; r++)
                    for (int i = i0; i < i1; i++)
                        px[r * W + i] = r == r0 || r == r1 - 1 || i == i0 || i == i1 - 1 ? edge
                            : s.Renovation && (i + r) / 6 % 2 == 0 ? concrete : f32;
                Dressing.Print(px, W, H, s.Capacity.ToString("N0"), i0 + 2, H - r1 + 2, i1 - i0 - 4,
                    Mathf.Min(18, r1 - r0 - 4), new Color32(255, 255, 255, 255));
            }

            if (_last != null) UnityEngine.Object.Destroy(_last);
            _last = new Texture2D(W, H, TextureFormat.RGBA32, false)
            { name = "FM27StadiumMod_Schema", wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontUnloadUnusedAsset };
            _last.SetPixels32(px);
            _last.Apply(false, false);
            return _last;
        }
    }
}
