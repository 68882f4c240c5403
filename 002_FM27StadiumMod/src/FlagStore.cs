/*
 * Supplies flag textures by code. Get returns a cached texture or loads a PNG from the disk cache;
 * failing that, it starts a background download and returns null for now. Downloads run on the
 * thread pool, write the PNG to disk and queue the bytes. Tick, polled later, turns the queued
 * bytes into textures and bumps Version so callers can ask again. The Turkish variant and
 * two-colour team flags are drawn pixel by pixel instead of downloaded, and every texture is
 * marked DontUnloadUnusedAsset so unused-asset sweeps leave it in place.
 */
namespace FM27StadiumMod;

using System.Collections.Concurrent;
using System.Net.Http;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Logging;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

/// <summary>
/// Fetches and caches country flag PNGs (flagcdn.com, sized w160) as textures.
/// </summary>
internal static class FlagStore
{
    /// <summary>Country codes as used by the flag CDN.</summary>
    public static readonly string[] Countries = { "af", "al", "dz", "ad", "ao", "ag", "ar", "am", "au", "at", "az", "bs", "bh", "bd", "bb", "by", "be", "bz", "bj", "bt", "bo", "ba", "bw", "br", "bn", "bg", "bf", "bi", "cv", "kh", "cm", "ca", "cf", "td", "cl", "cn", "co", "km", "cg", "cd", "cr", "ci", "hr", "cu", "cy", "cz", "dk", "dj", "dm", "do", "ec", "eg", "sv", "gq", "er", "ee", "sz", "et", "fj", "fi", "fr", "ga", "gm", "ge", "de", "gh", "gr", "gd", "gt", "gn", "gw", "gy", "ht", "hn", "hu", "is", "in", "id", "ir", "iq", "ie", "il", "it", "jm", "jp", "jo", "kz", "ke", "ki", "kp", "kr", "kw", "kg", "la", "lv", "lb", "ls", "lr", "ly", "li", "lt", "lu", "mg", "mw", "my", "mv", "ml", "mt", "mh", "mr", "mu", "mx", "fm", "md", "mc", "mn", "me", "ma", "mz", "mm", "na", "nr", "np", "nl", "nz", "ni", "ne", "ng", "mk", "no", "om", "pk", "pw", "pa", "pg", "py", "pe", "ph", "pl", "pt", "qa", "ro", "ru", "rw", "kn", "lc", "vc", "ws", "sm", "st", "sa", "sn", "rs", "sc", "sl", "sg", "sk", "si", "sb", "so", "za", "ss", "es", "lk", "sd", "sr", "se", "ch", "sy", "tj", "tz", "th", "tl", "tg", "to", "tt", "tn", "tr", "tm", "tv", "ug", "ua", "ae", "gb", "us", "uy", "uz", "vu", "va", "ve", "vn", "ye", "zm", "zw", "xk", "ps", "tw", "gb-eng", "gb-sct", "gb-wls", "gb-nir" };

    /// <summary>
    /// Keyed by country code, "tr-draw", or "team" plus two hex colours; only Get, Tick and Team
    /// touch it, never the download tasks.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> _tex = new();
    /// <summary>
    /// Codes whose download has been started; entries are never removed, so each code is requested
    /// at most once per run.
    /// </summary>
    private static readonly HashSet<string> _pending = new();
    /// <summary>PNG bytes fetched on worker threads, waiting for Unity to decode them.</summary>
    private static readonly ConcurrentQueue<(string code, byte[] bytes)> _arrived = new();
    private static HttpClient? _http;
    /// <summary>
    /// Number of running downloads, changed only through Interlocked because Fetch runs on several
    /// pool threads at once.
    /// </summary>
    private static int _inFlight;
    /// <summary>
    /// Goes up by one for each Tick that added textures, so a changed value means earlier null
    /// results from Get may now succeed.
    /// </summary>
    public static int Version { get; private set; }

    private static string Dir => Path.Combine(Plugin.DataDir, "cache", "flags");

    /// <summary>The flag texture, or null until it has been fetched.</summary>
    public static Texture2D? Get(string code)
    {
        // Unity's null check also catches a destroyed texture, so a destroyed entry falls through
        // and is rebuilt.
        if (_tex.TryGetValue(code, out var t) && t != null) return t;
        // This variant is always drawn locally and never touches disk or network.
        if (code == "tr-draw") return _tex[code] = Turkey();
        var file = Path.Combine(Dir, code + ".png");
        try
        {
            // A PNG saved by an earlier Fetch is decoded here on the calling thread; a file that
            // cannot be read or decoded falls through to a new download.
            if (File.Exists(file))
            {
                var loaded = Load(File.ReadAllBytes(file), code);
                if (loaded != null) return _tex[code] = loaded;
            }
        }
        catch { /* re-fetch below */ }
        // HashSet.Add returns false for a code already pending, so repeated calls while waiting
        // start only one task.
        if (_pending.Add(code))
            Task.Run(() => Fetch(code, file));
        return null;
    }

    /// <summary>
    /// Move arrived PNGs into Unity textures; Version is bumped when any were added.
    /// </summary>
    public static void Tick()
    {
        bool any = false;
        // Drains everything queued since the last call; bytes that fail to decode are dropped for
        // this run.
        while (_arrived.TryDequeue(out var a))
        {
            // A flag that Get already loaded from the freshly written file is kept, not replaced.
            if (_tex.TryGetValue(a.code, out var had) && had != null) continue;
            var tex = Load(a.bytes, a.code);
            if (tex != null) { _tex[a.code] = tex; any = true; }
        }
        if (any) Version++;
    }

