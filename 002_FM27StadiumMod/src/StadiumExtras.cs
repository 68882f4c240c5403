/*
 * Restyles a built stadium from its config in separate passes: roofs, concrete and stand dressing,
 * sun and floodlight lighting, the pitch material, and optional dugout badges. Each pass records
 * the first-seen original of every material colour, shader property or light value it changes in a
 * static dictionary. Repeated calls therefore always scale from the originals, and Restore can
 * write them back. The roof and dugout passes build a key string from all their inputs and skip
 * work while it is unchanged. They leave the key unset when something was requested but nothing
 * could be built yet, so the next Apply retries.
 */
using FM.Graphics.StadiumBuilder;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FM27StadiumMod;

/// <summary>Desktop stadium extras: roof bay tint + own-club sign, and lighting
/// dimmer / kelvin colour.</summary>
internal static class StadiumExtras
{
    /// <summary>
    /// Maps each roof-bay material to its _BaseColor before the first tint. Only the first value
    /// per material is kept, so a later re-tint never overwrites the original.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<Material, Color>
        _roofSaved = new();

    /// <summary>
    /// Holds the original colour and intensity of the sun and floodlights, captured on first touch.
    /// Multipliers always apply to these saved values, so repeated calls never compound.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<Light, (Color color, float i)>
        _lightSaved = new();

    /// <summary>
    /// Holds the original _BaseColor of each dugout material that ApplyDugouts recolours.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<Material, Color>
        _dugSaved = new();

    /// <summary>
    /// Badge objects created for dugouts; they are destroyed on every rebuild and by Restore.
    /// </summary>
    private static readonly System.Collections.Generic.List<GameObject>
        _dugBadges = new();

    /// <summary>
    /// Textures loaded from the ads folder, keyed by the file name exactly as given in config.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, Texture2D>
        _files = new();

    /// <summary>
    /// Original stand concrete colours, filled by Dressing.TintConcrete and written back at the
    /// start of every roof rebuild and by Restore.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<Material, Color>
        _concreteSaved = new();

    /// <summary>
    /// Each pass runs in its own try, so a failure in one logs a warning and the others still run.
    /// The dugout pass runs only when the experimental switch is on.
    /// </summary>
    public static void Apply(Stadium s, StadiumConfig cfg)
    {
        if (s == null || cfg == null) return;
        try { ApplyRoofs(s, cfg.Stands); }
        catch (System.Exception ex) { Plugin.Logger.LogWarning("Roofs: " + ex.Message); }
        try { ApplyLights(cfg.Lighting); }
        catch (System.Exception ex) { Plugin.Logger.LogWarning("Lights: " + ex.Message); }
        try { ApplyPitchLook(s, cfg.Pitch); }
        catch (System.Exception ex) { Plugin.Logger.LogWarning("Pitch look: " + ex.Message); }
        if (ConfigStore.Current.Experimental)
        {
            try { ApplyDugouts(s, cfg.Dugouts); }
            catch (System.Exception ex) { Plugin.Logger.LogWarning("Dugouts: " + ex.Message); }
        }
    }

    /// <summary>Put shared materials back.</summary>
    public static void Restore()
    {
        // Writes back every saved roof and concrete colour, light, pitch property and dugout
        // colour, and destroys badges, signs and the stand dressing. It nulls the roof and dugout
        // keys so the next Apply rebuilds from scratch instead of seeing an unchanged key.
        UndoRoofs();
        foreach (var (l, (c, i)) in _lightSaved)
            if (l != null) { l.color = c; l.intensity = i; }
        _lightSaved.Clear();
        _roofKey = null;
        RestorePitch();
        foreach (var (m, c) in _dugSaved)
            if (m != null) m.SetColor("_BaseColor", c);
        _dugSaved.Clear();
        foreach (var g in _dugBadges)
            if (g != null) { Object.Destroy(g.GetComponent<Renderer>().sharedMaterial); Object.Destroy(g); }
        _dugBadges.Clear();
        _dugKey = null;
    }

    // ------------------------------------------------- dugouts / team areas

    private static string _dugKey;

