/*
 * Finds a stadium's advertising-board materials, paints sponsor textures over them and keeps their
 * originals so they can be put back. Apply and ApplyCentre first compare the stadium's instance id
 * with the last one seen and rescan on a change. Scan sorts materials into pitch-side boards (by
 * shader name) and stand hoardings (by material name). It records each pitch board's position so
 * FindCentre can mark the board or boards at the halfway line. It also captures the game's own
 * advert textures once into GameAds. Save must run before any texture is overwritten, because
 * Restore and RestoreOne only put back what it recorded.
 */
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using BepInEx;
using BepInEx.Core.Logging.Interpolation;
using FM.Graphics.StadiumBuilder;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.Networking;

namespace FM27StadiumMod;

internal static class AdBoards
{
    /// <summary>
    /// Name of the centre board's base texture, set by FindCentre; a centre material with no base
    /// texture leaves the previous name in place.
    /// </summary>
    public static string? CentreGameTexture;

    /// <summary>
    /// Shader property ids are resolved once and then reused for every material get, set and
    /// HasProperty call.
    /// </summary>
    static readonly int BaseMap = Shader.PropertyToID("_BaseMap");
    static readonly int AdTexture2 = Shader.PropertyToID("_AdTexture2");
    static readonly int HasTwoAds = Shader.PropertyToID("_HasTwoAds");

    /// <summary>
    /// Original textures keyed by material instance id. Save adds an entry only the first time, so
    /// repeated painting never records the mod's own textures as originals.
    /// </summary>
    static readonly Dictionary<int, Orig> _orig = new();
    static readonly List<Material> _pitch = new();
    static readonly List<Material> _stand = new();
    public static bool IsCentre(Material m) =>
        m != null && _centre.Contains(m.GetInstanceID());

    /// <summary>
    /// Instance ids of centre-board materials. FindCentre fills them, and IsCentre makes Apply
    /// leave them to ApplyCentre.
    /// </summary>
    static readonly HashSet<int> _centre = new();
    /// <summary>
    /// Maps each half of a two-material centre board to -1 or 1. It is filled only when exactly two
    /// centre materials were found.
    /// </summary>
    static readonly Dictionary<int, int> _centreSide = new();
    /// <summary>
    /// The game's advert textures. They are captured only while this list is empty, and only
    /// ForgetAll empties it.
    /// </summary>
    public static readonly List<Texture> GameAds = new();
    /// <summary>
    /// Instance id of the last scanned stadium. A different id triggers a rescan, and Forget sets
    /// it to 0 to force one.
    /// </summary>
    static int _stadium;
    /// <summary>
    /// Earliest unscaled time for another rescan while no pitch boards are known, which limits
    /// retries to one every 3 seconds.
    /// </summary>
    static float _nextScan;

    public static void Scan(Stadium s)
    {
        _pitch.Clear(); _stand.Clear(); _centre.Clear();
        // One slot per unique material instance per kind.
        var seen = new HashSet<int>();
        // World centre of the first renderer bounds found for each pitch material; FindCentre
        // works only from these points.
        var pos = new Dictionary<int, Vector3>();
        // The true argument includes inactive children, so hidden boards are found as well.
        foreach (var r in s.GetComponentsInChildren<Renderer>(true))
        {
            // Renderer.materials would cost every material two Il2Cpp calls
            // (isInstanceMaterial then material); SeatColorOverride already
            // instantiated the board material, sharedMaterials skips that.
            foreach (var m in r.sharedMaterials)
            {
                // seen spans all renderers, so a material shared by several renderers is listed
                // once.
                if (m == null || !seen.Add(m.GetInstanceID())) continue;
                var sh = m.shader;
                // Pitch boards are recognised by their shader name and stand hoardings by their
                // material name prefix; any other material is ignored.
                if (sh != null && sh.name == "FM/Adboards/Adboard") { _pitch.Add(m); pos[m.GetInstanceID()] = r.bounds.center; }
                else if (m.name.StartsWith("Static Ad Material")) _stand.Add(m);
            }
        }

        // A failure here is only logged, so the pitch and stand lists are still painted without a
        // centre board.
        try { FindCentre(s, pos); }
        catch (Exception e) { Plugin.Logger.LogWarning($"Centre board: {e.Message}"); }

        Plugin.Logger.LogInfo($"LED targets: {_pitch.Count} pitch-side board materials, {_stand.Count} stand hoarding materials");

        // Capture runs only while GameAds is empty, so a rescan after painting cannot take the
        // mod's own textures as the game's adverts.
        if (GameAds.Count == 0)
        {
            var seenTex = new HashSet<int>();
            void Take(Texture? t)
            {
                // Textures named with the mod's prefix and textures already taken are skipped.
                if (t == null || t.name.StartsWith("FM27StadiumMod") || !seenTex.Add(t.GetInstanceID())) return;
                var t2 = t.TryCast<Texture2D>();
                // TryCast yields null for anything that is not a Texture2D. Names ending in _RT or
                // containing "effect" are also dropped.
                if (t2 == null || t.name.EndsWith("_RT") || t.name.IndexOf("effect", StringComparison.OrdinalIgnoreCase) >= 0) return;
                // Boards are wide strips (2697x168 in Full HD) and non-square stand
                // frames; the square pitch-net canvases and 1x1 placeholders are not ads.
                if (t.width < 64 || t.height < 16 || t.width > 4096 || t.height > 4096) return;
                GameAds.Add(t2);
            }
            // Pitch boards may carry a second advert in _AdTexture2, so both slots are taken.
            foreach (var m in _pitch) { Take(m.GetTexture(BaseMap)); if (m.HasProperty(AdTexture2)) Take(m.GetTexture(AdTexture2)); }
            foreach (var m in _stand) Take(m.GetTexture(BaseMap));
            if (GameAds.Count > 0)
            {
                Plugin.Logger.LogInfo($"Game adverts captured: {string.Join(", ", GameAds.Select(t => t.name))}");
                // The capture is handed to GameAdCache only outside branded competitions and with
                // the Experimental option on.
                if (!SeatColorOverride.IsBrandedCompetition && ConfigStore.Current.Experimental)
                    GameAdCache.StoreLater(SeatColorOverride.HomeTeamId, GameAds);
            }
        }
    }