    private static async Task Fetch(string code, string file)
    {
        // CompareExchange with equal values in the wait loop only reads the counter atomically,
        // and waiting tasks poll it every 150 ms.
        try
        {
            // No more than 4 downloads in flight.
            while (Interlocked.CompareExchange(ref _inFlight, 0, 0) >= 4)
                await Task.Delay(150);
            Interlocked.Increment(ref _inFlight);
            try
            {
                // One client is created on first use and shared by all downloads, each limited to
                // 15 seconds.
                _http ??= new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                var bytes = await _http.GetByteArrayAsync(
                    $"{Plugin.FlagBase.Value}/w160/{code}.png");
                Directory.CreateDirectory(Dir);
                // Written before queuing, so a later run's Get finds the file and skips the
                // network.
                File.WriteAllBytes(file, bytes);
                _arrived.Enqueue((code, bytes));
            }
            finally { Interlocked.Decrement(ref _inFlight); }
        }
        catch (Exception e)
        {
            // Timeouts, HTTP status errors and write failures are only logged, and no bytes are
            // queued for the code.
            Plugin.Logger.LogInfo($"Flag {code}: {e.Message}");
        }
    }

    private static Texture2D? Load(byte[] png, string code)
    {
        // The 2x2 size is a placeholder; LoadImage replaces it with the PNG's own dimensions.
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true)
        {
            name = "FM27StadiumMod_Flag_" + code, hideFlags = HideFlags.DontUnloadUnusedAsset,
        };
        t.anisoLevel = 4;
        t.wrapMode = TextureWrapMode.Clamp;
        // Passing false keeps the pixels readable on the CPU; a failed decode destroys the texture
        // and gives null.
        if (ImageConversion.LoadImage(t, png, false)) return t;
        UnityEngine.Object.Destroy(t);
        return null;
    }

    /// <summary>
    /// Draws the Turkish flag (crescent and star) in code.
    /// </summary>
    public static Texture2D Turkey()
    {
        const int W = 240, H = 160;
        var pixels = new Color32[W * H];
        var red = new Color32(227, 10, 23, 255);
        var white = new Color32(255, 255, 255, 255);
        // With H = 160, r = 80 is both the vertical centre and the outer circle's x, and oc = 40
        // is its radius. The cut-out circle sits at x = 90 with radius 32, and the star centre is
        // at x ≈ 133.3 with radius 20.
        float r = H * 0.5f, oc = H * 0.25f, ic = r + H * 0.0625f, o = H * 0.2f;
        float cx = r + H * 0.333f, star = H * 0.125f;
        for (int py = 0; py < H; py++)
        {
            for (int px = 0; px < W; px++)
            {
                // Sampling at the pixel centre and subtracting r puts y = 0 on the middle row; row
                // 0 gives y = -79.5.
                float x = px + 0.5f, y = py + 0.5f - r;
                // White inside the outer circle but outside the cut-out. On the middle row x =
                // 45.5 is white (1190 < 1600 and 1980 > 1024), while x = 100.5 lies inside both
                // circles and stays red.
                bool crescent = (x - r) * (x - r) + y * y < oc * oc
                             && !((x - ic) * (x - ic) + y * y < o * o);
                bool star5 = InStar(x - cx, y, star);
                pixels[py * W + px] = (crescent || star5) ? white : red;
            }
        }
        var tex = new Texture2D(W, H, TextureFormat.RGBA32, mipChain: true)
        { name = "FM27StadiumMod_Flag_tr", hideFlags = HideFlags.DontUnloadUnusedAsset };
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.SetPixels32(pixels);
        tex.Apply(updateMipmaps: true);
        return tex;
    }

    /// <summary>A two-colour flag, split into left and right halves.</summary>
    public static Texture2D Team(Color left, Color right)
    {
        // The key uses RGB hex only, so colours that differ only in alpha share one texture; red
        // and blue give "teamFF00000000FF".
        var key = "team" + ColorUtility.ToHtmlStringRGB(left) + ColorUtility.ToHtmlStringRGB(right);
        if (_tex.TryGetValue(key, out var t) && t != null) return t;
        const int W = 96, H = 64;
        var px = new Color32[W * H];
        // Columns 0 to 47 take the left colour, and 48 to 95 take the right.
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
                px[y * W + x] = x < W / 2 ? (Color32)left : (Color32)right;
        var tex = new Texture2D(W, H, TextureFormat.RGBA32, mipChain: true)
        { name = "FM27StadiumMod_Flag_team", hideFlags = HideFlags.DontUnloadUnusedAsset };
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.SetPixels32(px);
        tex.Apply(updateMipmaps: true);
        return _tex[key] = tex;
    }

    /// <summary>
    /// Five-pointed star as a polar radius test: vertices every 72 degrees.
    /// </summary>
    private static bool InStar(float x, float y, float r)
    {
        float a = Mathf.Atan2(y, x);
        float rho = Mathf.Sqrt(x * x + y * y);
        if (rho > r) return false;
        // Repeat folds the angle into one 72-degree sector, and subtracting 36 degrees gives rel
        // in [-36, 36) degrees, zero on a tip. At a = 0 rel is zero, so one tip points along +x,
        // away from the crescent.
        float rel = Mathf.Repeat(a - Mathf.PI, Mathf.PI * 2f / 5f) - Mathf.PI / 5f;
        float outer = r * 0.382f;  // 1 / (2 * (1 + cos(72deg)))
        float t = Mathf.Abs(rel) / (Mathf.PI / 5f);
        // The allowed radius falls linearly from r at a tip to the notch radius halfway between
        // tips; with r = 20 that is 20 down to about 7.6.
        float lim = Mathf.Lerp(r, outer, t);
        return rho < lim;
    }
}