    /// <summary>
    /// Recolours the dugout bases and places a badge on each dugout segment under
    /// PitchSurrounds[Holder]. Everything from the previous run is undone first, so each run starts
    /// from the originals.
    /// </summary>
    private static void ApplyDugouts(Stadium s, DugoutConfig d)
    {
        var teamId = SeatColorOverride.HomeTeamId;
        // A Badge of "club", in any case, means the home team's logo. Any other non-blank value
        // except "none" is treated as a file name in the ads folder.
        bool wantClub = string.Equals(d?.Badge, "club",
            System.StringComparison.OrdinalIgnoreCase);
        var logo = wantClub ? TeamLogos.Texture(teamId) : null;
        // The key records whether the logo texture exists. A club logo that was missing last time
        // therefore changes the key once it arrives, which forces a rebuild.
        var key = $"{d?.BodyColor}|{d?.Badge}|{s.GetInstanceID()}|{logo != null}";
        if (key == _dugKey) return;
        foreach (var (m, c) in _dugSaved)
            if (m != null) m.SetColor("_BaseColor", c);
        _dugSaved.Clear();
        foreach (var g in _dugBadges)
            if (g != null) { Object.Destroy(g.GetComponent<Renderer>().sharedMaterial); Object.Destroy(g); }
        _dugBadges.Clear();
        var pitchSurrounds = s.transform.Find("PitchSurrounds[Holder]");
        // With no holder or no dugout config there is nothing to build or retry, so the key is
        // stored at once.
        if (pitchSurrounds == null || d == null) { _dugKey = key; return; }
        var overlay = logo;
        if (!wantClub && !string.IsNullOrWhiteSpace(d.Badge) && d.Badge != "none")
            overlay = LoadFile(d.Badge);
        bool hasColor = ConfigStore.TryColor(d.BodyColor, out var body);
        var pitchCentre = PitchCentre(s);
        for (int i = 0; i < pitchSurrounds.childCount; i++)
        {
            var seg = pitchSurrounds.GetChild(i);
            if (!seg.name.Contains("Dugout")) continue;
            // Uses the Bases child if present, otherwise the whole segment. Inactive renderers are
            // included so their bounds count too.
            var basesObj = seg.Find("Bases") ?? seg;
            Bounds? bounds = null;
            Material behindMat = null;
            foreach (var rend in basesObj.GetComponentsInChildren<Renderer>(true))
            {
                if (rend == null) continue;
                // Grows one world-space box over every base renderer; this box sizes and places
                // the badge.
                bounds = bounds == null ? rend.bounds : Enc(bounds.Value, rend.bounds);
                if (hasColor)
                {
                    // Colours go to the renderer's own materials. Each material's first colour is
                    // saved once so Restore and the next rebuild can undo it.
                    foreach (var m in rend.materials)
                    {
                        if (m == null || !m.HasProperty("_BaseColor")) continue;
                        if (!_dugSaved.ContainsKey(m))
                            _dugSaved[m] = m.GetColor("_BaseColor");
                        m.SetColor("_BaseColor", body);
                    }
                }
                // The first shared material with a _BaseMap becomes the template for the badge
                // material, so the badge keeps that shader.
                if (behindMat == null)
                    foreach (var m in rend.sharedMaterials)
                        if (m != null && m.HasProperty("_BaseMap")) { behindMat = m; break; }
            }
            // A segment gets no badge if there is no overlay, no renderer or no textured material.
            if (overlay == null || bounds == null || behindMat == null) continue;
            var b = bounds.Value;
            // direction from the dugout towards the pitch centre
            var outward = pitchCentre - b.center; outward.y = 0f;
            // Picks the axis along which the pitch lies farther, measured in units of the box's
            // half-size. For example, outward (10, 0, 2) with extents x 5 and z 0.5 gives 2
            // against 4, so the z axis wins.
            bool alongX = Mathf.Abs(outward.x) / System.Math.Max(0.01f, b.extents.x)
                        > Mathf.Abs(outward.z) / System.Math.Max(0.01f, b.extents.z);
            var normal = alongX ? new Vector3(Mathf.Sign(outward.x), 0, 0)
                                : new Vector3(0, 0, Mathf.Sign(outward.z));
            float depth = alongX ? b.size.x : b.size.z;
            // Badge height is 45% of the box height, held to 0.5–1.4; a box 2 units tall gives
            // 0.9.
            float size = Mathf.Clamp(b.size.y * 0.45f, 0.5f, 1.4f);
            var go = new GameObject("FM27StadiumMod_DugoutBadge");
            go.AddComponent<MeshFilter>().sharedMesh = RoofSign.Quad;
            go.AddComponent<MeshRenderer>();
            go.transform.SetParent(seg, true);
            // Places the badge 0.06 inside the face on the side away from the pitch, raised by 12%
            // of the box height above its centre. Its forward axis points away from the pitch.
            go.transform.position = b.center - normal * (depth / 2f - 0.06f) + Vector3.up * (b.size.y * 0.12f);
            go.transform.rotation = Quaternion.LookRotation(-normal, Vector3.up);
            // Width follows the texture's aspect ratio, so a 512×256 logo at height 0.9 is 1.8
            // wide. The Max(1, height) guard avoids dividing by zero.
            go.transform.localScale = new Vector3(size * ((float)overlay.width / System.Math.Max(1, overlay.height)), size, 1f);
            var mat = new Material(behindMat) { name = "FM27StadiumMod_DugoutBadge" };
            MatFix.Prepare(mat, overlay, false);
            MatFix.AlphaClip(mat, 0.4f);
            go.GetComponent<Renderer>().sharedMaterial = mat;
            _dugBadges.Add(go);
        }
        // When the club logo is wanted but not yet available, the key stays unset and the whole
        // pass reruns on the next Apply.
        if (!wantClub || logo != null) _dugKey = key;
    }

