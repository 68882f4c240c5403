/*
 * The 3-D stadium the studio shows outside the edited stadium's match: a simple model built from
 * boxes and quads on layer 30 (the only layer the studio camera draws in preview mode) at Origin,
 * far below the game world. Show records the working config and record and marks the model stale
 * when the pitch, stands or dugouts settings changed; Tick builds it on the next frame and keeps
 * the LED boards on the current LedTexture. The model is the PitchArt pitch on a grass ground, one
 * raked stand per slot of SchemaPreview's effective stands with the Footprint depth, back and
 * front walls, roofs over roofed stands, LED boards round the pitch, two dugouts with the club
 * badge, and its own sun that lights layer 30 only. Colours come from the config, else the record,
 * else neutral defaults. Everything made is destroyed on Hide and before each rebuild.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using UnityEngine;

namespace FM27StadiumMod
{
    /// <summary>3-D preview stadium for the studio outside a match.</summary>
    internal static class PreviewStadium
    {
        internal const int Layer = 30;

        /// <summary>World position of the model's pitch centre; the studio camera orbits it.</summary>
        public static Vector3 Origin => new Vector3(0f, -500f, 0f);
        /// <summary>Error of the last build, else null (the studio copies it into its footer as is).</summary>
        public static string Status { get; private set; }
        /// <summary>The LED preview board's texture, shown on the model's boards.</summary>
        public static Texture LedTexture { get; set; }
        /// <summary>Club badge shown on the dugouts; null shows none.</summary>
        public static Texture2D DugoutBadge { get; set; }

        private static StadiumConfig _cfg;
        private static StadiumRegistry.Rec _rec;
        private static string _key;
        private static bool _shown, _dirty, _built;
        private static GameObject _root;
        private static Material _base, _led;
        private static Texture _ledShown;
        /// <summary>Root, materials and textures of the model; the parts die with the root.</summary>
        private static readonly List<UnityEngine.Object> _made = new();
        private static readonly Dictionary<int, Material> _mats = new();

        public static void Show(StadiumConfig cfg, StadiumRegistry.Rec rec)
        {
            _shown = true;
            _cfg = cfg;
            _rec = rec;
            var key = JsonSerializer.Serialize(cfg?.Pitch) + JsonSerializer.Serialize(cfg?.Stands) + JsonSerializer.Serialize(cfg?.Dugouts)
                + "|" + (rec == null ? "" : rec.Capacity + rec.SeatColor + JsonSerializer.Serialize(rec.Stands))
                + "|" + (DugoutBadge != null ? DugoutBadge.GetInstanceID() : 0);
            if (key != _key) { _key = key; _dirty = true; }
        }

        public static void Hide()
        {
            _shown = false;
            _key = null;
            Clear();
        }

        /// <summary>Rebuilds the model on the next Tick even when no setting changed.</summary>
        public static void ForceRebuild() => _dirty = true;

        public static void Tick()
        {
            if (!_shown) return;
            // A scene change or anything else that destroyed the root: build again.
            if (_built && _root == null) _dirty = true;
            if (_dirty)
            {
                _dirty = false;
                try { Build(); Status = null; }
                catch (Exception e)
                {
                    Status = Loc.T("3D önizleme kurulamadı") + ": " + e.Message;
                    Plugin.Logger.LogWarning($"Preview stadium: {e}");
                    Clear();
                }
            }
            if (_led != null && LedTexture != null && _ledShown != LedTexture)
            {
                MatFix.Prepare(_led, LedTexture, true);
                _ledShown = LedTexture;
            }
        }

        private static void Clear()
        {
            foreach (var o in _made)
                if (o != null) UnityEngine.Object.Destroy(o);
            _made.Clear();
            _mats.Clear();
            _root = null;
            _base = _led = null;
            _ledShown = null;
            _built = false;
        }

        private static void Build()
        {
            Clear();
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null) throw new InvalidOperationException("shader 'Universal Render Pipeline/Lit' not found");
            _base = new Material(shader) { name = "FM27StadiumMod_PreviewBase" };
            _made.Add(_base);
            _root = new GameObject("FM27StadiumMod_Preview") { layer = Layer };
            _root.transform.position = Origin;
            UnityEngine.Object.DontDestroyOnLoad(_root);
            _made.Add(_root);

            // Its own sun, lighting layer 30 only so the game's scene is left alone.
            var sun = new GameObject("FM27StadiumMod_PreviewSun") { layer = Layer };
            sun.transform.SetParent(_root.transform, false);
            sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            var light = sun.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 1.2f;
            light.cullingMask = 1 << Layer;

            // Ground, then the pitch: the quad's X takes the width and Y the length, turned flat
            // with the length along world x.
            P(RoofSign.Quad, Mat(new Color(0.17f, 0.27f, 0.15f)), new Vector3(0f, -0.05f, 0f), Quaternion.Euler(90f, 0f, 0f), new Vector3(420f, 420f, 1f));
            var pitchTex = new Texture2D(256, 384, TextureFormat.RGBA32, true)
            { name = "FM27StadiumMod_PreviewPitch", wrapMode = TextureWrapMode.Clamp };
            _made.Add(pitchTex);
            PitchArt.Draw(pitchTex, _cfg?.Pitch);
            P(RoofSign.Quad, TexMat(pitchTex, false), Vector3.zero, Quaternion.Euler(90f, 90f, 0f),
                new Vector3(2f * SchemaPreview.HalfWidth, 2f * SchemaPreview.HalfLength, 1f));

            var st = _cfg?.Stands;
            var seat = SchemaPreview.Col(st?.SeatColor ?? _rec?.SeatColor, SchemaPreview.SeatDefault);
            var concrete = SchemaPreview.Col(st?.ConcreteColor, SchemaPreview.ConcreteDefault);
            var rails = SchemaPreview.Col(st?.Color, new Color(0.9f, 0.9f, 0.9f));
            var roof = SchemaPreview.Col(st?.RoofColor, new Color(0.82f, 0.83f, 0.86f));
            foreach (var (slot, r) in SchemaPreview.EffectiveStands(st, _rec))
                if (SchemaPreview.Footprint(slot, r.Capacity, out var x0, out var x1, out var z0, out var z1))
                    Stand(x0, x1, z0, z1, r, r.Renovation ? concrete : seat, concrete, rails, roof);

            // LED boards: nine 10 m boards along each touchline, four behind each goal.
            _led = new Material(_base) { name = "FM27StadiumMod_PreviewLed" };
            _made.Add(_led);
            _ledShown = LedTexture;
            MatFix.Prepare(_led, LedTexture ?? MatFix.SolidTex(Color.black), true);
            var board = new Vector3(9.8f, 0.9f, 1f);
            foreach (var sgn in new[] { 1f, -1f })
            {
                for (int i = 0; i < 9; i++)
                    P(RoofSign.Quad, _led, new Vector3(-40f + i * 10f, 0.45f, sgn * 37.2f), Quaternion.LookRotation(new Vector3(0f, 0f, sgn)), board);
                for (int i = 0; i < 4; i++)
                    P(RoofSign.Quad, _led, new Vector3(sgn * 56.5f, 0.45f, -15f + i * 10f), Quaternion.LookRotation(new Vector3(sgn, 0f, 0f)), board);
            }

            // Dugouts on the bottom touchline, the badge standing on their roofs facing the pitch.
            var body = Mat(SchemaPreview.Col(_cfg?.Dugouts?.BodyColor, new Color(0.75f, 0.75f, 0.78f)));
            Material badge = null;
            if (DugoutBadge != null)
            {
                badge = TexMat(DugoutBadge, false);
                MatFix.AlphaClip(badge, 0.4f);
            }
            foreach (var x in new[] { -10f, 10f })
            {
                P(Dressing.Cube, body, new Vector3(x, 1f, -35.8f), Quaternion.identity, new Vector3(6f, 2f, 1.8f));
                if (badge != null)
                    P(RoofSign.Quad, badge, new Vector3(x, 2.75f, -35.2f), Quaternion.LookRotation(Vector3.back),
                        new Vector3(1.4f * DugoutBadge.width / Math.Max(1, DugoutBadge.height), 1.4f, 1f));
            }
            _built = true;
        }

        /// <summary>
        /// One raked stand on its footprint: a seating slab rising away from the pitch (about half
        /// its depth), a back wall, a low front wall and, when roofed, a roof slab over it. Corners
        /// face the pitch diagonally.
        /// </summary>
        private static void Stand(float x0, float x1, float z0, float z1, StadiumRegistry.StandRec r,
            Color seat, Color concrete, Color rails, Color roofCol)
        {
            var c = new Vector3((x0 + x1) / 2f, 0f, (z0 + z1) / 2f);
            var fwd = new Vector3(Mathf.Abs(c.x) > SchemaPreview.HalfLength ? -Mathf.Sign(c.x) : 0f, 0f,
                Mathf.Abs(c.z) > SchemaPreview.HalfWidth ? -Mathf.Sign(c.z) : 0f).normalized;
            bool corner = fwd.x != 0f && fwd.z != 0f;
            float w = corner ? (x1 - x0) * 0.8f : fwd.z != 0f ? x1 - x0 : z1 - z0;
            float d = corner ? (z1 - z0) * 0.8f : fwd.z != 0f ? z1 - z0 : x1 - x0;
            float h = d * 0.5f + 2f;
            var rot = Quaternion.LookRotation(fwd, Vector3.up);   // local Z towards the pitch, X along the stand
            var slope = fwd * d + Vector3.up * (1f - h);            // from the back top to the front row
            P(Dressing.Cube, Mat(seat), c + Vector3.up * ((1f + h) / 2f), Quaternion.LookRotation(slope.normalized, Vector3.up),
                new Vector3(w, 0.6f, slope.magnitude));
            float wallH = r.Roof ? h + 6f : h + 1f;
            P(Dressing.Cube, Mat(concrete), c - fwd * (d / 2f) + Vector3.up * (wallH / 2f), rot, new Vector3(w, wallH, 0.8f));
            P(Dressing.Cube, Mat(rails), c + fwd * (d / 2f) + Vector3.up * 0.6f, rot, new Vector3(w, 1.2f, 0.3f));
            if (r.Roof)
                P(Dressing.Cube, Mat(roofCol), c + fwd + Vector3.up * (h + 6f), rot * Quaternion.Euler(-4f, 0f, 0f), new Vector3(w + 1f, 0.4f, d + 4f));
        }

        /// <summary>A part of the model, given relative to Origin.</summary>
        private static void P(Mesh mesh, Material m, Vector3 pos, Quaternion rot, Vector3 size)
            => Dressing.Part(_root.transform, mesh, m, Origin + pos, rot, size, null);

        /// <summary>A solid-colour material, one per colour in a build.</summary>
        private static Material Mat(Color c)
        {
            var k = (Color32)c;
            int key = (k.r << 16) | (k.g << 8) | k.b;
            if (_mats.TryGetValue(key, out var m)) return m;
            return _mats[key] = TexMat(MatFix.SolidTex(c), false);
        }

        private static Material TexMat(Texture tex, bool glow)
        {
            var m = new Material(_base) { name = "FM27StadiumMod_Preview" };
            MatFix.Prepare(m, tex, glow);
            _made.Add(m);
            return m;
        }
    }
}
