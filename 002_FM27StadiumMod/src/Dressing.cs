/*
 * Builds the stadium dressing around the stands from plain boxes (a shared unit cube mesh) and
 * quads (RoofSign.Quad), with materials cloned from a stand material through StandDecor.Mat, so
 * StandDecor.Clear destroys everything this class makes. Geometry measures a stand: its bounds,
 * its roof's bounds, the axis towards the pitch and the direction along it. The builders place
 * hanging flags under the roof edge, flag poles on the roof, one big flag pole outside the ground,
 * scoreboards, a coloured ring around the pitch and dugout shelters; TintConcrete recolours the
 * stand concrete. Scoreboards keep their textures in a list that UpdateBoards redraws with GdiText
 * lettering whenever the names, score or minute change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FM27StadiumMod
{
    /// <summary>Flags, poles, scoreboards, pitch surround, dugout shelters and concrete tint.</summary>
    internal static class Dressing
    {
        /// <summary>Name prefix of every mod object; Geometry and Donor skip objects carrying it.</summary>
        internal const string Prefix = "FM27StadiumMod_";

        /// <summary>Flag codes for the "custom" mode (StandsConfig.FlagList).</summary>
        public static string[] CustomList;

        private const int BoardW = 512, BoardH = 128;
        /// <summary>Scoreboard textures built since the last ForgetBoards, with their style.</summary>
        private static readonly List<(Texture2D tex, bool led)> _boards = new();
        /// <summary>The last values given to UpdateBoards; new boards are drawn with them.</summary>
        private static (string home, string away, int hg, int ag, int minute) _score = ("", "", 0, 0, 0);
        /// <summary>Text last drawn on the boards; null forces a redraw.</summary>
        private static string _boardText;

        // ------------------------------------------------------------ shared parts

        private static Mesh _cube;
        /// <summary>A unit cube (±0.5) with flat normals per face, built once.</summary>
        internal static Mesh Cube
        {
            get
            {
                if (_cube != null) return _cube;
                var vs = new List<Vector3>(); var ns = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
                foreach (var n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                {
                    // a and b span the face; b = a × n keeps the quad winding that RoofSign.Quad
                    // uses (front face towards n).
                    var a = n.y != 0 ? Vector3.right : Vector3.up;
                    var b = Vector3.Cross(a, n);
                    int k = vs.Count;
                    foreach (var (s, t) in new[] { (-1f, -1f), (1f, -1f), (-1f, 1f), (1f, 1f) })
                    {
                        vs.Add((n + a * s + b * t) * 0.5f);
                        ns.Add(n);
                        uvs.Add(new Vector2((s + 1f) / 2f, (t + 1f) / 2f));
                    }
                    tris.Add(k); tris.Add(k + 2); tris.Add(k + 1); tris.Add(k + 2); tris.Add(k + 3); tris.Add(k + 1);
                }
                _cube = new Mesh { name = Prefix + "Cube", hideFlags = HideFlags.DontUnloadUnusedAsset };
                _cube.vertices = vs.ToArray();
                _cube.uv = uvs.ToArray();
                _cube.normals = ns.ToArray();
                _cube.triangles = tris.ToArray();
                _cube.RecalculateBounds();
                return _cube;
            }
        }

        /// <summary>
        /// One mesh object placed in world space (position, rotation, size), then parented with its
        /// world pose kept and put on the parent's layer; added to into when given.
        /// </summary>
        internal static GameObject Part(Transform parent, Mesh mesh, Material m, Vector3 pos, Quaternion rot,
            Vector3 size, List<UnityEngine.Object> into)
        {
            var go = new GameObject(Prefix + "Dress");
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = m;
            go.transform.SetPositionAndRotation(pos, rot);
            go.transform.localScale = size;
            if (parent != null)
            {
                go.transform.SetParent(parent, true);
                go.layer = parent.gameObject.layer;
            }
            into?.Add(go);
            return go;
        }

        /// <summary>Half the size of an axis-aligned box along a horizontal axis.</summary>
        internal static float Half(Bounds b, Vector3 axis) => Mathf.Abs(axis.x) * b.extents.x + Mathf.Abs(axis.z) * b.extents.z;

        private static Bounds Enc(Bounds a, Bounds b) { a.Encapsulate(b); return a; }

        /// <summary>True when the transform or one of its five nearest ancestors is named Roof*.</summary>
        private static bool IsRoof(Transform t)
        {
            for (int i = 0; t != null && i < 6; i++, t = t.parent)
                if (t.name.StartsWith("Roof", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Measures a stand from its active mesh renderers (mod objects excluded): b is the whole
        /// stand, roof the part under Roof* objects (null without one), toPitch the axis-aligned
        /// direction to the pitch, right the direction along the stand as seen from the pitch, and
        /// length the stand's size along it. False when the stand has no geometry.
        /// </summary>
        public static bool Geometry(Transform stand, Vector3 pitchCentre, out Bounds b, out Vector3 toPitch,
            out Vector3 right, out float length, out Bounds? roof)
        {
            b = default; toPitch = Vector3.forward; right = Vector3.left; length = 0f; roof = null;
            if (stand == null) return false;
            Bounds? all = null;
            foreach (var r in stand.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || !r.enabled || r.TryCast<MeshRenderer>() == null || r.name.StartsWith(Prefix)) continue;
                all = all == null ? r.bounds : Enc(all.Value, r.bounds);
                if (IsRoof(r.transform)) roof = roof == null ? r.bounds : Enc(roof.Value, r.bounds);
            }
            if (all == null) return false;
            b = all.Value;
            // The axis on which the pitch lies farther, in units of the box's half-size (the rule
            // RoofSign uses), so a long thin stand is judged by its short side.
            var n = pitchCentre - b.center; n.y = 0f;
            bool alongX = Mathf.Abs(n.x) / Mathf.Max(0.01f, b.extents.x) > Mathf.Abs(n.z) / Mathf.Max(0.01f, b.extents.z);
            toPitch = alongX ? new Vector3(Mathf.Sign(n.x), 0f, 0f) : new Vector3(0f, 0f, Mathf.Sign(n.z));
            // A viewer on the pitch looks along -toPitch; their right hand is up × forward.
            right = Vector3.Cross(Vector3.up, -toPitch);
            length = alongX ? b.size.z : b.size.x;
            return true;
        }

        // ------------------------------------------------------------ concrete

        /// <summary>
        /// Sets _BaseColor of the stand's concrete (every non-roof mesh material except seats,
        /// chairs, crowd, adverts and mod materials); the first colour of each material goes into
        /// saved. Returns the number of materials tinted.
        /// </summary>
        public static int TintConcrete(Transform stand, Color c, Dictionary<Material, Color> saved)
        {
            if (stand == null) return 0;
            int n = 0;
            foreach (var r in stand.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r.TryCast<MeshRenderer>() == null || IsRoof(r.transform) || r.name.StartsWith(Prefix)) continue;
                // .materials gives this renderer its own copies, so shared assets stay untouched.
                foreach (var m in r.materials)
                {
                    if (m == null || !m.HasProperty("_BaseColor") || !IsConcrete(m.name)) continue;
                    if (!saved.ContainsKey(m)) saved[m] = m.GetColor("_BaseColor");
                    m.SetColor("_BaseColor", c);
                    n++;
                }
            }
            return n;
        }

        private static bool IsConcrete(string name)
        {
            foreach (var w in new[] { "Seat", "Chair", "Crowd", "Ad Material", "Adboard", Prefix })
                if (name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return true;
        }

        // ------------------------------------------------------------ flags

        /// <summary>
        /// Flag texture for a list code: tr is the drawn Turkish flag, team and team2 are the home
        /// colours split both ways, anything else is a downloaded country flag (null until it
        /// arrives).
        /// </summary>
        public static Texture2D Code(string code, Color bg, Color fg)
        {
            var c = (code ?? "").Trim().ToLowerInvariant();
            return c switch
            {
                "" => null,
                "tr" or "tr-draw" => FlagStore.Get("tr-draw"),
                "team" => FlagStore.Team(bg, fg),
                "team2" => FlagStore.Team(fg, bg),
                _ => FlagStore.Get(c),
            };
        }

        /// <summary>The code of the i-th flag of a mode; the custom list repeats, team alternates.</summary>
        private static string FlagCode(string mode, int i) => mode switch
        {
            "team" => i % 2 == 0 ? "team" : "team2",
            "custom" when CustomList != null && CustomList.Length > 0 => CustomList[i % CustomList.Length],
            _ => "tr",
        };

        /// <summary>
        /// A row of flags hanging under the roof's pitch edge, or from the top of the back rows on
        /// a stand without a roof. made counts flags across stands, so the custom list continues
        /// where the previous stand stopped. Returns the number of flags built.
        /// </summary>
        public static int HangingFlags(Transform stand, Vector3 pitchCentre, string mode, Color bg, Color fg, ref int made)
        {
            if (!Geometry(stand, pitchCentre, out var b, out var toPitch, out var right, out var length, out var roof)) return 0;
            var donor = StandDecor.Donor(stand);
            if (donor == null) return 0;
            Vector3 anchor;
            if (roof != null) { anchor = roof.Value.center + toPitch * (Half(roof.Value, toPitch) - 0.3f); anchor.y = roof.Value.min.y; }
            else { anchor = b.center - toPitch * (Half(b, toPitch) - 0.3f); anchor.y = b.max.y; }
            // One flag per 9 m of stand, 1 to 12, each up to 4 m wide in 3:2.
            int count = Mathf.Clamp((int)(length / 9f), 1, 12);
            float w = Mathf.Clamp(length / count * 0.55f, 1.5f, 4f), h = w * 2f / 3f;
            var rot = Quaternion.LookRotation(-toPitch, Vector3.up);
            int n = 0;
            for (int i = 0; i < count; i++)
            {
                var tex = Code(FlagCode(mode, made++), bg, fg);
                if (tex == null) continue;
                var pos = anchor + right * (((i + 0.5f) / count - 0.5f) * length * 0.9f) + Vector3.down * (h / 2f + 0.3f);
                Part(stand, RoofSign.Quad, StandDecor.Mat(donor, tex, false), pos, rot, new Vector3(w, h, 1f), StandDecor.Made);
                n++;
            }
            return n;
        }

        /// <summary>
        /// Flag poles along the back edge of the roof (or of the stand's top), 2 to 6 per stand,
        /// each with its flag flying to the right as seen from the pitch. Returns the parts built.
        /// </summary>
        public static int RoofPoles(Transform stand, Vector3 pitchCentre, string mode, Color bg, Color fg, ref int made)
        {
            if (!Geometry(stand, pitchCentre, out var b, out var toPitch, out var right, out var length, out var roof)) return 0;
            var donor = StandDecor.Donor(stand);
            if (donor == null) return 0;
            var top = roof ?? b;
            var back = top.center - toPitch * (Half(top, toPitch) - 0.5f);
            back.y = top.max.y;
            const float h = 6f, w = 2.4f, fh = 1.6f;
            var steel = StandDecor.Mat(donor, MatFix.SolidTex(new Color(0.85f, 0.85f, 0.87f)), false);
            var rot = Quaternion.LookRotation(-toPitch, Vector3.up);
            int count = Mathf.Clamp((int)(length / 20f), 2, 6), n = 0;
            for (int i = 0; i < count; i++)
            {
                var foot = back + right * (((i + 0.5f) / count - 0.5f) * length * 0.85f);
                Part(stand, Cube, steel, foot + Vector3.up * (h / 2f), rot, new Vector3(0.12f, h, 0.12f), StandDecor.Made);
                n++;
                var tex = Code(FlagCode(mode, made++), bg, fg);
                if (tex == null) continue;
                Part(stand, RoofSign.Quad, StandDecor.Mat(donor, tex, false),
                    foot + Vector3.up * (h - fh / 2f - 0.1f) + right * (w / 2f + 0.06f), rot, new Vector3(w, fh, 1f), StandDecor.Made);
                n++;
            }
            return n;
        }

        /// <summary>
        /// One tall pole 12 m beyond a corner of the four main stands' combined bounds, its flag
        /// facing the pitch. Returns the parts built.
        /// </summary>
        public static int BigPole(Transform parent, Bounds all, Vector3 pitchCentre, Texture2D flag)
        {
            if (parent == null || flag == null) return 0;
            var donor = StandDecor.Donor(parent);
            if (donor == null) return 0;
            var foot = new Vector3(all.max.x + 12f, all.min.y, all.max.z + 12f);
            float h = Mathf.Clamp(all.size.y * 1.5f, 25f, 60f), w = h * 0.4f, fh = w * 2f / 3f;
            var face = pitchCentre - foot; face.y = 0f;
            var rot = Quaternion.LookRotation(face.sqrMagnitude > 0.01f ? -face.normalized : Vector3.forward, Vector3.up);
            Part(parent, Cube, StandDecor.Mat(donor, MatFix.SolidTex(new Color(0.85f, 0.85f, 0.87f)), false),
                foot + Vector3.up * (h / 2f), rot, new Vector3(0.5f, h, 0.5f), StandDecor.Made);
            Part(parent, RoofSign.Quad, StandDecor.Mat(donor, flag, false),
                foot + Vector3.up * (h - fh / 2f - 0.5f) + rot * Vector3.right * (w / 2f + 0.3f), rot, new Vector3(w, fh, 1f), StandDecor.Made);
            return 2;
        }

        // ------------------------------------------------------------ scoreboards

        /// <summary>
        /// A scoreboard above the middle of the stand's top, or (corner) on a post past the stand's
        /// end, facing the pitch. style "classic" is a green board with white letters, anything
        /// else a glowing LED board. Returns the parts built.
        /// </summary>
        public static int Scoreboard(Transform stand, Vector3 pitchCentre, string style, bool corner)
        {
            if (!Geometry(stand, pitchCentre, out var b, out var toPitch, out var right, out var length, out var roof)) return 0;
            var donor = StandDecor.Donor(stand);
            if (donor == null) return 0;
            bool led = style != "classic";
            float w = Mathf.Clamp(length * 0.35f, 8f, 22f), h = w * 0.25f;
            float top = (roof ?? b).max.y;
            var frame = StandDecor.Mat(donor, MatFix.SolidTex(new Color(0.08f, 0.08f, 0.09f)), false);
            int n = 0;
            Vector3 centre;
            Quaternion rot;
            if (corner)
            {
                var foot = b.center + right * (length / 2f + w / 2f + 2f) + toPitch * Half(b, toPitch);
                var face = pitchCentre - foot; face.y = 0f;
                rot = Quaternion.LookRotation(face.sqrMagnitude > 0.01f ? -face.normalized : -toPitch, Vector3.up);
                foot.y = b.min.y;
                Part(stand, Cube, frame, foot + Vector3.up * ((top - b.min.y) / 2f), rot, new Vector3(0.6f, top - b.min.y, 0.6f), StandDecor.Made);
                n++;
                centre = new Vector3(foot.x, top + h / 2f, foot.z);
            }
            else
            {
                rot = Quaternion.LookRotation(-toPitch, Vector3.up);
                centre = new Vector3(b.center.x, top + h / 2f + 0.5f, b.center.z);
            }
            var tex = new Texture2D(BoardW, BoardH, TextureFormat.RGBA32, false)
            { name = Prefix + "Scoreboard", wrapMode = TextureWrapMode.Clamp };
            StandDecor.Made.Add(tex);
            _boards.Add((tex, led));
            DrawBoard(tex, led);
            // The frame sits behind the screen (away from the pitch is +Z of rot).
            var back = rot * Vector3.forward;
            Part(stand, Cube, frame, centre + back * 0.3f, rot, new Vector3(w + 0.6f, h + 0.6f, 0.5f), StandDecor.Made);
            Part(stand, RoofSign.Quad, StandDecor.Mat(donor, tex, led), centre - back * 0.02f, rot, new Vector3(w, h, 1f), StandDecor.Made);
            return n + 2;
        }

        /// <summary>Writes the names, score and minute on every scoreboard when any of them changed.</summary>
        public static void UpdateBoards(string home, string away, int homeGoals, int awayGoals, int minute)
        {
            _score = (home ?? "", away ?? "", homeGoals, awayGoals, minute);
            var text = $"{_score.home}|{_score.away}|{homeGoals}|{awayGoals}|{minute}";
            if (_boards.Count == 0 || text == _boardText) return;
            _boardText = text;
            foreach (var (tex, led) in _boards)
                if (tex != null) DrawBoard(tex, led);
        }

        /// <summary>Drops the board references before a rebuild (StandDecor.Clear destroys the objects).</summary>
        public static void ForgetBoards()
        {
            _boards.Clear();
            _boardText = null;
        }

        private static void DrawBoard(Texture2D tex, bool led)
        {
            var bg = led ? new Color32(8, 8, 10, 255) : new Color32(18, 58, 36, 255);
            var names = led ? new Color32(255, 176, 40, 255) : new Color32(255, 255, 255, 255);
            var score = led ? new Color32(255, 255, 255, 255) : new Color32(255, 214, 0, 255);
            var px = new Color32[BoardW * BoardH];
            for (int i = 0; i < px.Length; i++) px[i] = bg;
            // Home name left, score in the middle, away name right, the minute underneath.
            Print(px, BoardW, BoardH, _score.home, 10, 10, 184, 60, names);
            Print(px, BoardW, BoardH, $"{_score.hg}-{_score.ag}", 200, 4, 112, 72, score);
            Print(px, BoardW, BoardH, _score.away, 318, 10, 184, 60, names);
            if (_score.minute > 0) Print(px, BoardW, BoardH, _score.minute + "'", 176, 84, 160, 36, score);
            // LED look: every fourth row and column is a dark gap between the diodes.
            if (led)
                for (int y = 0; y < BoardH; y++)
                    for (int x = 0; x < BoardW; x++)
                        if (x % 4 == 3 || y % 4 == 3)
                        {
                            var c = px[y * BoardW + x];
                            px[y * BoardW + x] = new Color32((byte)(c.r / 3), (byte)(c.g / 3), (byte)(c.b / 3), 255);
                        }
            tex.SetPixels32(px);
            tex.Apply(false, false);
        }

        /// <summary>
        /// Blends GdiText lettering into a pixel array stored bottom row first (SetPixels32
        /// order), centred in the box x, y, w, h given from the top-left; never enlarged.
        /// </summary>
        internal static void Print(Color32[] px, int W, int H, string text, int x, int y, int w, int h, Color32 ink)
        {
            if (string.IsNullOrWhiteSpace(text) || w < 4 || h < 4) return;
            var m = GdiText.Render(text, "Bahnschrift", 700, h);
            if (m == null) return;
            float sc = Mathf.Min(1f, Mathf.Min((float)w / m.W, (float)h / m.H));
            int tw = (int)(m.W * sc), th = (int)(m.H * sc), x0 = x + (w - tw) / 2, y0 = y + (h - th) / 2;
            for (int py = 0; py < th; py++)
                for (int qx = 0; qx < tw; qx++)
                {
                    int X = x0 + qx, Y = H - 1 - (y0 + py);
                    if (X < 0 || X >= W || Y < 0 || Y >= H) continue;
                    int a = m.A[(int)(py / sc) * m.W + (int)(qx / sc)];
                    if (a == 0) continue;
                    var d = px[Y * W + X];
                    px[Y * W + X] = new Color32((byte)(d.r + (ink.r - d.r) * a / 255), (byte)(d.g + (ink.g - d.g) * a / 255),
                        (byte)(d.b + (ink.b - d.b) * a / 255), 255);
                }
        }

        // ------------------------------------------------------------ pitch surround

        /// <summary>
        /// A 7.5 m ring around the pitch in the surround colour (grass or an unknown kind builds
        /// nothing); tracks (track, red, blue) get seven white lane lines 1.22 m apart. The pitch
        /// size comes from its renderers, else the 115 × 77 m field PitchArt paints. Returns the
        /// parts built.
        /// </summary>
        public static int Surround(Transform pitch, Material donor, string kind)
        {
            var k = (kind ?? "grass").ToLowerInvariant();
            // The ring colours PitchArt uses on the 2-D plan.
            Color? ring = k switch
            {
                "track" or "red" => new Color(0.66f, 0.22f, 0.16f), "blue" => new Color(0.16f, 0.33f, 0.62f),
                "grey" => new Color(0.52f, 0.52f, 0.5f), "green" => new Color(0.1f, 0.35f, 0.16f), _ => null,
            };
            if (pitch == null || donor == null || ring == null) return 0;
            Bounds? pb = null;
            foreach (var r in pitch.GetComponentsInChildren<Renderer>(true))
                if (r != null && !r.name.StartsWith(Prefix)) pb = pb == null ? r.bounds : Enc(pb.Value, r.bounds);
            var c = pitch.position;
            float hl = 57.5f, hw = 38.5f;
            bool lengthX = true;
            if (pb != null && pb.Value.size.x > 20f && pb.Value.size.z > 20f)
            {
                var e = pb.Value.extents;
                c = new Vector3(pb.Value.center.x, c.y, pb.Value.center.z);
                lengthX = e.x >= e.z;
                hl = Mathf.Max(e.x, e.z); hw = Mathf.Min(e.x, e.z);
            }
            var X = lengthX ? Vector3.right : Vector3.forward;
            var Z = lengthX ? Vector3.forward : Vector3.right;
            // Sizes given along the pitch length and across it, turned into world x/z.
            Vector3 S(float along, float across, float t) => lengthX ? new Vector3(along, t, across) : new Vector3(across, t, along);
            const float R = 7.5f;
            var mat = StandDecor.Mat(donor, MatFix.SolidTex(ring.Value), false);
            var up = Vector3.up * 0.02f;
            int n = 0;
            foreach (var sgn in new[] { 1f, -1f })
            {
                Part(pitch, Cube, mat, c + up + Z * (sgn * (hw + R / 2f)), Quaternion.identity, S(2f * (hl + R), R, 0.04f), StandDecor.Made);
                Part(pitch, Cube, mat, c + up + X * (sgn * (hl + R / 2f)), Quaternion.identity, S(R, 2f * hw, 0.04f), StandDecor.Made);
                n += 2;
            }
            if (k is not ("track" or "red" or "blue")) return n;
            var white = StandDecor.Mat(donor, MatFix.SolidTex(new Color(0.95f, 0.95f, 0.95f)), false);
            for (int i = 0; i < 7; i++)
            {
                // Lane line i is a rectangle i × 1.22 m outside the ring's inner edge.
                float d = i * 1.22f;
                foreach (var sgn in new[] { 1f, -1f })
                {
                    Part(pitch, Cube, white, c + up * 2f + Z * (sgn * (hw + d)), Quaternion.identity, S(2f * (hl + d), 0.06f, 0.045f), StandDecor.Made);
                    Part(pitch, Cube, white, c + up * 2f + X * (sgn * (hl + d)), Quaternion.identity, S(0.06f, 2f * (hw + d), 0.045f), StandDecor.Made);
                    n += 2;
                }
            }
            return n;
        }

        // ------------------------------------------------------------ dugouts

        /// <summary>
        /// A shelter over one dugout segment in the body colour, open towards the pitch: "box" is
        /// a back wall, two side walls and a flat roof; "modern" a curved canopy of six slats
        /// rising from the back to the front edge. Returns the parts built.
        /// </summary>
        public static int DugoutShelter(Transform seg, Vector3 pitchCentre, string style, Color body)
        {
            if (seg == null) return 0;
            Bounds? bb = null;
            foreach (var r in seg.GetComponentsInChildren<Renderer>(false))
                if (r != null && !r.name.StartsWith(Prefix)) bb = bb == null ? r.bounds : Enc(bb.Value, r.bounds);
            var donor = StandDecor.Donor(seg);
            if (bb == null || donor == null) return 0;
            var b = bb.Value;
            var n = pitchCentre - b.center; n.y = 0f;
            bool alongX = Mathf.Abs(n.x) / Mathf.Max(0.01f, b.extents.x) > Mathf.Abs(n.z) / Mathf.Max(0.01f, b.extents.z);
            var toPitch = alongX ? new Vector3(Mathf.Sign(n.x), 0f, 0f) : new Vector3(0f, 0f, Mathf.Sign(n.z));
            var along = alongX ? Vector3.forward : Vector3.right;
            float depth = Half(b, toPitch) * 2f + 0.6f, len = Half(b, along) * 2f + 0.6f, h = Mathf.Max(b.size.y + 0.5f, 2.2f);
            var mat = StandDecor.Mat(donor, MatFix.SolidTex(body), false);
            var foot = new Vector3(b.center.x, b.min.y, b.center.z);
            var rot = Quaternion.LookRotation(toPitch, Vector3.up);   // local X along the bench
            if (style == "box")
            {
                Part(seg, Cube, mat, foot - toPitch * (depth / 2f) + Vector3.up * (h / 2f), rot, new Vector3(len, h, 0.1f), StandDecor.Made);
                Part(seg, Cube, mat, foot + Vector3.up * h, rot, new Vector3(len, 0.12f, depth), StandDecor.Made);
                foreach (var sgn in new[] { 1f, -1f })
                    Part(seg, Cube, mat, foot + along * (sgn * len / 2f) + Vector3.up * (h / 2f), rot, new Vector3(0.1f, h, depth), StandDecor.Made);
                return 4;
            }
            // Quarter ellipse from the back at ground level (angle 0) to the front edge at full
            // height (90°).
            Vector3 P(float a) => foot + toPitch * (depth / 2f - depth * Mathf.Cos(a)) + Vector3.up * (h * Mathf.Sin(a));
            const int N = 6;
            for (int i = 0; i < N; i++)
            {
                var p0 = P(Mathf.PI / 2f * i / N);
                var p1 = P(Mathf.PI / 2f * (i + 1) / N);
                var dir = p1 - p0;
                // The slat's up is perpendicular to both its run and the bench.
                var slatUp = Vector3.Cross(dir, along);
                if (slatUp.y < 0) slatUp = -slatUp;
                Part(seg, Cube, mat, (p0 + p1) / 2f, Quaternion.LookRotation(dir.normalized, slatUp),
                    new Vector3(len, 0.08f, dir.magnitude + 0.05f), StandDecor.Made);
            }
            return N;
        }
    }
}