    /// <summary>
    /// Reads a file from the ads folder once and caches it. A missing file, or an image that fails
    /// to decode, returns null without caching, so it is tried again next time.
    /// </summary>
    private static Texture2D LoadFile(string file)
    {
        if (_files.TryGetValue(file, out var t) && t != null) return t;
        var path = System.IO.Path.Combine(Plugin.DataDir, "ads", file);
        if (!System.IO.File.Exists(path)) return null;
        // The texture is RGBA32 with mipmaps. DontUnloadUnusedAsset keeps the cached texture alive
        // through asset unloads, and clamp wrapping stops edge pixels repeating.
        t = new Texture2D(2, 2, TextureFormat.RGBA32, true) { hideFlags = HideFlags.DontUnloadUnusedAsset };
        t.wrapMode = TextureWrapMode.Clamp;
        if (!ImageConversion.LoadImage(t, System.IO.File.ReadAllBytes(path))) { Object.Destroy(t); return null; }
        _files[file] = t;
        return t;
    }

    /// <summary>
    /// Bounds is a struct, so the argument is a copy and the union has to be returned rather than
    /// written back.
    /// </summary>
    private static Bounds Enc(Bounds a, Bounds b) { a.Encapsulate(b); return a; }

    // ------------------------------------------------ pitch surface & look

    private static readonly System.Collections.Generic.Dictionary<string, object>
        _pitchSaved = new();
    /// <summary>
    /// This is the pitch material whose originals are in _pitchSaved, which maps property keys to
    /// boxed values. A different material triggers a restore and a fresh capture.
    /// </summary>
    private static Material _pitchMat;

    /// <summary>
    /// Writes each saved entry back to _pitchMat according to its boxed type. It then forgets both,
    /// so the next pitch starts a fresh capture.
    /// </summary>
    private static void RestorePitch()
    {
        if (_pitchMat != null)
            foreach (var (p, v) in _pitchSaved)
                if (v is Color c) _pitchMat.SetColor(p, c);
                else if (v is float f) _pitchMat.SetFloat(p, f);
                else if (v is Texture t) _pitchMat.SetTexture(p[1..], t); // key "T" + property
        _pitchSaved.Clear();
        _pitchMat = null;
    }

    /// <summary>
    /// Returns the first value ever read for a property. It must run before that property is first
    /// Set, or the modified value would be saved as the original.
    /// </summary>
    private static float OrigF(Material m, string p)
    {
        if (!_pitchSaved.ContainsKey(p)) _pitchSaved[p] = m.GetFloat(p);
        return (float)_pitchSaved[p];
    }

    private static Texture OrigT(Material m, string p)
    {
        // Texture keys get a T prefix so they never collide with a colour or float saved under the
        // same property name.
        var key = "T" + p;
        if (!_pitchSaved.ContainsKey(key)) _pitchSaved[key] = m.GetTexture(p);
        return _pitchSaved[key] as Texture;
    }

    private static readonly System.Collections.Generic.Dictionary<string, Texture>
        _groundTex = new();
    /// <summary>
    /// Time of the last scan in unscaled seconds; starting at -100 lets the first lookup scan at
    /// once.
    /// </summary>
    private static float _groundScanAt = -100f;

    private static Texture Ground(string family, string kind)
    {
        var key = family + "|" + kind;
        if (_groundTex.TryGetValue(key, out var t) && t != null) return t;
        // On a miss, all loaded textures are rescanned at most once every 10 seconds, because the
        // scan walks every loaded texture and the wanted ones may not be loaded yet.
        if (Time.unscaledTime - _groundScanAt < 10f) return null;
        _groundScanAt = Time.unscaledTime;
        foreach (var tx in Resources.FindObjectsOfTypeAll<Texture2D>())
        {
            if (tx == null || !tx.name.StartsWith("T_SDM_GEN_Pitch_", System.StringComparison.Ordinal)) continue;
            foreach (var f in new[] { "Natural_Ryegrass", "Natural_Kentucky", "Artificial_Hybrid", "Sand_Compact" })
                if (tx.name.Contains(f))
                {
                    // The name suffix gives the kind, so a name ending in _N is filed as family|N;
                    // other suffixes are ignored.
                    var kd = tx.name.EndsWith("_COL") ? "COL" : tx.name.EndsWith("_N") ? "N"
                           : tx.name.EndsWith("_HAOS") ? "HAOS" : null;
                    if (kd != null) _groundTex[f + "|" + kd] = tx;
                }
        }
        return _groundTex.TryGetValue(key, out t) ? t : null;
    }

    /// <summary>
    /// These are alternative names for the same colour slot; every one the shader has is set.
    /// </summary>
    private static readonly string[] BaseCol = { "_BaseColorized", "_BaseColor_Map", "_BaseMap" };
    private static readonly string[] BlendCol = { "_BlendColorized", "_BaseColorBlend" };

    /// <summary>
    /// Points one ground layer, base or blend, at a family's textures. Both "orig" and a family
    /// with no texture found fall back to the saved original, so switching back restores the stock
    /// look.
    /// </summary>
    private static void GroundLayer(Material m, bool blend, string family)
    {
        var cols = blend ? BlendCol : BaseCol;
        var normal = blend ? "_NormalBlend" : "_Normal";
        var ha = blend ? "_HAOMBlend" : "_HAOM";
        foreach (var p in cols)
        {
            if (!m.HasProperty(p)) continue;
            var o = OrigT(m, p); var t = family == "orig" ? o : Ground(family, "COL") ?? o;
            if (m.GetTexture(p) != t) m.SetTexture(p, t);
        }
        // Normal and height/AO maps follow the same rule, using the N and HAOS kinds.
        foreach (var (p, k) in new[] { (normal, "N"), (ha, "HAOS") })
        {
            if (!m.HasProperty(p)) continue;
            var o = OrigT(m, p); var t = family == "orig" ? o : Ground(family, k) ?? o;
            if (m.GetTexture(p) != t) m.SetTexture(p, t);
        }
    }

