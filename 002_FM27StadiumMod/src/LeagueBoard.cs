/*
 * Builds and caches the competition board textures. The competition name comes from
 * CompetitionName, which Texture receives as its name argument. Texture takes its colours from
 * Colours, fills a vertically shaded background with two stripes, blends the uppercased name in
 * over it, and can crop one half of a double-width render. Finished textures are kept in _cache,
 * keyed by name and part, so a board is drawn once per name and part.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace FM27StadiumMod;

/// <summary>Draws the board that carries the competition's name in its livery.</summary>
internal static class LeagueBoard
{
    private const int W = 1536;
    private const int H = 192;

    public static string CompetitionName
    {
        get
        {
            // The next competition comes first and the user's division is the fallback; a blank
            // result becomes null.
            var name = ClubDirectory.NextCompetition;
            if (string.IsNullOrWhiteSpace(name)) name = ClubDirectory.User.Division;
            return string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        }
    }

    // (base, accent, text) — the competition's own livery where it has one.
    public static (Color32 bg, Color32 accent, Color32 text) Colours(string name)
    {
        // Matching is by substring on the lowercased name, and the first hit wins, so the order of
        // the checks decides overlaps; any unmatched name, or null, gets the dark default.
        var l = (name ?? "").ToLowerInvariant();
        if (l.Contains("premier league")) return (new Color32(56, 0, 60, 255), new Color32(255, 255, 255, 255), new Color32(0, 255, 133, 255));
        if (l.Contains("süper lig") || l.Contains("super lig")) return (new Color32(200, 16, 46, 255), new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255));
        if (l.Contains("1. lig") || l.Contains("1.lig")) return (new Color32(0, 51, 102, 255), new Color32(255, 255, 255, 255), new Color32(230, 30, 40, 255));
        if (l.Contains("2. lig") || l.Contains("3. lig")) return (new Color32(10, 70, 60, 255), new Color32(255, 255, 255, 255), new Color32(255, 200, 0, 255));
        if (l.Contains("laliga") || l.Contains("la liga") || l.Contains("primera")) return (new Color32(255, 75, 68, 255), new Color32(255, 255, 255, 255), new Color32(20, 20, 30, 255));
        if (l.Contains("serie a")) return (new Color32(0, 40, 110, 255), new Color32(255, 255, 255, 255), new Color32(0, 200, 120, 255));
        if (l.Contains("bundesliga")) return (new Color32(210, 0, 10, 255), new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255));
        if (l.Contains("ligue 1")) return (new Color32(10, 25, 60, 255), new Color32(218, 225, 26, 255), new Color32(218, 225, 26, 255));
        if (l.Contains("eredivisie")) return (new Color32(255, 102, 0, 255), new Color32(255, 255, 255, 255), new Color32(20, 20, 30, 255));
        if (l.Contains("championship") || l.Contains("league one") || l.Contains("league two")) return (new Color32(0, 30, 80, 255), new Color32(255, 255, 255, 255), new Color32(240, 200, 0, 255));
        if (l.Contains("portugal") || l.Contains("primeira")) return (new Color32(0, 45, 95, 255), new Color32(255, 255, 255, 255), new Color32(0, 190, 120, 255));
        return (new Color32(8, 14, 34, 255), new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255));
    }

    /// <summary>Part 0 is a single panel; any other part is the left (negative) or right
    /// half of a board twice as wide.</summary>
    public static Texture2D Texture(string name, int part = 0)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var key = name + "|" + part;
        // The Unity null check also rejects a cached texture that has been destroyed, so it is
        // drawn again.
        if (_cache.TryGetValue(key, out var hit) && hit != null) return hit;

        var (bg, accent, text) = Colours(name);
        // A split board is drawn at twice the width so the name runs across both halves, and each
        // half is cropped out afterwards.
        int pw = part == 0 ? W : 3072;
        var px = new Color32[pw * H];
        for (int py = 0; py < H; py++)
        {
            // Darker towards the top and bottom edges.
            float lift = 1f - Mathf.Abs(py - 96f) / H * 0.5f;
            var c = new Color32((byte)Mathf.Min(255, bg.r * lift), (byte)Mathf.Min(255, bg.g * lift), (byte)Mathf.Min(255, bg.b * lift), 255);
            // The stripes, rows 10–14 and 177–181, take the text colour, while the lettering below
            // takes the accent colour.
            bool band = (py >= 10 && py < 15) || (py >= 177 && py < 182);
            for (int x = 0; x < pw; x++) px[py * pw + x] = band ? text : c;
        }

        // The Turkish culture uppercases i as İ, so it is used only for a Turkish name (one with a
        // Turkish letter or the word Lig); any other name keeps its plain I.
        var tr = Regex.IsMatch(name ?? "", @"[ıİğĞşŞ]|\bLigi?\b");
        var m = GdiText.Render((name ?? "").ToUpper(tr ? new CultureInfo("tr-TR") : CultureInfo.InvariantCulture), "Bahnschrift SemiBold Condensed", 600, 104);
        if (m != null)
        {
            // This leaves at least 80 px each side and never enlarges: a 2000 px wide mask on a
            // 1536 px panel gives sc = 0.688, tw = 1376 and x0 = 80.
            float sc = Mathf.Min(1f, (pw - 160f) / m.W);
            int tw = (int)(m.W * sc), th = (int)(m.H * sc), x0 = (pw - tw) / 2, y0 = (H - th) / 2;
            for (int py = 0; py < th; py++)
                for (int x = 0; x < tw; x++)
                {
                    // Nearest-neighbour sampling maps each output pixel back into the mask by
                    // dividing by sc.
                    byte a = m.A[(int)(py / sc) * m.W + (int)(x / sc)];
                    if (a == 0) continue;
                    // The row index is flipped because SetPixels32 fills from the bottom row
                    // upward.
                    int k = (H - 1 - y0 - py) * pw + x0 + x;
                    var d = px[k];
                    // Mask coverage linearly blends the pixel towards the accent colour: a = 255
                    // gives the accent exactly, and a = 0 was skipped.
                    px[k] = new Color32((byte)(d.r + (accent.r - d.r) * a / 255), (byte)(d.g + (accent.g - d.g) * a / 255), (byte)(d.b + (accent.b - d.b) * a / 255), 255);
                }
        }

        var full = px;
        if (part != 0)
        {
            px = new Color32[W * H];
            // Negative parts take columns 0–1535 and positive parts take columns 1536–3071.
            int cx = part < 0 ? 0 : W;
            for (int y = 0; y < H; y++) System.Array.Copy(full, y * pw + cx, px, y * W, W);
        }

        // DontUnloadUnusedAsset keeps the cached texture alive through unused-asset unloads.
        var t = new Texture2D(W, H, TextureFormat.RGBA32, true, false) { name = "FM27StadiumMod_LeagueBoard", hideFlags = HideFlags.DontUnloadUnusedAsset };
        t.anisoLevel = 8;
        t.wrapMode = TextureWrapMode.Clamp; // x=0 and x=1 are not the same edge of a panel
        t.filterMode = FilterMode.Trilinear;
        t.SetPixels32(px);
        t.Apply(updateMipmaps: true, makeNoLongerReadable: false);
        _cache[key] = t;
        Plugin.Logger.LogInfo($"League board: \"{name}\" part {part}");
        return t;
    }

    /// <summary>
    /// Entries are only added or replaced, never removed.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> _cache = new();
}
