/*
 * Decorations attached to the stands of the live stadium. Every object, material, mesh and texture
 * that this class or Dressing builds for the stadium goes into Made, and Clear destroys them all
 * before the next roof pass rebuilds them. Mat clones a donor material once per donor, texture and
 * glow within a pass. SeatText spells a text with seat-coloured blocks on the seating slope: the
 * letters come from a GdiText mask, and each inked mask cell becomes one small quad of a single
 * mesh. Construction puts scaffolding (standards, ledgers and planks) in front of a stand under
 * renovation. Donor picks the first stand material that has a base map.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace FM27StadiumMod
{
    /// <summary>Seat texts, renovation scaffolding and the shared registry of decoration objects.</summary>
    internal static class StandDecor
    {
        /// <summary>Everything built for the live stadium by StandDecor and Dressing.</summary>
        internal static readonly List<UnityEngine.Object> Made = new();

        /// <summary>Materials of the current pass keyed by donor, texture and glow.</summary>
        private static readonly Dictionary<string, Material> _mats = new();

        /// <summary>Destroys everything the previous pass built.</summary>
        public static void Clear()
        {
            foreach (var o in Made)
                if (o != null) UnityEngine.Object.Destroy(o);
            Made.Clear();
            _mats.Clear();
        }

        /// <summary>The first material with a _BaseMap on the stand's active mesh renderers.</summary>
        public static Material Donor(Transform stand)
        {
            if (stand == null) return null;
            foreach (var r in stand.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || r.TryCast<MeshRenderer>() == null) continue;
                foreach (var m in r.sharedMaterials)
                    if (m != null && m.HasProperty("_BaseMap") && !m.name.StartsWith(Dressing.Prefix))
                        return m;
            }
            return null;
        }

        /// <summary>A prepared copy of the donor showing tex; one copy per donor, texture and glow.</summary>
        internal static Material Mat(Material donor, Texture tex, bool glow)
        {
            var key = $"{donor.GetInstanceID()}|{tex.GetInstanceID()}|{glow}";
            if (_mats.TryGetValue(key, out var m) && m != null) return m;
            m = new Material(donor) { name = Dressing.Prefix + "Decor" };
            MatFix.Prepare(m, tex, glow);
            m.SetOverrideTag("RenderType", "Opaque");
            Made.Add(m);
            return _mats[key] = m;
        }

        /// <summary>
        /// Spells text on the stand's seating slope in seat-coloured blocks; returns the number of
        /// parts built (0 or 1).
        /// </summary>
        public static int SeatText(Transform stand, Vector3 pitchCentre, string text, Color seatColour)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0;
            if (!Dressing.Geometry(stand, pitchCentre, out var b, out var toPitch, out var right, out var length, out var roof))
                return 0;
            var donor = Donor(stand);
            if (donor == null) return 0;
            // A low mask (about 14 cells high) so each cell is the size of a block of seats.
            var mask = GdiText.Render(text.Trim().ToUpper(new CultureInfo("tr-TR")), "Bahnschrift", 700, 14);
            if (mask == null) return 0;
            // The slope runs from the front rows up to the back rows; under a roof it stops below
            // the roof's lower edge, but never under half the stand's height.
            float half = Dressing.Half(b, toPitch);
            float topY = roof != null
                ? Mathf.Clamp(roof.Value.min.y - 0.5f, b.min.y + b.size.y * 0.5f, b.max.y - 0.5f)
                : b.max.y - 0.5f;
            var front = b.center + toPitch * (half - 0.5f); front.y = b.min.y + 1.5f;
            var back = b.center - toPitch * (half - 0.5f); back.y = topY;
            var up = back - front;
            float slope = up.magnitude;
            if (slope < 1f) return 0;
            up /= slope;
            // Normal of the slope, pointing up and towards the pitch.
            var n = Vector3.Cross(up, right);
            float aspect = (float)mask.W / mask.H;
            float h = Mathf.Min(slope * 0.6f, length * 0.8f / aspect), w = h * aspect;
            var mesh = CellMesh(mask);
            if (mesh == null) return 0;
            Made.Add(mesh);
            // The mesh faces -Z; looking along -n with the slope as up puts its X along 'right',
            // so the text reads left to right from the pitch.
            Dressing.Part(stand, mesh, Mat(donor, MatFix.SolidTex(seatColour), false),
                (front + back) / 2f + n * 0.25f, Quaternion.LookRotation(-n, up), new Vector3(w, h, 1f), Made);
            return 1;
        }

        /// <summary>Scaffolding in front of a stand under renovation; returns the parts built.</summary>
        public static int Construction(Transform stand, Vector3 pitchCentre)
        {
            if (!Dressing.Geometry(stand, pitchCentre, out var b, out var toPitch, out var right, out var length, out _))
                return 0;
            var donor = Donor(stand);
            if (donor == null) return 0;
            var steel = Mat(donor, MatFix.SolidTex(new Color(0.62f, 0.63f, 0.66f)), false);
            var wood = Mat(donor, MatFix.SolidTex(new Color(0.58f, 0.42f, 0.22f)), false);
            float height = Mathf.Max(3f, b.size.y);
            // The scaffold stands 0.8 m in front of the stand's pitch face: one standard every 4 m
            // and one lift (ledger plus plank) every 2.5 m of height.
            var face = b.center + toPitch * (Dressing.Half(b, toPitch) + 0.8f);
            face.y = b.min.y;
            var rot = Quaternion.LookRotation(toPitch, Vector3.up);
            int bays = Mathf.Clamp((int)(length * 0.9f / 4f), 2, 24);
            int lifts = Mathf.Clamp((int)(height / 2.5f), 1, 8);
            float span = bays * 4f;
            int n = 0;
            for (int i = 0; i <= bays; i++, n++)
                Dressing.Part(stand, Dressing.Cube, steel, face + right * (i * 4f - span / 2f) + Vector3.up * (height / 2f),
                    rot, new Vector3(0.08f, height, 0.08f), Made);
            for (int k = 1; k <= lifts; k++, n += 2)
            {
                var y = Vector3.up * (k * height / lifts);
                Dressing.Part(stand, Dressing.Cube, steel, face + y, rot, new Vector3(span, 0.06f, 0.06f), Made);
                // The plank lies between the standards and the stand.
                Dressing.Part(stand, Dressing.Cube, wood, face + y - toPitch * 0.45f + Vector3.up * 0.06f,
                    rot, new Vector3(span, 0.05f, 0.8f), Made);
            }
            return n;
        }

        /// <summary>
        /// One quad per inked mask cell (coverage above 110, as the roof letters use), inset by 6%
        /// on each side so the blocks read as seats; a unit mesh from -0.5 to 0.5 facing -Z.
        /// </summary>
        private static Mesh CellMesh(GdiText.Mask m)
        {
            var vs = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            for (int y = 0; y < m.H; y++)
                for (int x = 0; x < m.W; x++)
                {
                    if (m.A[y * m.W + x] <= 110) continue;
                    // Mask rows run top-down, so row 0 is the highest.
                    float x0 = (x + 0.06f) / m.W - 0.5f, x1 = (x + 0.94f) / m.W - 0.5f;
                    float y0 = 0.5f - (y + 0.94f) / m.H, y1 = 0.5f - (y + 0.06f) / m.H;
                    int k = vs.Count;
                    vs.Add(new Vector3(x0, y0, 0)); vs.Add(new Vector3(x1, y0, 0));
                    vs.Add(new Vector3(x0, y1, 0)); vs.Add(new Vector3(x1, y1, 0));
                    uvs.Add(Vector2.zero); uvs.Add(Vector2.right); uvs.Add(Vector2.up); uvs.Add(Vector2.one);
                    tris.Add(k); tris.Add(k + 2); tris.Add(k + 1); tris.Add(k + 2); tris.Add(k + 3); tris.Add(k + 1);
                }
            if (vs.Count == 0) return null;
            var mesh = new Mesh { name = Dressing.Prefix + "SeatText" };
            if (vs.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            var normals = new Vector3[vs.Count];
            for (int i = 0; i < normals.Length; i++) normals[i] = -Vector3.forward;
            mesh.vertices = vs.ToArray();
            mesh.uv = uvs.ToArray();
            mesh.normals = normals;
            mesh.triangles = tris.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