    private static Color OrigC(Material m, string p)
    {
        if (!_pitchSaved.ContainsKey(p)) _pitchSaved[p] = m.GetColor(p);
        return (Color)_pitchSaved[p];
    }

    /// <summary>
    /// Returns true only if the shader has the property with the requested type, so Set never
    /// writes the wrong type.
    /// </summary>
    private static bool Is(Material m, string p, UnityEngine.Rendering.ShaderPropertyType t)
    {
        if (!m.HasProperty(p)) return false;
        var pt = m.shader.GetPropertyType(m.shader.FindPropertyIndex(p));
        return pt == t ||
               // a float request also accepts range properties
               (t == UnityEngine.Rendering.ShaderPropertyType.Float
                && pt == UnityEngine.Rendering.ShaderPropertyType.Range);
    }

    /// <summary>
    /// Drives the DynamicPitch material from the pitch config. Every written value is derived from
    /// a saved original, so the same config always gives the same look.
    /// </summary>
    private static void ApplyPitchLook(Stadium s, PitchConfig p)
    {
        var dyn = s.GetComponentInChildren<DynamicPitch>(true);
        var m = dyn != null ? dyn.PitchMaterial : null;
        if (m == null) return; // no dynamic pitch — nothing touched
        // A new material means a new stadium: the old material gets its values back and capture
        // starts over.
        if (_pitchMat != m) { RestorePitch(); _pitchMat = m; }
        var FLOAT = UnityEngine.Rendering.ShaderPropertyType.Float;
        var COLOR = UnityEngine.Rendering.ShaderPropertyType.Color;

        // Surface type: switch the ground textures and drive the grass blend layers.
        var surface = (p?.Surface ?? "natural").ToLowerInvariant();
        // Wear 100 maps to 1. The surface cases below then change it: hybrid halves it, and sparse
        // raises it to at least 1.8.
        float wear = (p?.Wear ?? 100) / 100f;
        // Each surface sets the base layer, the blend layer and the wear. Artificial and dirt drop
        // the blend strength to zero, and village lays ryegrass over sand.
        switch (surface)
        {
            case "artificial": GroundLayer(m, false, "Artificial_Hybrid"); GroundLayer(m, true, "orig"); wear = 0f; break;
            case "hybrid": GroundLayer(m, false, "Natural_Kentucky"); GroundLayer(m, true, "orig"); wear *= 0.5f; break;
            case "sparse": GroundLayer(m, false, "orig"); GroundLayer(m, true, "Sand_Compact"); wear = System.Math.Max(wear, 1.8f); break;
            case "village": GroundLayer(m, false, "Sand_Compact"); GroundLayer(m, true, "Natural_Ryegrass"); wear = System.Math.Max(wear, 1.4f); break;
            case "dirt": GroundLayer(m, false, "Sand_Compact"); GroundLayer(m, true, "Sand_Compact"); wear = 0f; break;
            default: GroundLayer(m, false, "orig"); GroundLayer(m, true, "orig"); break;
        }
        // Heating caps wear at 0.35 except on dirt and village; for example, sparse 1.8 becomes
        // 0.35.
        if (p?.Heating == true && surface != "dirt" && surface != "village") wear = System.Math.Min(wear, 0.35f);
        // Blend and mask strength are the originals times wear, held to 0–1; an original of 0.5
        // with wear 1.8 gives 0.9.
        foreach (var bp in new[] { "_BlendStrength", "_MaskStrength" })
            if (Is(m, bp, FLOAT))
                Set(m, bp, Mathf.Clamp01(OrigF(m, bp) * wear));

        if (Is(m, "_BaseColor", COLOR))
        {
            var o = OrigC(m, "_BaseColor");
            var tint = o;
            // The tint is rescaled so its brightest channel matches the original's, then mixed in
            // at 60%. For example, original (0.2, 0.4, 0.1) with tint (0, 1, 0) scales the tint to
            // (0, 0.4, 0) and gives (0.08, 0.4, 0.04).
            if (ConfigStore.TryColor(p?.GrassTint, out var gt))
                tint = Color.Lerp(o, gt * (o.maxColorComponent / System.Math.Max(0.01f, gt.maxColorComponent)), 0.6f);
            // Surface shifts are applied on top of the tint: artificial turns greener, sparse
            // yellower and dirt browner.
            if (surface == "artificial") tint = Color.Lerp(tint, new Color(tint.r * 0.85f, tint.g * 1.12f, tint.b * 0.85f, tint.a), 0.8f);
            else if (surface == "sparse") tint = Color.Lerp(tint, new Color(tint.r * 1.08f, tint.g * 1.02f, tint.b * 0.8f, tint.a), 0.6f);
            else if (surface == "dirt") tint = Color.Lerp(tint, new Color(tint.r * 1.05f, tint.g * 0.92f, tint.b * 0.8f, tint.a), 0.5f);
            Set(m, "_BaseColor", tint);
        }

        // Saves the original before the first write. With no valid line colour configured, a saved
        // original is written back, so clearing the setting undoes an earlier colour.
        if (Is(m, "_LineColor", COLOR) && ConfigStore.TryColor(p?.LineColor, out var lc))
        {
            OrigC(m, "_LineColor");
            Set(m, "_LineColor", lc);
        }
        else if (_pitchSaved.TryGetValue("_LineColor", out var original))
            Set(m, "_LineColor", (Color)original);
        // The width percent, held to 60–160, scales the original thickness; a setting of 200 is
        // treated as 160, giving 1.6 times.
        if (Is(m, "_LineThickness", FLOAT))
            Set(m, "_LineThickness", OrigF(m, "_LineThickness") * Mathf.Clamp(p?.LineWidth ?? 100, 60, 160) / 100f);
        var ls = (p?.LineStyle ?? "normal").ToLowerInvariant();
        // Sharp multiplies the original sharpness by 2.2, chalk softens it to 45%, and anything
        // else keeps it. For chalk, the alpha written below is at most 60% of the original, so 1
        // becomes 0.6.
        if (Is(m, "_LineSharpness", FLOAT))
            Set(m, "_LineSharpness", OrigF(m, "_LineSharpness") *
                (ls == "sharp" ? 2.2f : ls == "chalk" ? 0.45f : 1f));
        // Chalk line: also fade the line colour through its alpha.
        if (Is(m, "_LineColor", COLOR) && ls == "chalk")
        { var lcc = m.GetColor("_LineColor"); Set(m, "_LineColor", new Color(lcc.r, lcc.g, lcc.b, Mathf.Min(lcc.a, OrigC(m, "_LineColor").a * 0.6f))); }

        // Without heating the originals are written back, so turning heating off restores any snow
        // or frost.
        foreach (var prop in new[] { "_SnowIntensity", "_Snow", "_Frost", "_FrostIntensity" })
            if (Is(m, prop, FLOAT))
                Set(m, prop, p?.Heating == true ? 0f : OrigF(m, prop)); // heated pitch: no snow/frost
    }