    // The board in the middle of one touchline: the dugouts' side, or the side
    // opposite the camera on fields without dugouts.
    static void FindCentre(Stadium s, Dictionary<int, Vector3> pos)
    {
        // With fewer than four board positions the sides cannot be told, so no centre board is
        // marked.
        if (pos.Count < 4) return;

        // The pitch transform is the world origin and not the pitch centre when
        // the pitch itself is generated (level designer), so the centre line is
        // derived from the surroundings instead.
        var pitch = s.GetComponentInChildren<DynamicPitch>(true);
        // c is the reference point that every Across and Along offset is measured from.
        var c = pitch != null ? pitch.transform.position : s.transform.position;

        // The bounding box of the boards gives the pitch's long axis. For example, boards spanning
        // x from -60 to 60 and z from -40 to 40 give longX true, so Across measures z and Along
        // measures x.
        float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
        foreach (var p in pos.Values)
        {
            minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
            minZ = Mathf.Min(minZ, p.z); maxZ = Mathf.Max(maxZ, p.z);
        }
        var longX = maxX - minX > maxZ - minZ;
        float Across(Vector3 v) => longX ? v.z - c.z : v.x - c.x;
        float Along(Vector3 v) => longX ? v.x - c.x : v.z - c.z;

        // du sums the across offsets of the dugouts, and its sign picks the touchline.
        float du = 0; int nd = 0;
        var holder = s.transform.Find("PitchSurrounds[Holder]");
        for (int i = 0; holder != null && i < holder.childCount; i++)
        {
            var ch = holder.GetChild(i);
            if (ch.name.Contains("Dugout")) { du += Across(ch.position); nd++; }
        }
        var by = "dugouts";
        // When there are no dugouts, or when their offsets nearly cancel (total within 0.5), the
        // camera's position decides the side instead.
        if (nd == 0 || Mathf.Abs(du) < 0.5f)
        {
            var cam = Camera.main;
            if (cam == null) { Plugin.Logger.LogInfo("Centre board: no dugouts or camera to tell the sides"); return; }
            du = Across(cam.transform.position); by = "camera";
        }

        // The camera looks across the pitch at the opposite touchline.
        var side = by == "camera" ? -Mathf.Sign(du) : Mathf.Sign(du);
        float depth = 0;
        foreach (var p in pos.Values)
            if (Mathf.Sign(Across(p)) == side) depth = Mathf.Max(depth, Mathf.Abs(Across(p)));

        // Every board on that touchline, then the one nearest the halfway line.
        int best = 0; float bestD = float.MaxValue;
        var far = new List<(int id, float d)>();
        foreach (var kv in pos)
        {
            var across = Across(kv.Value);
            // Boards on the other side, or less than 25 units across from c, are skipped, so only
            // boards out on the chosen touchline remain.
            if (Mathf.Sign(across) != side || Mathf.Abs(across) < 25) continue;
            var d = Mathf.Abs(Along(kv.Value));
            far.Add((kv.Key, d));
            // best keeps the board nearest the halfway line, measured along the pitch.
            if (d < bestD) { bestD = d; best = kv.Key; }
        }
        if (far.Count == 0) return;

        // The boards go in behind the goals too; coincident positions are the
        // same ad's material split per primitive, anything within a metre or
        // two of centre is the same board end-on between two others.
        _centre.Add(best);
        // For example, with bestD 0.3, a board at 1.6 differs by 1.3 and joins the centre; one at
        // 2.0 differs by 1.7 and does not.
        foreach (var (id, d) in far)
            if (id != best && d - bestD < 1.5f) _centre.Add(id);

        _centreSide.Clear();
        // Halves are assigned only for exactly two materials; one material or three or more get no
        // side and show the league image.
        if (_centre.Count == 2)
        {
            // The two halves of one board are split by the halfway line, so
            // the side is told from the seat nearer that line.
            var lane = longX ? new Vector3(0, 0, side) : new Vector3(side, 0, 0);
            var normal = Vector3.Cross(Vector3.up, lane);
            foreach (var id in _centre)
                _centreSide[id] = Vector3.Dot(pos[id] - c, normal) < 0 ? -1 : 1;
        }

        // Every centre material is checked against the pitch list; the last one with a base
        // texture sets the name.
        foreach (var id in _centre)
            foreach (var m in _pitch)
                if (m != null && m.GetInstanceID() == id)
                    CentreGameTexture = m.GetTexture(BaseMap)?.name ?? CentreGameTexture;
        Plugin.Logger.LogInfo($"Centre board: {_centre.Count} board(s) on the far touchline (side from {by}, {nd} dugouts), {bestD:0.0} m from halfway, pitch long axis {(longX ? "x" : "z")}");
    }

