/*
 * Looks up a player's generated portrait among all loaded textures by its expected name, converts
 * it to colour cells through TeamLogos.ToCells, and caches the result per uid; the lookup runs
 * only when the Experimental option is on.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace FM27StadiumMod;

/// <summary>
/// Generated player portraits exist only as live textures, so they are found
/// by name among the loaded textures and read directly.
/// </summary>
internal static class Faces
{
    private static readonly Dictionary<int, Color32[]> _cache = new();

    /// <summary>Cells of a player's generated portrait, cached per uid; null
    /// when it isn't loaded or the option is off.</summary>
    public static Color32[]? Get(int uid)
    {
        if (uid == 0 || !ConfigStore.Current.Experimental) return null;
        if (_cache.TryGetValue(uid, out var cached)) return cached;
        Color32[]? cells = null;
        try
        {
            var wanted = "NewgenPortraitTexture-" + uid;
            foreach (var t in UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Texture>())
            {
                if (t == null || t.name != wanted) continue;
                cells = TeamLogos.ToCells(t, Vector2.one, Vector2.zero, 1f, null);
                Plugin.Logger.LogInfo($"Face found for {uid}");
                break;
            }
        }
        catch (Exception e) { Plugin.Logger.LogWarning($"Face {uid}: {e.Message}"); }
        // A miss is cached as null too, so the search over all textures runs once per uid and a
        // portrait loaded later isn't picked up.
        _cache[uid] = cells;
        return cells;
    }
}