    /// <summary>
    /// Both overloads write only when the value differs, so repeated Apply calls leave unchanged
    /// properties alone.
    /// </summary>
    private static void Set(Material m, string p, float v)
    { if (!Mathf.Approximately(m.GetFloat(p), v)) m.SetFloat(p, v); }
    private static void Set(Material m, string p, Color v)
    { if (m.GetColor(p) != v) m.SetColor(p, v); }

    // ---------------------------------------------------------- roofs

    /// <summary>Stand transform for a slot name; anything unknown is the top stand.</summary>
    public static Transform SlotTransform(Stadium s, string slot) => slot switch
    {
        "bottom" => s.BottomStand, "left" => s.LeftStand, "right" => s.RightStand,
        "topLeft" => s.TopLeftStand, "topRight" => s.TopRightStand,
        "bottomLeft" => s.BottomLeftStand, "bottomRight" => s.BottomRightStand,
        _ => s.TopStand
    };

    /// <summary>
    /// Input key of the last completed roof pass; null forces a rebuild.
    /// </summary>
    private static string _roofKey;

    /// <summary>Writes back the roof and concrete colours and destroys the signs and the stand
    /// dressing of the last roof pass.</summary>
    private static void UndoRoofs()
    {
        foreach (var (m, c) in _roofSaved)
            if (m != null) m.SetColor("_BaseColor", c);
        _roofSaved.Clear();
        RoofSign.RemoveAll(); // covers "colour cleared" too
        StandDecor.Clear();
        Dressing.ForgetBoards();
        foreach (var (m, c) in _concreteSaved)
            if (m != null) m.SetColor("_BaseColor", c);
        _concreteSaved.Clear();
    }

    private static void ApplyRoofs(Stadium s, StandsConfig st)
    {
        // A comma list of slots flagged for renovation, such as "left,right"; it feeds the key and
        // counts as a request.
        var renovating = st?.Slots == null ? "" : string.Join(",",
            System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(st.Slots,
                x => x.Value?.Renovation == true), x => x.Key));
        var cfg = ConfigStore.For(s.StadiumID);
        // Combines every input that affects this pass with the flag store version and the stadium
        // instance. Any setting change, a new stadium or new flags therefore forces a full
        // rebuild.
        var key = st == null ? "" :
            $"{st.RoofColor}|{st.RoofText}|{st.RoofTextSlot}|{st.RoofTextColor}|{st.RoofTextBg}|{st.RoofTextMode}|{st.RoofLogo}|{st.SeatText}|{st.SeatTextSlot}|{(st.SeatTexts == null ? "" : string.Join(",", System.Linq.Enumerable.Select(st.SeatTexts, x => x.Key + "=" + x.Value)))}|{st.SeatTextColor}|{st.SeatSecondaryColor}|{renovating}|{st.ConcreteColor}|{st.Flags}|{st.FlagSlots}|{st.FlagPoles}|{string.Join(",", st.FlagList ?? System.Array.Empty<string>())}|{st.BigFlag}|{st.Scoreboard}|{st.ScoreboardStyle}|{cfg?.Pitch?.Surround}|{cfg?.Dugouts?.Style}|{cfg?.Dugouts?.BodyColor}|{FlagStore.Version}|{s.GetInstanceID()}";
        if (key == _roofKey) return;
        // Undoes everything from the last pass before building, so removed settings leave nothing
        // behind.
        UndoRoofs();
        // With no stands config, the undo above is the whole job.
        if (st == null) { _roofKey = key; return; }