    // Replaces an existing centre board: a picked home-team logo overrides the
    // vanilla image, and switching back restores the original.
    public static void ApplyCentre(Stadium s, Texture? league, Texture? left = null, Texture? right = null)
    {
        if (s == null) return;
        // Rescans when the stadium changed, or when no pitch boards were found and the 3-second
        // throttle has passed. _orig is cleared only on a change, because its entries belong to
        // the old stadium's materials.
        if (s.GetInstanceID() != _stadium || (_pitch.Count == 0 && Time.unscaledTime > _nextScan))
        {
            if (s.GetInstanceID() != _stadium) _orig.Clear();
            _stadium = s.GetInstanceID();
            _nextScan = Time.unscaledTime + 3f;
            Scan(s);
        }
        foreach (var m in _pitch)
        {
            if (!IsCentre(m)) continue;
            // A null league image means the original should come back. The saved entry is dropped,
            // so a later paint saves the original afresh.
            if (league == null)
            {
                if (_orig.TryGetValue(m.GetInstanceID(), out var o)) { RestoreOne(o); _orig.Remove(m.GetInstanceID()); }
                continue;
            }
            // Each half gets its own team's crest when the fixture is known:
            // one image per half, as the scan found the two board materials.
            var tex = league;
            // Separate crests are used only when both crests are given and the material has a
            // side. Otherwise both halves show the league image.
            if (left != null && right != null
                && _centreSide.TryGetValue(m.GetInstanceID(), out var side))
                tex = side < 0 ? left : right;
            // A board already showing this texture is skipped, which avoids needless texture sets.
            if (m.GetTexture(BaseMap) == tex) continue;
            Save(m);
            m.SetTexture(BaseMap, tex);
            if (m.HasProperty(AdTexture2)) m.SetTexture(AdTexture2, tex);
            // HasTwoAds is set to 1 while the same texture goes into both slots; RestoreOne puts
            // back the saved value.
            if (m.HasProperty(HasTwoAds)) m.SetFloat(HasTwoAds, 1f);
        }
    }

    static void RestoreOne(Orig o)
    {
        if (o.Mat == null) return;
        o.Mat.SetTexture(BaseMap, o.T1);
        if (o.Mat.HasProperty(AdTexture2)) o.Mat.SetTexture(AdTexture2, o.T2);
        if (o.Mat.HasProperty(HasTwoAds)) o.Mat.SetFloat(HasTwoAds, o.Two);
    }

