/*
 * Builds club wordmark signs on a stand and can recolour its roof. Build measures the stand's
 * enabled mesh renderers and finds the pitch-facing side of the roof's bounds, or of the whole
 * stand's when there is no roof. It then either passes the job to BuildOnRoof, which lays the
 * letters on the sloping roof face, or stands them upright along the top front. LetterMesh turns
 * text rendered by GdiText into a flat unit mesh of quads, and NewLetters gives that mesh a
 * solid-colour copy of a material borrowed from the stand. Every object, texture, mesh and material
 * made for a sign goes into the static lists, so RemoveAll can destroy them together; TintRoof
 * keeps the original colours in a dictionary the caller owns.
 */
using UnityEngine;

namespace FM27StadiumMod;

/// <summary>
/// A club's wordmark as flat 3-D letters on one of its stands, plus tinting a club's stand roofs in
/// their colours.
/// </summary>
internal static class RoofSign
{
    /// <summary>
    /// RemoveAll destroys whatever is listed in _signs, _texs, _meshes and _mats and then empties
    /// the lists.
    /// </summary>
    private static readonly List<GameObject> _signs = [];
    private static readonly List<Texture2D> _texs = [];
    private static readonly List<Material> _mats = [];
    /// <summary>
    /// A cached property ID for the base colour, used by TintRoof's HasProperty, GetColor and
    /// SetColor calls.
    /// </summary>
    private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
    private static readonly List<Mesh> _meshes = [];

    /// <summary>
    /// A club's name as a flat sign on a stand: on the roof face by default, else along the pitch-facing
    /// front of the stand's top.
    /// </summary>
    /// <param name="logoPath">Optional club crest (PNG) — for giant signs, the crest sits beside the letters on the roof.</param>
    public static GameObject? Build(Transform stand, Vector3 pitchCentre, string text, Color fg, Color bg, int layer = -1,
        bool onRoof = true, bool giant = false, string? logoPath = null)
    {
        // Returns null on a missing stand or blank text, and again further down when no renderer
        // qualifies or no material has a _BaseMap.
        if (stand == null || string.IsNullOrWhiteSpace(text)) return null;
        // Only active renderers are returned; the loop also skips disabled ones and any renderer
        // that is not a MeshRenderer.
        var renderers = stand.GetComponentsInChildren<Renderer>(false);
        Bounds? roof = null, all = null;
        Material? donor = null;
        foreach (var r in renderers)
        {
            if (r == null || !r.enabled || r.TryCast<MeshRenderer>() == null) continue;
            var b = r.bounds;
            // all grows to enclose every qualifying renderer, while roof grows only from those
            // under a Roof-named ancestor, so roof stays null on a roofless stand.
            all = all == null ? b : Enc(all.Value, b);
            if (IsRoof(r.transform)) roof = roof == null ? b : Enc(roof.Value, b);
            // The first material found with a _BaseMap becomes the donor, which the letter
            // materials are copied from.
            if (donor == null) foreach (var m in r.sharedMaterials) if (m != null && m.HasProperty("_BaseMap")) { donor = m; break; }
        }
        if (all == null || donor == null) return null;

        // The roof's bounds when there is a roof, else the whole stand's; the side facing the pitch picks the normal.
        var box = roof ?? all.Value;
        var c = box.center;
        var n = pitchCentre - c;
        n.y = 0;
        // Picks the axis whose offset to the pitch is larger relative to the box's half-size on
        // that axis, so a long, thin stand is judged by its short side. Example: extents x=40 and
        // z=8 with an offset of x=20 and z=10 give 0.5 against 1.25, so the normal runs along Z.
        bool alongX = Mathf.Abs(n.x) / Mathf.Max(0.01f, box.extents.x) > Mathf.Abs(n.z) / Mathf.Max(0.01f, box.extents.z);
        Vector3 normal = alongX ? new Vector3(Mathf.Sign(n.x), 0, 0) : new Vector3(0, 0, Mathf.Sign(n.z));
        float run = alongX ? box.extents.x : box.extents.z;   // centre → pitch-edge distance
        float span = (alongX ? box.size.z : box.size.x) * 0.82f;  // along-stand extent available to the sign

        if (onRoof && roof != null)
            // The letters go on the roof FACE, when one's been found.
            return BuildOnRoof(stand, renderers, box, normal, alongX, text, fg, bg, layer, donor,
                giant: giant, logoPath: logoPath);

        float aspect;
        var mesh = LetterMesh(text.Trim().ToUpperInvariant(), out aspect);
        if (mesh == null) return null;
        // The height is span over aspect, clamped to 1.6–5 m under a roof or 1.6–3.5 m without
        // one; the width is then capped at span, and the height is recomputed to keep the aspect.
        // Example: span 30, aspect 8 and no roof give 3.75 clamped to 3.5, width min(30, 28) = 28,
        // height 3.5.
        float height = Mathf.Clamp(span / Mathf.Max(1f, aspect), 1.6f, roof != null ? 5f : 3.5f);
        float width = Mathf.Min(span, height * aspect);   // never longer than the stand
        height = width / aspect;
        var go = NewLetters(stand, mesh, donor, fg, layer);
        // The sign's top sits 0.1 m below the roof's top, or 0.6 m below the stand's top without a roof.
        float topY = box.max.y - (roof != null ? 0.1f : 0.6f);
        float y = topY - height / 2f;
        // Sits 0.12 m beyond the box's pitch-side face, with its centre at the computed height.
        go.transform.position = c + normal * (run + 0.12f) + new Vector3(0, y - c.y, 0);
        // Turns the mesh's +Z away from the pitch, so its -Z face and normals look at the pitch.
        go.transform.rotation = Quaternion.LookRotation(-normal, Vector3.up);
        go.transform.localScale = new Vector3(width, height, 1f);
        return go;
    }