        int applied = 0;
        // The roof colour is tried on all eight slots, and applied counts the tinted parts.
        if (ConfigStore.TryColor(st.RoofColor, out var roofCol))
            foreach (var slot in new[] { "top", "bottom", "left", "right",
                "topLeft", "topRight", "bottomLeft", "bottomRight" })
                applied += RoofSign.TintRoof(SlotTransform(s, slot), roofCol, _roofSaved);

        if (!string.IsNullOrWhiteSpace(st.RoofText))
        {
            // Text defaults to white. The background falls back from RoofTextBg to SeatColor to a
            // dark red, and that red is also used when parsing fails.
            ConfigStore.TryColor(st.RoofTextColor ?? "#FFFFFF", out var txt);
            if (!ConfigStore.TryColor(st.RoofTextBg ?? st.SeatColor ?? "#B00000", out var bg))
                bg = new Color(0.7f, 0f, 0f);
            var pitchCentre = PitchCentre(s);
            // The slot list is comma-separated, with blanks dropped and spaces trimmed, so "top,
            // bottom" builds two signs. Both "roof" and "giant" mode set onRoof ("front" puts the
            // letters along the stand's front), and only "giant" sets the giant flag.
            foreach (var slot in (st.RoofTextSlot ?? "top")
                .Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
                if (RoofSign.Build(SlotTransform(s, slot), pitchCentre, st.RoofText, txt, bg,
                    onRoof: st.RoofTextMode is "roof" or "giant",
                    giant: st.RoofTextMode == "giant", logoPath: RoofLogoPath(st)) != null)
                    applied++;
        }
        applied += Decor(s, st);

        // This is true when anything at all was requested; flags and the scoreboard count unless
        // they are "none".
        bool requested = ConfigStore.TryColor(st.RoofColor, out _)
                    || !string.IsNullOrWhiteSpace(st.RoofText)
                    || SeatTextPlan(st).Count > 0
                    || renovating.Length > 0
                    || st.ConcreteColor != null
                    || (st.Flags ?? "none") != "none" || st.FlagPoles == true || st.BigFlag == true
                    || (st.Scoreboard ?? "none") != "none";
        // Leaving the key unset makes the next Apply repeat the whole pass.
        if (!requested || applied > 0) _roofKey = key; // keep retrying until the bays exist
        if (applied > 0) Plugin.Logger.LogInfo($"Roofs: tint/sign applied ({applied})");
    }

    /// <summary>ads/ file that should become the sign/roof logo, or null.</summary>
    public static string RoofLogoPath(StandsConfig st)
        => string.IsNullOrWhiteSpace(st?.RoofLogo)
            ? null : System.IO.Path.Combine(Plugin.DataDir, "ads", st.RoofLogo);

    /// <summary>Seat texts, renovation dressing and the stadium dressing;
    /// returns the number of parts built.</summary>
    private static int Decor(Stadium s, StandsConfig st)
    {
        // Seat texts and renovation run in one try and the stadium dressing in another, so a
        // failure in one still lets the other build. The return value is the sum of parts built.
        int n = 0;
        var centre = PitchCentre(s);
        try
        {
            var textCol = SeatTextColour(st);
            foreach (var (slot, text) in SeatTextPlan(st))
            {
                int k = StandDecor.SeatText(SlotTransform(s, slot), centre, text, textCol);
                Plugin.Logger.LogInfo($"Seat text '{text}' on {slot}: {k} part(s)");
                n += k;
            }
            // Renovation: construction dressing on the flagged slots.
            if (st.Slots != null)
                foreach (var (slot, e) in st.Slots)
                    if (e?.Renovation == true)
                        n += StandDecor.Construction(SlotTransform(s, slot), centre);
        }
        catch (System.Exception ex) { Plugin.Logger.LogWarning("Stand decor: " + ex.Message); }
        try { n += Dress(s, st, centre); }
        catch (System.Exception ex) { Plugin.Logger.LogWarning("Stadium dressing: " + ex.Message); }
        return n;
    }