    // Applied on Stadium.Initialiser.UpdateFromLevelDesigner, the native
    // (re)build entry point, and on a slow timer: the vanilla boards are
    // already grey by that point and stand over the hoardings gets rebuilt on
    // weather changes.
    public static void Apply(Stadium s, AdsConfig cfg, IReadOnlyList<Texture> texs)
    {
        // texs must hold at least one texture, because the band index below is taken modulo n.
        int n = texs.Count;
        // Catch a stadium change that re-initialised in place: the previous
        // one's materials are already vanilla and must not be saved as ours.
        var id = s.GetInstanceID();
        // This uses the same rescan rule as ApplyCentre. Both methods share _stadium and
        // _nextScan, so whichever runs first does the scan.
        if (id != _stadium || (_pitch.Count == 0 && Time.unscaledTime > _nextScan))
        {
            if (id != _stadium) _orig.Clear();
            _stadium = id;
            _nextScan = Time.unscaledTime + 3f;
            Scan(s);
        }
        // Boards group into bands along the lines so each advert is a run of
        // neighbours, large enough to carry a whole sponsor.
        var per = Math.Max(1, (int)Math.Ceiling(_pitch.Count / (float)Math.Max(1, n)));
        if (cfg.Pitchside)
        {
            for (int i = 0; i < _pitch.Count; i++)
            {
                var m = _pitch[i];
                if (IsCentre(m)) continue;
                // Bands follow the order of the scan list, and a skipped centre board still uses
                // up its place in a band.
                var tex = texs[(i / per) % n];
                if (m == null) continue;

                // The stock material is grey only because the vanilla ad's
                // atlas tile is empty: the same board reads the player's side
                // through _AdTexture2, and it is blue elsewhere for a reason.
                // Replacing both slots makes the board itself carry the ads,
                // so the blue run stays blue and red/white runs stay theirs.
                bool cur1 = m.GetTexture(BaseMap) == tex;
                // A material with no second slot counts as already matching in that slot.
                bool cur2 = !m.HasProperty(AdTexture2) || m.GetTexture(AdTexture2) == tex;
                if (cur1 && cur2) continue;
                Save(m);
                m.SetTexture(BaseMap, tex);
                if (m.HasProperty(AdTexture2)) m.SetTexture(AdTexture2, tex);
                if (m.HasProperty(HasTwoAds)) m.SetFloat(HasTwoAds, 1f);
            }
        }
        if (cfg.Stands)
        {
            for (int i = 0; i < _stand.Count; i++)
            {
                var m = _stand[i];
                // Stand hoardings are offset by one. For example, with 3 textures, stand 0 shows
                // texture 1, stand 1 texture 2 and stand 2 texture 0.
                var tex = texs[(i + 1) % n];
                if (m == null || m.GetTexture(BaseMap) == tex) continue;
                Save(m);
                m.SetTexture(BaseMap, tex);
            }
        }
    }

    /// <summary>
    /// Records the material's textures and HasTwoAds value before the first change. A missing
    /// property is stored as null or 0.
    /// </summary>
    static void Save(Material m)
    {
        var id = m.GetInstanceID();
        if (_orig.ContainsKey(id)) return;
        _orig[id] = new Orig { Mat = m, T1 = m.GetTexture(BaseMap), T2 = m.HasProperty(AdTexture2) ? m.GetTexture(AdTexture2) : null, Two = m.HasProperty(HasTwoAds) ? m.GetFloat(HasTwoAds) : 0 };
    }

    /// <summary>
    /// Returns every changed material to its recorded state and empties the record, so the next
    /// painting saves the originals again.
    /// </summary>
    public static void Restore()
    {
        foreach (var o in _orig.Values)
        {
            RestoreOne(o);
        }
        _orig.Clear();
    }

    // A new campaign may reuse material instances that still point at
    // another campaign's stadium; their originals are gone, so they must
    // not be mistaken for already-painted material or captured as such.
    public static void Forget()
    {
        _orig.Clear();
        _pitch.Clear();
        _stand.Clear();
        _centre.Clear();
        // Zero never equals a live stadium id, so the next Apply or ApplyCentre rescans. GameAds
        // is left as it is.
        _stadium = 0;
    }

    // Everything seen this session is gone, including the captured ad images;
    // see SeatColorOverride.ResetOwnerCrest for the leak this prevents.
    public static void ForgetAll()
    {
        Forget();
        GameAds.Clear();
    }

    /// <summary>
    /// The original state of one material: T1 is _BaseMap, T2 is _AdTexture2 and Two is the
    /// HasTwoAds value.
    /// </summary>
    sealed class Orig
    {
        public Material? Mat;
        public Texture? T1, T2;
        public float Two;
    }
}