    /// <summary>The wordmark as a flat unit mesh: one quad per run of ink in each stencil row, with the trimmed stencil's width/height aspect.</summary>
    private static Mesh? LetterMesh(string text, out float aspect)
    {
        aspect = 1f;
        // The stencil has W, H and a row-major alpha array A; alpha above 110 counts as ink
        // everywhere in this method.
        var m = GdiText.Render(text, "Bahnschrift", 700, 72);
        bool Empty(int y) { for (int x = 0; x < m.W; x++) if (m.A[y * m.W + x] > 110) return false; return true; }
        if (m == null) return null;
        // Only rows are trimmed, and the columns keep their full width. If every row is empty, lo
        // and hi meet with h = 1, no quads are made and null is returned.
        int lo = 0, hi = m.H - 1;
        while (lo < hi && Empty(lo)) lo++;   // trim the stencil to the ink's rows
        while (hi > lo && Empty(hi)) hi--;
        int h = hi - lo + 1, w = m.W;
        aspect = (float)w / h;
        var vs = new List<Vector3>();
        var tris = new List<int>();
        var uvs = new List<Vector2>();
        for (int row = 0; row < h; row++)   // one quad per run of ink per row
        {
            int y = (lo + row) * w;
            // Stencil rows map top-down onto y from 0.5 to -0.5, and columns onto x from -0.5 to
            // 0.5, so the transform's scale alone sets the sign's width and height.
            float y0 = 0.5f - (row + 1f) / h, y1 = 0.5f - (float)row / h;
            int x = 0;
            while (x < w)
            {
                while (x < w && m.A[y + x] <= 110) x++;
                if (x >= w) break;
                int x0 = x; while (x < w && m.A[y + x] > 110) x++;   // contiguous ink along this row
                float x0f = (float)x0 / w - 0.5f, x1f = (float)x / w - 0.5f;
                int b = vs.Count;
                vs.Add(new Vector3(x0f, y0, 0)); vs.Add(new Vector3(x1f, y0, 0));
                vs.Add(new Vector3(x0f, y1, 0)); vs.Add(new Vector3(x1f, y1, 0));
                // Every quad takes the whole 0–1 UV square, which is enough because the texture is
                // a single colour.
                uvs.Add(Vector2.zero); uvs.Add(Vector2.right); uvs.Add(Vector2.up); uvs.Add(Vector2.one);
                // The winding 0,2,1 and 2,3,1 is clockwise seen from -Z, so the front faces -Z,
                // matching the normals below.
                tris.Add(b); tris.Add(b + 2); tris.Add(b + 1); tris.Add(b + 2); tris.Add(b + 3); tris.Add(b + 1);
            }
        }
        if (vs.Count == 0) return null;
        var mesh = new Mesh { name = "FM27StadiumMod_Letters" };
        // Switches to 32-bit indices past 65000 vertices, because the default 16-bit format cannot
        // address more than 65535.
        if (vs.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.SetVertices(vs.ToArray()); mesh.SetUVs(0, uvs.ToArray()); mesh.SetTriangles(tris.ToArray(), 0);
        var norm = new Vector3[vs.Count]; var tan = new Vector4[vs.Count];
        for (int i = 0; i < norm.Length; i++) { norm[i] = -Vector3.forward; tan[i] = new Vector4(1, 0, 0, -1); }
        mesh.normals = norm; mesh.tangents = tan; mesh.RecalculateBounds();
        // Recorded so RemoveAll destroys it.
        _meshes.Add(mesh);
        return mesh;
    }

    private static GameObject NewLetters(Transform stand, Mesh mesh, Material donor, Color fg, int layer)
    {
        var go = new GameObject("FM27StadiumMod_RoofText");
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>();
        go.transform.SetParent(stand, true);
        if (layer >= 0) go.layer = layer;
        // Each sign gets its own 4×4 texture filled with fg, which gives the letters a flat colour
        // through MatFix.Prepare.
        var solid = new Texture2D(4, 4, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontUnloadUnusedAsset };
        var px = new Color32[16]; for (int i = 0; i < 16; i++) px[i] = fg;
        solid.SetPixels32(px); solid.Apply(false, true);   // non-readable
        _texs.Add(solid);
        var mat = new Material(donor) { name = "FM27StadiumMod_RoofLetters" };
        _mats.Add(mat);
        // The third argument is true only when fg's brightest channel is above 0.25.
        MatFix.Prepare(mat, solid, fg.maxColorComponent > 0.25f);
        mat.SetOverrideTag("RenderType", "Opaque");
        var r = go.GetComponent<MeshRenderer>();
        r.sharedMaterial = mat; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _signs.Add(go);
        return go;
    }

    /// <summary>
    /// Build the sign on the roof FACE: the wordmark lies on the plane running from the roof's pitch edge
    /// up to its back, facing the pitch; on giant signs the club crest sits beside it.
    /// </summary>
    private static GameObject? BuildOnRoof(Transform stand, Renderer[] renderers, Bounds box, Vector3 normal, bool alongX,
        string text, Color fg, Color bg, int layer, Material donor, bool giant = false, string? logoPath = null)
    {
        // Here run is the box's full depth toward the pitch, not the half extent that Build uses.
        float run = alongX ? box.size.x : box.size.z;
        float fascia = (alongX ? box.size.z : box.size.x) * 0.86f;
        // The heights of the roof's pitch-edge band and its back band, measured from the roof meshes'
        // vertices; the bounds' top is the fallback.
        var outOfTop = box.center + normal * (run / 2);
        var inTop = box.center - normal * (run / 2);
        float outY = box.max.y; float inY = box.max.y;
        try
        {
            float ho = float.MinValue, hi = float.MinValue;
            foreach (var r in renderers)
            {
                if (r == null || !IsRoof(r.transform)) continue;
                var mf = r.GetComponent<MeshFilter>();
                var bm = mf != null ? mf.sharedMesh : null;
                // Meshes whose vertices cannot be read are skipped, leaving the bounds' top in
                // place.
                if (bm == null || !bm.isReadable) continue;
                foreach (var v in bm.vertices)
                {
                    var w = r.transform.TransformPoint(v);
                    // t runs from 0 at the back to 1 at the pitch edge; the outer 30% feeds ho and
                    // the inner 30% feeds hi. Example: with run 20, a vertex 16 m from the back
                    // gives 0.8, in the pitch-edge band.
                    float t = Vector3.Dot(w - inTop, normal) / Mathf.Max(0.01f, run);
                    if (t > 0.7f && w.y > ho) ho = w.y;   // the pitch-edge band's highest point
                    if (t < 0.3f && w.y > hi) hi = w.y;   // and the back band's
                }
            }
            if (ho > float.MinValue) outY = ho;
            if (hi > float.MinValue) inY = hi;
        }
        catch { }
        var outOf = outOfTop; outOf.y = outY;
        var into = inTop; into.y = inY;
        var drop = into - outOf;
        var axis = drop.normalized;
        // The sign's up runs from the pitch edge to the back of the roof; its face is perpendicular to that.
        var across = Vector3.Cross(Vector3.Cross(normal, Vector3.up), axis).normalized;
        if (across.y < 0) across = -across;   // face upwards, not into the roof
        var mesh = LetterMesh(text.Trim().ToUpperInvariant(), out float aspect);
        if (mesh == null) return null;
        float fall = drop.magnitude;
        var logoTex = giant && !string.IsNullOrEmpty(logoPath) ? LogoTexture(logoPath!, bg) : null;
        float slotWidth = giant ? fall * 0.86f : fall * 0.7f;
        float textWidth = giant ? fascia * 1.1f : fascia; // a giant sign may run a little wider than the roof's fascia
        // The height is limited by the slope slot and by textWidth, which is shared between the
        // letters and a 1.25-height crest allowance. Example, giant with a crest: fascia 40 gives
        // textWidth 44, fall 10 gives slot 8.6, and 44 / 9.25 = 4.76 sets the height, making the
        // width 38.05 and the crest 5.95.
        float height = Mathf.Min(slotWidth, textWidth / Mathf.Max(1f, aspect + (logoTex != null ? 1.25f : 0f)));
        float width = height * aspect;
        float logoSize = (logoTex != null ? height * 1.25f : 0f);
        float totalWidth = width + logoSize;
        if (totalWidth > textWidth) { float k = textWidth / totalWidth; width *= k; height *= k; totalWidth = textWidth; }
        // Giant signs are centred halfway up the slope; others sit half their height plus 6% of
        // the slope above the pitch edge.
        float fwd = giant ? fall * 0.5f : height * 0.5f + fall * 0.06f;   // distance up the roof from the pitch edge
        // The sign's up points along the slope toward the back, and its +Z points into the roof,
        // so the -Z face looks out of it.
        var q = Quaternion.LookRotation(-across, axis);
        var center = outOf + axis * fwd + across * 0.06f;              // just off the roof surface
        var go = NewLetters(stand, mesh, donor, fg, layer);
        go.transform.rotation = q;
        go.transform.localScale = new Vector3(width, height, 1f);
        var sideX = q * Vector3.right;
        // With a crest, the letters shift right by 0.625 heights, half the crest allowance,
        // leaving room on their left.
        go.transform.position = center + sideX * (logoTex != null ? height * 0.625f : 0f);
        if (logoTex != null)
        {
            // The crest rides beside the wordmark as its own quad on the same plane.
            var logo = new GameObject("FM27StadiumMod_RoofLogo");
            logo.AddComponent<MeshFilter>().sharedMesh = Quad;
            var lr = logo.AddComponent<MeshRenderer>();
            logo.transform.SetParent(stand, true);
            if (layer >= 0) logo.layer = layer;
            var lmat = new Material(donor) { name = "FM27StadiumMod_RoofLogo" };
            _mats.Add(lmat);
            MatFix.Prepare(lmat, logoTex, false);
            lmat.SetOverrideTag("RenderType", "Opaque");
            lr.sharedMaterial = lmat; lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Math.Max keeps a zero-height texture from dividing by zero.
            float ar = (float)logoTex.width / Math.Max(1, logoTex.height);
            float lh = height;
            float lw = lh * ar;
            if (lw > height * 1.6f) { lw = height * 1.6f; lh = lw / ar; }   // wide crests are capped
            logo.transform.rotation = q;
            logo.transform.localScale = new Vector3(lw, lh, 1f);
            // The crest's right edge ends 0.1 m plus 0.15 heights left of the letters' left edge,
            // since those letters sit 0.625 heights right of center. The crest sits a further 0.01
            // m out along across so it does not share the letters' plane.
            logo.transform.position = center - sideX * (width * 0.5f + 0.1f) + sideX * (height * 0.625f) - sideX * (lw * 0.5f + height * 0.15f) + across * 0.01f;
            _signs.Add(logo);
        }
        return go;
    }

    /// <summary>
    /// Renders text into a padded RGBA texture: ink pixels take fg with the stencil's alpha, and
    /// all others take bg with zero alpha.
    /// </summary>
    private static Texture2D? LetterTexture(string text, Color fg, Color bg, out float aspect)
    {
        aspect = 1;
        var m = GdiText.Render(text, "Bahnschrift", 700, 128);
        if (m == null) return null;
        // A W×H stencil gives a (W+24)×(H+16) texture, and aspect comes from those padded sizes.
        const int padX = 12, padY = 8;
        int iw = m.W + padX * 2, ih = m.H + padY * 2;
        var px = new Color32[iw * ih];
        var inkC = (Color32)fg; var c32Bg = (Color32)bg;
        for (int y = 0; y < ih; y++)
            for (int x = 0; x < iw; x++)
            {
                int mx = x - padX, my = ih - 1 - y - padY;  // flip to texture orientation
                byte a = mx >= 0 && mx < m.W && my >= 0 && my < m.H ? m.A[my * m.W + mx] : (byte)0;
                px[y * iw + x] = a > 0 ? new Color32(inkC.r, inkC.g, inkC.b, a) : new Color32(c32Bg.r, c32Bg.g, c32Bg.b, 0);
            }
        var tex = new Texture2D(iw, ih, TextureFormat.RGBA32, true)
        { name = "FM27StadiumMod_RoofLetters", anisoLevel = 8, wrapMode = TextureWrapMode.Clamp };
        // Builds mipmaps and keeps the pixels readable.
        tex.SetPixels32(px); tex.Apply(true, false);
        _texs.Add(tex);
        aspect = (float)iw / ih;
        return tex;
    }

    /// <summary>The club crest (PNG) flattened onto the club's base colour as an opaque texture for the roof sign's logo.</summary>
    private static Texture2D? LogoTexture(string path, Color bg)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // A 2×2 placeholder that LoadImage resizes to the PNG's own size.
            var src = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(src, File.ReadAllBytes(path), false)) return null;
            var px = src.GetPixels32();
            var k = (Color32)bg;
            for (int i = 0; i < px.Length; i++)   // ink over the club's base colour
            {
                var p = px[i]; int a = p.a;
                // Blends each pixel over bg by its alpha in integer arithmetic and makes it fully
                // opaque. Example: red 200 at alpha 128 over a bg red of 0 gives 200·128/255 =
                // 100.
                px[i] = new Color32((byte)((p.r * a + k.r * (255 - a)) / 255), (byte)((p.g * a + k.g * (255 - a)) / 255),
                                    (byte)((p.b * a + k.b * (255 - a)) / 255), 255);
            }
            var tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true) { name = "FM27StadiumMod_RoofLogo", anisoLevel = 8, wrapMode = TextureWrapMode.Clamp };
            tex.SetPixels32(px); tex.Apply(true, false);
            // Only the blended copy is kept and recorded; the decoded source is destroyed.
            UnityEngine.Object.Destroy(src);
            _texs.Add(tex);
            return tex;
        }
        catch (Exception e) { Plugin.Logger.LogWarning($"Roof logo: {e.Message}"); return null; }
    }

    /// <summary>Tint FM's own roof mesh in a club's colours (saves each material's original base colour).</summary>
    public static int TintRoof(Transform stand, Color tint, Dictionary<Material, Color> saved)
    {
        // Returns the number of materials tinted; includes inactive renderers, unlike Build.
        if (stand == null) return 0;
        int n = 0;
        foreach (var r in stand.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null || !IsRoof(r.transform)) continue;
            foreach (var m in r.materials)   // .materials instantiates a copy, so the original stays untouched
            {
                if (m == null || !m.HasProperty(BaseColor)) continue;
                // Only the first colour seen for a material is stored, so calling again does not
                // replace the original with an earlier tint.
                if (!saved.ContainsKey(m)) saved[m] = m.GetColor(BaseColor);
                m.SetColor(BaseColor, tint);
                n++;
            }
        }
        return n;
    }

    public static void RemoveAll()
    {
        // Objects are destroyed first, then the textures, meshes and materials they used; Unity
        // carries out Destroy at the end of the frame.
        foreach (var go in _signs) if (go != null) UnityEngine.Object.Destroy(go);
        _signs.Clear();
        foreach (var t in _texs) if (t != null) UnityEngine.Object.Destroy(t);
        _texs.Clear();
        foreach (var m in _meshes) if (m != null) UnityEngine.Object.Destroy(m);
        _meshes.Clear();
        foreach (var m in _mats) if (m != null) UnityEngine.Object.Destroy(m);
        _mats.Clear();
    }

    /// <summary>A unit quad (XY ±0.5 about the origin, -Z normal) shared by every roof logo image — rotated/scaled per site.</summary>
    private static Mesh? _quad;
    public static Mesh Quad => QuadMesh();
    private static Mesh QuadMesh()
    {
        // Built once and reused; DontUnloadUnusedAsset keeps it through unused-asset unloads, and
        // since it is not in _meshes, RemoveAll leaves it for later signs.
        if (_quad != null) return _quad;
        _quad = new Mesh { name = "FM27StadiumMod_Quad", hideFlags = HideFlags.DontUnloadUnusedAsset };
        _quad.vertices = new Vector3[] { new(-0.5f, -0.5f, 0), new(0.5f, -0.5f, 0), new(-0.5f, 0.5f, 0), new(0.5f, 0.5f, 0) };
        _quad.uv = new Vector2[] { new(0, 0), new(1, 0), new(0, 1), new(1, 1) };
        _quad.triangles = new int[] { 0, 2, 1, 2, 3, 1 };
        _quad.normals = new Vector3[] { -Vector3.forward, -Vector3.forward, -Vector3.forward, -Vector3.forward };
        _quad.tangents = new Vector4[] { new(1, 0, 0, -1), new(1, 0, 0, -1), new(1, 0, 0, -1), new(1, 0, 0, -1) };
        _quad.RecalculateBounds();
        return _quad;
    }

    private static bool IsRoof(Transform? t)
    {
        // Checks the transform and up to five ancestors for a name that starts with Roof, ignoring
        // case.
        for (int i = 0; t != null && i < 6; i++, t = t.parent)
            if (t.name.StartsWith("Roof", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Bounds is a struct, so the copy a is enlarged and returned, leaving the caller's value
    /// unchanged.
    /// </summary>
    private static Bounds Enc(Bounds a, Bounds b) { a.Encapsulate(b); return a; }

    /// <summary>
    /// Renders text onto an opaque plate with a 4-pixel border in bg darkened to 60%, bg inside it,
    /// and ink blended over by stencil alpha; 40×18 pixels of padding keep the text clear of the
    /// border.
    /// </summary>
    private static Texture2D? TextTexture(string text, Color fg, Color bg, out float aspect)
    {
        aspect = 1;
        var m = GdiText.Render(text, "Bahnschrift", 700, 96);
        if (m == null) return null;
        const int padX = 40, padY = 18;
        int iw = m.W + padX * 2, ih = m.H + padY * 2;
        var px = new Color32[iw * ih];
        var edgeC = (Color32)new Color(bg.r * 0.6f, bg.g * 0.6f, bg.b * 0.6f, 1f);  // opaque
        var inkC = (Color32)fg; var c32Bg = (Color32)bg;
        for (int y = 0; y < ih; y++)
            for (int x = 0; x < iw; x++)
            {
                // A darker 4-pixel border around the opaque base.
                bool edge = x < 4 || y < 4 || x >= iw - 4 || y >= ih - 4;
                var c = edge ? edgeC : c32Bg;
                int mx = x - padX, my = ih - 1 - y - padY;  // flip to texture orientation
                if (!edge && mx >= 0 && mx < m.W && my >= 0 && my < m.H)
                {
                    float t = m.A[my * m.W + mx] / 255f;
                    // Linear blend from the plate colour to the ink. Example: a channel of 0
                    // toward ink 255 at alpha 128 gives t ≈ 0.502 and a channel of 128.
                    c = new Color32((byte)(c.r + (inkC.r - c.r) * t),
                                    (byte)(c.g + (inkC.g - c.g) * t),
                                    (byte)(c.b + (inkC.b - c.b) * t), 255);
                }
                px[y * iw + x] = c;
            }
        var src = new Texture2D(iw, ih, TextureFormat.RGBA32, true)
        { name = "FM27StadiumMod_RoofText", anisoLevel = 8, wrapMode = TextureWrapMode.Clamp };
        src.SetPixels32(px); src.Apply(true, false);
        _texs.Add(src);
        aspect = (float)iw / ih;
        return src;
    }
}