    private static int Dress(Stadium s, StandsConfig st, Vector3 centre)
    {
        // Builds concrete tint, flags, poles, a big flag, scoreboards, the pitch surround and
        // dugout shelters, each adding its part count to n.
        int n = 0;
        var cfg = ConfigStore.For(s.StadiumID);
        // Home colours passed to the flag builders.
        var bg = GoalWatcher.HomeBg;
        var fg = GoalWatcher.HomeFg;
        // Concrete tint on every stand slot.
        var sides = new[] { "top", "bottom", "left", "right" };
        // Concrete tint covers all eight slots, saving originals into _concreteSaved.
        if (ConfigStore.TryColor(st.ConcreteColor, out var cc))
            foreach (var slot in System.Linq.Enumerable.Concat(sides,
                new[] { "topLeft", "topRight", "bottomLeft", "bottomRight" }))
                n += Dressing.TintConcrete(SlotTransform(s, slot), cc, _concreteSaved);

        // made is passed by reference through every hanging-flag and pole call, so they share one
        // running value.
        int made = 0;
        var flags = st.Flags ?? "none";
        // "countries"/"mixed" fall back to "custom".
        if (flags is "countries" or "mixed") flags = "custom";
        Dressing.CustomList = st.FlagList;
        if (flags != "none")
            foreach (var slot in SeatSlots(st.FlagSlots ?? "all"))
                n += Dressing.HangingFlags(SlotTransform(s, slot), centre, flags, bg, fg, ref made);
        // Poles go on the four main stands; with hanging flags off, they use the "turkey" set.
        if (st.FlagPoles == true)
            foreach (var slot in sides)
                n += Dressing.RoofPoles(SlotTransform(s, slot), centre,
                    flags == "none" ? "turkey" : flags, bg, fg, ref made);
        if (st.BigFlag == true)
        {
            // one big pole over the combined bounds of the four main stands
            Bounds? all = null;
            // Takes the union of the geometry bounds of the four main stands. Stands with no
            // geometry are skipped, and no pole is built if none have any.
            foreach (var slot in sides)
            {
                var sec = SlotTransform(s, slot);
                if (sec != null && Dressing.Geometry(sec, centre, out var b, out _, out _, out _, out _))
                    all = all == null ? b : Enc(all.Value, b);
            }
            if (all != null)
                n += Dressing.BigPole(s.TopStand, all.Value, centre,
                    FlagStore.Get("tr-draw"));
        }

        // Scoreboard placement.
        var sb = st.Scoreboard ?? "none";
        var sbStyle = st.ScoreboardStyle ?? "led";
        // "ends" matches both of the first two lines and builds boards on left and right. "corner"
        // uses the left stand with the last argument true.
        if (sb is "left" or "ends") n += Dressing.Scoreboard(SlotTransform(s, "left"), centre, sbStyle, false);
        if (sb is "right" or "ends") n += Dressing.Scoreboard(SlotTransform(s, "right"), centre, sbStyle, false);
        if (sb == "opposite") n += Dressing.Scoreboard(SlotTransform(s, "bottom"), centre, sbStyle, false);
        if (sb == "corner") n += Dressing.Scoreboard(SlotTransform(s, "left"), centre, sbStyle, true);

        // —— pitch surround.
        var dyn = s.GetComponentInChildren<DynamicPitch>(true);
        // Runs only when a DynamicPitch exists and a surround is configured; the top stand
        // supplies the donor.
        if (dyn != null && !string.IsNullOrEmpty(cfg?.Pitch?.Surround))
            n += Dressing.Surround(dyn.transform, StandDecor.Donor(s.TopStand), cfg.Pitch.Surround);

        // —— dugout / team-area style, in the configured body colour.
        var dug = cfg?.Dugouts?.Style;
        // Shelters are built only for the modern and box styles; an unparsable body colour falls
        // back to light grey.
        if (dug == "modern" || dug == "box")
        {
            var body = ConfigStore.TryColor(cfg.Dugouts.BodyColor, out var dc)
                ? dc : new Color(0.75f, 0.75f, 0.78f);
            var holder = s.transform.Find("PitchSurrounds[Holder]");
            if (holder != null)
                for (int i = 0; i < holder.childCount; i++)
                {
                    var seg = holder.GetChild(i);
                    if (seg.name.Contains("Dugout"))
                        n += Dressing.DugoutShelter(seg, centre, dug, body);
                }
        }
        return n;
    }

    /// <summary>Seat text colour: the text colour, else the
    /// legacy secondary colour, else white.</summary>
    public static Color SeatTextColour(StandsConfig st)
        => ConfigStore.TryColor(st?.SeatTextColor, out var c) ? c
         : ConfigStore.TryColor(st?.SeatSecondaryColor, out var s) ? s
         : Color.white;

    /// <summary>What to write where: the SeatTexts list, or the uniform
    /// SeatText fallback. Slot "all" expands to the four main stands so
    /// slogans repeat around the whole ground.</summary>
    public static System.Collections.Generic.List<(string slot, string text)> SeatTextPlan(StandsConfig st)
    {
        // A non-empty SeatTexts map wins even if every entry is blank, in which case the plan is
        // empty. Texts are trimmed.
        var plan = new System.Collections.Generic.List<(string slot, string text)>();
        if (st?.SeatTexts != null && st.SeatTexts.Count > 0)
        {
            foreach (var (k, v) in st.SeatTexts)
                if (!string.IsNullOrWhiteSpace(v)) plan.Add((k, v.Trim()));
            return plan; // a present SeatTexts list is authoritative
        }
        // Otherwise the single text goes on each slot SeatSlots returns, so "ends" gives left and
        // right.
        if (!string.IsNullOrWhiteSpace(st?.SeatText))
            foreach (var slot in SeatSlots(st.SeatTextSlot))
                plan.Add((slot, st.SeatText.Trim()));
        return plan;
    }

