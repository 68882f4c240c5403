/*
 * Loads club logos by id on demand and turns each into a 32x32 Color32 grid. Get serves cached
 * grids and starts at most one asynchronous load per id, run as a coroutine on the
 * StadiumController instance. The loader calls OnLogo, which converts the texture through ToCells
 * and stores both the grid and the 128x128 read-back texture under the id. Until then Get and
 * Texture return null and callers ask again later.
 */
using System;
using System.Collections.Generic;
using BepInEx.Unity.IL2CPP.Utils;
using FM.Graphics.Utility;
using SI.Bindable;
using SI.MatchTypes;
using UnityEngine;

namespace FM27StadiumMod
{
    /// <summary>
    /// Real club logos on the LED boards: each logo's texture is blitted to a
    /// small temporary RenderTexture, read back with ReadPixels in RGBA32, and
    /// resampled into a 32x32 cell grid, centred by its aspect ratio.
    /// </summary>
    internal static class TeamLogos
    {
        public const int Size = 32;
        private static readonly Dictionary<long, Color32[]> _cells = new Dictionary<long, Color32[]>();
        private static readonly Dictionary<long, Texture2D> _texs = new Dictionary<long, Texture2D>();
        /// <summary>
        /// An id stays here after a load that finds no texture or throws, so Get keeps returning
        /// null for it without loading again.
        /// </summary>
        private static readonly HashSet<long> _requested = new HashSet<long>();
        // Logos kept alive for the life of the process.
        private static readonly List<Logo> _keep = new List<Logo>();

        /// <summary>Cells once loaded, else null (the caller shows nothing
        /// for this board this frame and simply asks again next tick).</summary>
        public static Color32[] Get(long id)
        {
            // Ids of zero or below, or Experimental off, never start a load.
            if (id <= 0 || !ConfigStore.Current.Experimental) return null;
            if (_cells.TryGetValue(id, out var cells)) return cells;
            if (_requested.Add(id)) Request(id);
            return null;
        }

        private static void Request(long id)
        {
            // LoadTeamLogoAsync is a coroutine; run it on the controller.
            var host = StadiumController.Instance;
            // Forgetting the id lets the next Get try again.
            if (host == null) { _requested.Remove(id); return; } // retry once the host exists
            try
            {
                Action<Logo> cb = logo => OnLogo(id, logo);
                var routine = LogoLoader.LoadTeamLogoAsync(
                    id, 0L, Color.white, Color.grey, Color.black, cb);
                host.StartCoroutine(routine);
            }
            catch (Exception ex) { Plugin.Logger.LogWarning($"Team logo {id}: {ex.Message}"); }
        }

        private static void OnLogo(long id, Logo logo)
        {
            try
            {
                var tex = logo?.GetTexture();
                if (tex == null) { Plugin.Logger.LogInfo($"Team logo {id}: none"); return; }
                Vector2 scale = logo.Scale, off = logo.Offset;
                // A non-positive scale component falls back to the whole texture, unshifted.
                if (scale.x <= 0f || scale.y <= 0f) { scale = Vector2.one; off = Vector2.zero; }
                _cells[id] = ToCells(tex, scale, off, logo.AspectRatio, t => _texs[id] = t);
                Plugin.Logger.LogInfo($"Team logo {id}: {tex.name} {tex.width}x{tex.height}");
            }
            catch (Exception ex) { Plugin.Logger.LogWarning($"Team logo {id}: {ex.Message}"); }
            finally { if (logo != null) _keep.Add(logo); }
        }

        /// <summary>Whole-texture view of a logo. Null when the logo hasn't
        /// loaded yet.</summary>
        public static Texture2D Texture(long id)
        {
            // Called only to start the load on first use.
            Get(id);
            return _texs.TryGetValue(id, out var t) ? t : null;
        }

        /// <summary>Blit with the logo's scale/offset, resample, and centre
        /// in the 32x32 grid by aspect (transparent padding on the short
        /// axis). <paramref name="keep"/> receives the read-back texture when
        /// given; otherwise it is destroyed.</summary>
        internal static Color32[] ToCells(Texture tex, Vector2 scale, Vector2 off, float aspect, Action<Texture2D> keep = null)
        {
            var rt = RenderTexture.GetTemporary(128, 128, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var prev = RenderTexture.active;
            var read = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            try
            {
                RenderTexture.active = rt;
                GL.Clear(true, true, new Color(0f, 0f, 0f, 0f)); // transparent, not rt's prior contents
                RenderTexture.active = prev;
                // Copies only the part of the logo selected by scale and offset, stretched over
                // the 128x128 target.
                Graphics.Blit(tex, rt, scale, off);
                RenderTexture.active = rt;
                // ReadPixels reads the active render texture, so rt is made active first; Apply
                // keeps the pixels readable for GetPixelBilinear.
                read.ReadPixels(new Rect(0, 0, 128, 128), 0, 0);
                read.Apply(false, false);

                // Aspects of 0.05 or less count as square. Aspect 2 gives w=32, h=16 and oy=8,
                // filling rows 8 to 23; aspect 0.5 gives a 16-wide band from column 8. Cells left
                // untouched stay fully transparent.
                float a = aspect > 0.05f ? aspect : 1f;
                int w = a >= 1f ? Size : Mathf.RoundToInt(Size * a);
                int h = a >= 1f ? Mathf.RoundToInt(Size / a) : Size;
                int ox = (Size - w) / 2, oy = (Size - h) / 2;
                var cells = new Color32[Size * Size];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        cells[(oy + y) * Size + ox + x] = read.GetPixelBilinear((x + .5f) / w, (y + .5f) / h);
                return cells;
            }
            finally
            {
                // Runs on success and failure alike; the read-back texture goes to keep when one
                // is given and is destroyed otherwise.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                if (keep != null)
                {
                    read.wrapMode = TextureWrapMode.Clamp;
                    read.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    keep(read);
                }
                else UnityEngine.Object.Destroy(read);
            }
        }
    }
}
