/*
 * Keeps copies of a club's advert textures that outlast the game's own. Store turns each texture
 * into a readable copy through the GPU, writes the copies as numbered PNGs in the team's folder
 * and keeps them in memory. Get serves the memory copy or rebuilds it from those PNGs. StoreLater
 * holds one pending request, which Tick, polled repeatedly, carries out once five seconds of
 * unscaled time have passed.
 */
namespace FM27StadiumMod;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

/// <summary>
/// Club advert textures, cached in memory and saved to disk per team.
/// </summary>
internal static class GameAdCache
{
    /// <summary>
    /// Per-team lists; Store replaces an entry whole, and Get fills one from disk.
    /// </summary>
    private static readonly Dictionary<long, List<Texture2D>> _mem = new();

    private static string Dir(long team) =>
        Path.Combine(Plugin.DataDir, "cache", "ads", team.ToString());

    /// <summary>
    /// Adverts held here are stored by Tick five seconds after StoreLater was called.
    /// </summary>
    private static long _laterTeam;
    private static List<Texture>? _later;
    private static float _laterAt;
    public static void StoreLater(long team, IReadOnlyList<Texture> ads)
    {
        _laterTeam = team;
        // Copies the list so later changes by the caller do not alter what is stored.
        _later = new List<Texture>(ads);
        // Unscaled time keeps counting while timeScale is zero. A new call replaces any pending
        // one: called for team 7 at 12 s and team 9 at 14 s, only team 9 is stored, at 19 s or
        // later.
        _laterAt = Time.unscaledTime + 5f;
    }

    public static void Tick()
    {
        if (_later == null || Time.unscaledTime < _laterAt) return;
        var list = _later;
        // Cleared before storing so the request runs only once.
        _later = null;
        Store(_laterTeam, list);
    }

    public static void Store(long team, IReadOnlyList<Texture> ads)
    {
        // Team numbers of zero or below and empty lists are ignored, leaving any earlier cache for
        // that team untouched.
        if (team <= 0 || ads == null || ads.Count == 0) return;
        try
        {
            var safe = new List<Texture2D>();
            var dir = Dir(team);
            Directory.CreateDirectory(dir);
            // Old PNGs are removed first so a shorter list leaves no files from a previous store.
            foreach (var f in Directory.GetFiles(dir, "*.png")) File.Delete(f);
            int i = 0;
            foreach (var a in ads)
            {
                // Entries that Il2CppInterop cannot cast to Texture2D are skipped.
                if (a == null || a.TryCast<Texture2D>() == null) continue;
                // The live texture may be compressed and not readable; re-read it.
                var readable = Readable(a);
                if (readable == null) continue;
                safe.Add(readable);
                // i advances only when a file is written, so names run 00, 01, 02 without gaps,
                // and the padding keeps Get's sorted load in store order.
                File.WriteAllBytes(Path.Combine(dir, $"{i++:00}.png"),
                    ImageConversion.EncodeToPNG(readable));
            }
            _mem[team] = safe;
            Plugin.Logger.LogInfo($"Club adverts cached for team {team}: {safe.Count}");
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"Advert cache: {e.Message}");
        }
    }

    public static List<Texture2D>? Get(long team)
    {
        if (team <= 0) return null;
        if (_mem.TryGetValue(team, out var m)) return m.Count > 0 ? m : null;
        try
        {
            var dir = Dir(team);
            if (!Directory.Exists(dir)) return null;
            var list = new List<Texture2D>();
            // Sorting the paths restores the order Store wrote them in.
            foreach (var f in Directory.GetFiles(dir, "*.png").OrderBy(x => x))
            {
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                { hideFlags = HideFlags.DontUnloadUnusedAsset };
                t.wrapMode = TextureWrapMode.Repeat;
                if (ImageConversion.LoadImage(t, File.ReadAllBytes(f), false)) list.Add(t);
                else UnityEngine.Object.Destroy(t);
            }
            _mem[team] = list;
            return list.Count > 0 ? list : null;
        }
        catch
        {
            // Read or decode errors return null without caching, so a later call tries the disk
            // again.
            return null;
        }
    }

    private static Texture2D? Readable(Texture src)
    {
        if (src == null) return null;
        // Blitting into a temporary render texture lets the GPU turn a compressed or non-readable
        // source into plain ARGB32 pixels.
        var rt = RenderTexture.GetTemporary(src.width, src.height, 0,
            RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        var prev = RenderTexture.active;
        try
        {
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            var t = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false)
            { hideFlags = HideFlags.DontUnloadUnusedAsset };
            t.wrapMode = TextureWrapMode.Repeat;
            // ReadPixels copies from the active render texture, which is why rt is made active
            // first.
            t.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
            t.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return t;
        }
        finally
        {
            // Puts back whichever render texture was active and returns rt to Unity's pool, even
            // when reading fails.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
        }
    }
}