    /// <summary>
    /// Matches in lower case; null or unknown names fall back to top, and only the four main stands
    /// are ever returned.
    /// </summary>
    public static string[] SeatSlots(string slot)
        => (slot ?? "top").ToLowerInvariant() switch
        {
            "bottom" => new[] { "bottom" },
            "ends" => new[] { "left", "right" },
            "left" => new[] { "left" },
            "right" => new[] { "right" },
            "all" => new[] { "top", "bottom", "left", "right" },
            _ => new[] { "top" },
        };

    /// <summary>Blackbody colour for a kelvin temperature, normalised to the
    /// brightest channel (dimming is the intensity slider's job).</summary>
    public static Color KelvinToRgb(int kelvin)
    {
        // The kelvin value is held to 1500–12000 and divided by 100, so 3000 K gives t = 30.
        float t = Mathf.Clamp(kelvin, 1500, 12000) / 100f;
        // Each channel comes from a curve fitted on 0–255. At t = 30, red is 255, green is
        // 99.47·ln 30 − 161.12 ≈ 177 and blue is 138.52·ln 20 − 305.04 ≈ 110.
        float r = t <= 66 ? 255 : 329.698727446f * Mathf.Pow(t - 60, -0.1332047592f);
        float g = t <= 66 ? 99.4708025861f * Mathf.Log(t) - 161.1195681661f
                          : 288.1221695283f * Mathf.Pow(t - 60, -0.0755148492f);
        // Blue is zero at or below 1900 K and full from 6600 K. At 6600 K green also clamps to
        // 255, so the result is white.
        float b = t >= 66 ? 255 : t <= 19 ? 0
                          : 138.5177312231f * Mathf.Log(t - 10) - 305.0447927307f;
        var c = new Color(Mathf.Clamp(r, 0, 255) / 255f, Mathf.Clamp(g, 0, 255) / 255f,
                          Mathf.Clamp(b, 0, 255) / 255f);
        // Dividing by the brightest channel makes that channel 1; the 3000 K example becomes about
        // (1, 0.69, 0.43).
        float m = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
        return m > 0 ? new Color(c.r / m, c.g / m, c.b / m) : Color.white;
    }

    /// <summary>
    /// A light counts as a floodlight if it or any ancestor is named MatchLights.
    /// </summary>
    private static bool IsFloodlight(Light l)
    {
        for (var p = l.transform; p != null; p = p.parent)
            if (p.name == "MatchLights") return true;
        return false;
    }

    /// <summary>
    /// Returns the DynamicPitch position, or else the stadium root. Signs, badges and dressing use
    /// it to know which way faces the pitch.
    /// </summary>
    private static Vector3 PitchCentre(Stadium s)
    {
        var dyn = s.GetComponentInChildren<DynamicPitch>(true);
        return dyn != null ? dyn.transform.position : s.transform.position;
    }

    private static void ApplyLights(LightingConfig lc)
    {
        if (Effects.ShowActive) return; // the show owns the lamps

        // The sun is dimmable too. Saved lights come back when both sliders
        // are at 100 and no kelvin is set.
        float sun = Mathf.Clamp(lc?.Sun ?? 100, 30, 200) / 100f;
        // Only directional lights named Sun are dimmed. The setting is held to 30–200%, so Sun 50
        // gives half the saved intensity.
        foreach (var l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
        {
            if (l == null || l.type != LightType.Directional || l.name != "Sun") continue;
            if (!_lightSaved.TryGetValue(l, out var o))
                o = _lightSaved[l] = (l.color, l.intensity);
            float want = o.i * sun;
            if (!Mathf.Approximately(l.intensity, want)) l.intensity = want;
        }
        // A zero, negative or unset kelvin leaves floodlight colours at their originals.
        bool kelvin = (lc?.Kelvin ?? 0) > 0;
        var rgb = kelvin ? KelvinToRgb(lc.Kelvin.Value) : Color.white;
        float mult = Mathf.Clamp(lc?.Intensity ?? 100, 30, 200) / 100f;
        // At neutral settings every saved light gets its original values back and the dictionary
        // is emptied, so the next change captures afresh.
        if (!kelvin && Mathf.Approximately(mult, 1f) && Mathf.Approximately(sun, 1f))
        {
            foreach (var (l, (c, i)) in _lightSaved)
                if (l != null) { l.color = c; l.intensity = i; }
            _lightSaved.Clear();
            return;
        }
        // MatchLights only: floodlights take the kelvin colour and the
        // intensity multiplier.
        foreach (var l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
        {
            // Floodlights take the kelvin colour or their own original colour, and their original
            // intensity times the multiplier; a setting of 150 on an original of 2 gives 3.
            if (l == null || !IsFloodlight(l)) continue;
            if (!_lightSaved.TryGetValue(l, out var o))
                o = _lightSaved[l] = (l.color, l.intensity);
            var want = kelvin ? rgb : o.color;
            if (l.color != want) l.color = want;
            float wi = o.i * mult;
            if (!Mathf.Approximately(l.intensity, wi)) l.intensity = wi;
        }
    }

}
