/*
 * Spawns confetti and firework pieces as small lit quads and animates them from Tick, which the
 * host must call every frame, and runs a floodlight show over the lamps found under the
 * MatchLights rig. Confetti and Fireworks first call Ready, which creates the shared root object
 * and picks a donor material from the stadium. Every piece, its materials and the root are
 * destroyed once the last piece has lived out its Life. StartLightShow saves each lamp's colour
 * and intensity, Tick rewrites them by a timed pattern or by music loudness when a clip is
 * playing, and StopLightShow restores them and stops any music.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using FM.Graphics;
using StadiumBuilder = FM.Graphics.StadiumBuilder;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Networking;

namespace FM27StadiumMod;

/// <summary>
/// Goal celebrations: confetti and fireworks around the ring, plus a
/// floodlight light show. Particles are plain lit planes.
/// </summary>
internal static class Effects
{
    /// <summary>
    /// Parent of every spawned quad; created by Ready and destroyed by Tick once no pieces remain,
    /// which also destroys any children still under it.
    /// </summary>
    private static GameObject? _root;
    /// <summary>
    /// Material from the stadium that every effect material is copied from; found once by Ready and
    /// kept afterwards.
    /// </summary>
    private static Material? _donor;
    /// <summary>
    /// Show length in seconds, counted from _showStart; TickMusic replaces it with the clip length
    /// clamped to 15–120 s.
    /// </summary>
    private static float _showLen;
    private static Color _showA, _showB;
    /// <summary>
    /// Pending audio load started by StartMusic and polled by TickMusic until isDone.
    /// </summary>
    private static UnityWebRequest? _musicReq;
    private static AudioSource? _music;
    private static GameObject? _musicGo;
    /// <summary>
    /// Reused 256-sample buffer for GetOutputData, so no array is allocated per frame.
    /// </summary>
    private static Il2CppStructArray<float>? _buf;
    private static float _level;                 // smoothed loudness 0..1
    private static float _peak = 0.05f;          // slow-release peak used to normalise
    /// <summary>
    /// Time of the last counted beat; beats closer than 0.25 s to it are ignored.
    /// </summary>
    private static float _lastBeat;
    /// <summary>
    /// Only its parity is used: each beat swaps which of two neighbouring lamps gets colour A or B.
    /// </summary>
    private static int _beatCount;
    /// <summary>
    /// Shared two-sided quad mesh built once by DoubleQuad; it is not among the assets destroyed on
    /// cleanup.
    /// </summary>
    private static Mesh? _dq;

    public static bool ShowActive { get; private set; }

    /// <summary>
    /// Spawns 450 pieces on an ellipse 44–56 units out in x and 64–74 in z, 15–25 units above the
    /// pitch centre. Each starts with a slow random drift, a fall of 1.2–2.2 units/s and a 0.8
    /// units/s pull towards the centre, plus a random start delay of up to 1.5 s so the pieces
    /// don't all appear at once.
    /// </summary>
    public static void Confetti(StadiumBuilder.Stadium s, Color a, Color b)
    {
        if (!Ready(s)) return;
        var centre = Centre(s);
        // Three new materials per call; they are tracked in _assets and destroyed with the root.
        var mats = new[] { Mat(a), Mat(b), Mat(Color.white) };
        var rnd = new System.Random();
        for (int i = 0; i < 450; i++)
        {
            float ang = (float)rnd.NextDouble() * Mathf.PI * 2;
            float rx = 44f + (float)rnd.NextDouble() * 12f;
            float rz = 64f + (float)rnd.NextDouble() * 10f;
            var start = centre + new Vector3(Mathf.Cos(ang) * rx, 15f + (float)rnd.NextDouble() * 10f, Mathf.Sin(ang) * rz);
            // i % 3 cycles the three materials, so each colour gets 150 pieces.
            var t = NewQuad(mats[i % 3], new Vector3(0.22f, 0.14f, 1f));
            t.position = start;
            t.rotation = UnityEngine.Random.rotation;
            _pieces.Add(new Piece
            {
                T = t,
                V = new Vector3((float)rnd.NextDouble() - 0.5f, -1.2f - (float)rnd.NextDouble(), (float)rnd.NextDouble() - 0.5f)
                    + (centre - start).normalized * 0.8f,
                Spin = UnityEngine.Random.insideUnitSphere * 360f,
                Life = 9f, Age = -(float)rnd.NextDouble() * 1.5f
            });
        }
    }

    /// <summary>
    /// Launches ten bursts of 70 sparks each on an ellipse of radius 55 by 75, 38–56 units above
    /// the centre. Burst b starts b × 0.7 s later, so the last goes off at 6.3 s. Sparks leave at
    /// 9–14 units/s in random directions and live 2.8 s.
    /// </summary>
    public static void Fireworks(StadiumBuilder.Stadium s, Color a, Color b)
    {
        if (!Ready(s)) return;
        var centre = Centre(s);
        var rnd = new System.Random();
        var colours = new[] { a, b, Color.white, new Color(1f, 0.85f, 0.2f) };
        // Ten bursts above the ring, staggered in time.
        for (int burst = 0; burst < 10; burst++)
        {
            float ang = (float)rnd.NextDouble() * Mathf.PI * 2;
            var pos = centre + new Vector3(Mathf.Cos(ang) * 55f, 38f + (float)rnd.NextDouble() * 18f, Mathf.Sin(ang) * 75f);
            // Colours cycle a, b, white and gold across the bursts, with one glowing material per
            // burst.
            var mat = Mat(colours[burst % colours.Length], true);
            float delay = burst * 0.7f;
            for (int i = 0; i < 70; i++)
            {
                var spark = NewQuad(mat, Vector3.one * 0.45f);
                spark.position = pos;
                _pieces.Add(new Piece
                {
                    T = spark,
                    V = UnityEngine.Random.onUnitSphere * (9f + (float)rnd.NextDouble() * 5f),
                    Life = 2.8f, Age = -delay, Glow = true
                });
            }
        }
    }

    /// <summary>
    /// Folder searched for light-show music; StartMusic creates it if missing.
    /// </summary>
    public static string MusicDir => Path.Combine(Plugin.DataDir, "music");

    /// <summary>
    /// Picks the first .ogg, .wav or .mp3 file that Directory.GetFiles returns, whose order isn't
    /// guaranteed, and begins loading it asynchronously. Nothing plays until TickMusic sees the
    /// request finish. Any failure is logged and leaves no request pending.
    /// </summary>
    private static void StartMusic()
    {
        try
        {
            Directory.CreateDirectory(MusicDir);
            string? file = null;
            foreach (var f in Directory.GetFiles(MusicDir))
            {
                if (f.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) ||
                    f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ||
                    f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
                {
                    file = f;
                    break;
                }
            }
            if (file == null) return;
            // Anything that is neither .ogg nor .wav reached here as .mp3, so it is loaded as
            // MPEG.
            var type = file.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) ? AudioType.OGGVORBIS
                     : file.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ? AudioType.WAV
                     : AudioType.MPEG;
            _musicReq = UnityWebRequestMultimedia.GetAudioClip("file:///" + file.Replace('\\', '/'), type);
            _musicReq.SendWebRequest();
            Plugin.Logger.LogInfo($"Light show music: loading {Path.GetFileName(file)}");
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"Light show music: {e.Message}");
            _musicReq = null;
        }
    }

    /// <summary>
    /// Called from each Tick. Once the load finishes, it starts the clip as non-looping 2D audio
    /// and restarts the show clock so the show lasts the clip's length clamped to 15–120 s (a 200 s
    /// track gives a 120 s show). While the clip plays, it measures loudness each frame; otherwise
    /// _level decays by 10% per call towards zero.
    /// </summary>
    private static void TickMusic()
    {
        if (_musicReq != null && _musicReq.isDone)
        {
            try
            {
                var clip = DownloadHandlerAudioClip.GetContent(_musicReq);
                if (clip != null)
                {
                    _musicGo = new GameObject("FM27StadiumMod_Music");
                    _music = _musicGo.AddComponent<AudioSource>();
                    _music.clip = clip;
                    _music.volume = 0.85f;
                    _music.spatialBlend = 0f;
                    _music.loop = false;
                    _music.Play();
                    _showLen = Mathf.Clamp(clip.length, 15f, 120f);
                    _showStart = Time.unscaledTime;
                    Plugin.Logger.LogInfo($"Light show music: playing {clip.length:0}s (audio {(AudioSettings.GetConfiguration().sampleRate > 0 ? "on" : "off?")})");
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning($"Light show music: {e.Message}");
            }
            // The request is disposed whether or not a clip came out, so a failed load is never
            // retried.
            _musicReq.Dispose();
            _musicReq = null;
        }
        if (_music == null || !_music.isPlaying)
        {
            _level = Mathf.Lerp(_level, 0f, 0.1f);
            return;
        }
        // Reads the 256 most recent output samples of channel 0 and takes their RMS.
        _buf ??= new Il2CppStructArray<float>(256);
        _music.GetOutputData(_buf, 0);
        float sum = 0f;
        for (int i = 0; i < 256; i++) sum += _buf[i] * _buf[i];
        float rms = Mathf.Sqrt(sum / 256f);
        // The reference peak follows loud frames at once but falls 0.5% per call, never below
        // 0.02; with rms 0.1 and peak 0.2 the normalised level is 0.5.
        _peak = Mathf.Max(rms, _peak * 0.995f, 0.02f);
        float norm = Mathf.Clamp01(rms / _peak);
        // A beat is a frame above 85% of the peak at least 0.25 s after the previous beat, so a
        // sustained loud passage counts at most about four beats a second.
        if (norm > 0.85f && Time.unscaledTime - _lastBeat > 0.25f)
        {
            _lastBeat = Time.unscaledTime;
            _beatCount++;
        }
        // Half-way smoothing keeps lamp brightness from flickering frame to frame while still
        // following the music quickly.
        _level = Mathf.Lerp(_level, norm, 0.5f);
    }

    /// <summary>
    /// Aborts a pending load and destroys the loaded clip and the music object, which takes its
    /// AudioSource with it; errors are swallowed and the fields are cleared either way.
    /// </summary>
    private static void StopMusic()
    {
        try
        {
            if (_musicReq != null)
            {
                _musicReq.Abort();
                _musicReq.Dispose();
                _musicReq = null;
            }
            if (_music != null) UnityEngine.Object.Destroy(_music.clip);
            if (_musicGo != null) UnityEngine.Object.Destroy(_musicGo);
        }
        catch { }
        _music = null;
        _musicGo = null;
    }

    /// <summary>
    /// True only while a loaded clip is audible; Tick then uses the loudness pattern instead of the
    /// timed one.
    /// </summary>
    private static bool MusicDriven => _music != null && _music.isPlaying;

    private static readonly List<UnityEngine.Object> _assets = new();
    /// <summary>
    /// Each lamp in the show with the colour and intensity it had before, restored by
    /// StopLightShow.
    /// </summary>
    private static readonly List<(Light Light, Color Col, float Intensity)> _lights = new();
    /// <summary>
    /// Show clock start in unscaled seconds; a negative value means no show is running.
    /// </summary>
    private static float _showStart = -1f;

    public static void StartLightShow(Color a, Color b, float seconds = 24f)
    {
        // Stopping first restores lamps from a previous show, so their show colours are never
        // captured here as the originals.
        StopLightShow();
        // Only lights under the match-lights rig take part; their original
        // colour and intensity are saved so StopLightShow can put them back.
        foreach (var l in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
        {
            // Directional lights are skipped; each remaining light counts only if it or an
            // ancestor is named MatchLights.
            if (l == null || l.type == LightType.Directional) continue;
            bool underRig = false;
            for (var p = l.transform; p != null; p = p.parent)
            {
                if (p.name == "MatchLights") { underRig = true; break; }
            }
            if (underRig)
                _lights.Add((l, l.color, l.intensity));
        }
        // Without any rig lamps the show never starts and ShowActive stays false.
        if (_lights.Count == 0) return;
        _showA = a; _showB = b; _showLen = seconds;
        // Unscaled time keeps the show running while the game's time scale is changed or paused.
        _showStart = Time.unscaledTime;
        ShowActive = true;
        // A track in music/ (if any) then drives the show and sets its length.
        StartMusic();
        Plugin.Logger.LogInfo($"Light show: {_lights.Count} floodlights, {seconds:0}s");
    }

    public static void StopLightShow()
    {
        // Put each saved light back to its original colour and intensity.
        foreach (var (l, col, inten) in _lights)
            if (l != null)
            {
                l.color = col;
                l.intensity = inten;
            }
        _lights.Clear();
        _showStart = -1f;
        StopMusic();
        // RequestReapply is asked for only when a show really ran, so an idle stop call leaves the
        // stadium untouched.
        if (ShowActive)
        {
            ShowActive = false;
            StadiumController.RequestReapply();
        }
    }

    /// <summary>
    /// Must run once per frame. It advances pieces, cleans up when none remain, polls music, then
    /// drives the show. Any exception is logged and the piece list is emptied, so on the next call
    /// the root and its remaining children are destroyed.
    /// </summary>
    public static void Tick()
    {
        try
        {
            // Unscaled time moves effects even when game time is slowed, and the 0.1 s cap stops a
            // long frame hitch from throwing pieces far.
            var dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            // Walking backwards lets RemoveAt drop a piece without skipping the next one.
            for (int i = _pieces.Count - 1; i >= 0; i--)
            {
                var p = _pieces[i];
                p.Age += dt;
                // A piece whose object was destroyed elsewhere is dropped as well.
                if (p.T == null || p.Age > p.Life)
                {
                    if (p.T != null) UnityEngine.Object.Destroy(p.T.gameObject);
                    _pieces.RemoveAt(i);
                    continue;
                }
                // Pieces with negative Age are still waiting out their delay and are kept hidden.
                if (p.Age < 0) { if (p.T.gameObject.activeSelf) p.T.gameObject.SetActive(false); continue; }
                if (!p.T.gameObject.activeSelf) p.T.gameObject.SetActive(true);
                if (p.Glow)
                {
                    // Sparks: gravity, drag, and shrink as they burn out.
                    p.V += Vector3.down * 6f * dt;
                    // Drag of 1.2 per second; at 60 fps each frame keeps about 98% of the speed.
                    p.V *= 1f - 1.2f * dt;
                    float remaining = Mathf.Clamp01(1f - p.Age / p.Life);
                    // Scale runs from 1.3 × 0.45 at birth down to 0.3 × 0.45 at the end of life,
                    // so sparks shrink to about a quarter of their size.
                    p.T.localScale = Vector3.one * 0.45f * (0.3f + remaining);
                }
                else
                {
                    // Confetti: fall, sway and tumble.
                    p.V.y = Mathf.Max(p.V.y - 0.6f * dt, -1.8f);
                    // Adding the index i to the phase makes pieces sway out of step with each
                    // other.
                    p.V.x += Mathf.Sin(p.Age * 3f + i) * 0.4f * dt;
                    p.T.Rotate(p.Spin * dt, Space.World);
                }
                p.T.position += p.V * dt;
            }
            // When the last piece has gone, the root and every material made by Mat are destroyed;
            // the next effect creates them again.
            if (_pieces.Count == 0 && _root != null)
            {
                UnityEngine.Object.Destroy(_root);
                _root = null;
                foreach (var a in _assets) if (a != null) UnityEngine.Object.Destroy(a);
                _assets.Clear();
            }
            TickMusic();
            if (_showStart >= 0f)
            {
                // Seconds into the show; once past _showLen the show ends and the lamps are
                // restored.
                float t = Time.unscaledTime - _showStart;
                if (t > _showLen)
                {
                    StopLightShow();
                    return;
                }
                int n = _lights.Count;
                if (MusicDriven)
                {
                    // In the last three seconds k grows from 0 to 1, for example 0.5 at t = 22.5 s
                    // in a 24 s show, and lamps fade from white back to their saved colour.
                    bool shutting = t >= _showLen - 3f;
                    for (int i = 0; i < n; i++)
                    {
                        var (l, col, inten) = _lights[i];
                        if (l == null) continue;
                        // Loudness sets the brightness over a small floor; the
                        // two colours swap between neighbouring lamps on each beat.
                        float k = shutting ? Mathf.Clamp01((t - (_showLen - 3f)) / 3f)
                                           : 0.08f + _level * 1.3f * ((_beatCount + i) % 2 == 0 ? 1f : 0.55f);
                        // In music mode brightness is 0.08 plus 1.3 × loudness, with every other
                        // lamp at 55%; the 0.02 floor keeps lamps from going fully dark.
                        l.intensity = inten * Mathf.Max(0.02f, k);
                        l.color = shutting ? Color.Lerp(Color.white, col, k)
                                           : Color.Lerp(Color.white, (_beatCount + i) % 2 == 0 ? _showA : _showB, 0.7f);
                    }
                    return;
                }
                for (int i = 0; i < n; i++)
                {
                    var (l, col, inten) = _lights[i];
                    if (l == null) continue;
                    // A chase around the lamps, then a strobe, then a rolling
                    // wave, fading back to the original light for the last
                    // three seconds.
                    float k;
                    // Chase for the first 6 s: the lit position moves two lamps per second and
                    // wraps round, so with 8 lamps at t = 5 s it is 10 mod 8 = 2, and only lamp 2
                    // is at 1.2 while the rest sit at 0.05. From 6 to 12 s all lamps strobe
                    // together, 0.25 s on and 0.25 s off. After that each lamp swings between 0.1
                    // and 1.1, with its phase 1.7 radians from its neighbour's.
                    if (t < 6f)
                        k = Mathf.Repeat(t * 2f, n) is float x && x >= i && x < i + 1 ? 1.2f : 0.05f;
                    else if (t < 12f)
                        k = Mathf.Repeat(t * 4f, 2f) < 1f ? 1.1f : 0.08f;
                    else
                        k = t < _showLen - 3f ? 0.6f + 0.5f * Mathf.Sin(t * 3f + i * 1.7f) : Mathf.Clamp01((t - (_showLen - 3f)) / 3f);
                    l.intensity = inten * Mathf.Max(0.02f, k);
                    bool shutting = t >= _showLen - 3f;
                    // Outside the fade, neighbouring lamps take opposite show colours, swapping
                    // every two-thirds of a second, each mixed 65% from white towards the colour.
                    l.color = shutting ? Color.Lerp(Color.white, col, k)
                                       : Color.Lerp(Color.white, ((int)(t * 1.5f) + i) % 2 == 0 ? _showA : _showB, 0.65f);
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"Effects: {e.Message}");
            _pieces.Clear();
        }
    }

    /// <summary>
    /// Needed before spawning. It creates the root and, on first use, takes the first material with
    /// a _BaseMap property on an active mesh renderer of the stadium. Returns false if none is
    /// found, so no effect is spawned.
    /// </summary>
    private static bool Ready(StadiumBuilder.Stadium s)
    {
        if (s == null) return false;
        if (_root == null) _root = new GameObject("FM27StadiumMod_Effects");
        if (_donor == null)
        {
            foreach (var r in s.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || r.TryCast<MeshRenderer>() == null) continue;
                foreach (var m in r.sharedMaterials)
                {
                    if (m != null && m.HasProperty("_BaseMap"))
                    {
                        _donor = m;
                        break;
                    }
                }
                if (_donor != null) break;
            }
        }
        return _donor != null;
    }

    private static Vector3 Centre(StadiumBuilder.Stadium s)
    {
        // Effects centre on the pitch object, found even if inactive, and fall back to the
        // stadium's own position.
        var pitch = s.GetComponentInChildren<StadiumBuilder.DynamicPitch>(true);
        return pitch != null ? pitch.transform.position : s.transform.position;
    }

    /// <summary>
    /// Every call makes a new copy of the donor and registers it in _assets for cleanup; Ready must
    /// already have found a donor.
    /// </summary>
    private static Material Mat(Color c, bool glow = false)
    {
        var m = new Material(_donor) { name = "FM27StadiumMod_Fx" };
        MatFix.Prepare(m, MatFix.SolidTex(c), glow);
        m.SetOverrideTag("RenderType", "Opaque");
        _assets.Add(m);
        return m;
    }

    /// <summary>A double-sided quad under the effects root.</summary>
    private static Transform NewQuad(Material m, Vector3 scale)
    {
        var go = new GameObject("fx");
        // Requires _root, so Ready must have run; callers then place the piece in world space.
        go.transform.SetParent(_root.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = DoubleQuad();
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = m;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        go.transform.localScale = scale;
        return go.transform;
    }

    /// <summary>
    /// Builds and caches a unit quad in the XY plane made of two faces on the same four corners.
    /// The second face lists its triangles in the opposite winding with the opposite normal, so the
    /// quad shows from both sides whatever the material's culling.
    /// </summary>
    private static Mesh DoubleQuad()
    {
        if (_dq != null) return _dq;
        _dq = new Mesh { name = "FM27StadiumMod_FxQuad", hideFlags = HideFlags.DontUnloadUnusedAsset };
        _dq.vertices = new[]
        {
            new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f),
            new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f)
        };
        _dq.uv = new[]
        {
            Vector2.zero, Vector2.right, Vector2.up, Vector2.one,
            Vector2.zero, Vector2.right, Vector2.up, Vector2.one
        };
        _dq.triangles = new[] { 0, 2, 1, 2, 3, 1, 4, 5, 6, 6, 5, 7 };
        _dq.normals = new[]
        {
            Vector3.back, Vector3.back, Vector3.back, Vector3.back,
            Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward
        };
        _dq.RecalculateBounds();
        return _dq;
    }

    private static readonly List<Piece> _pieces = new();

    /// <summary>
    /// One moving effect piece: V in units per second, Spin in degrees per second about each world
    /// axis, Life and Age in seconds, with negative Age meaning it hasn't started yet. Glow picks
    /// spark physics over confetti physics.
    /// </summary>
    private sealed class Piece
    {
        public Transform T = null!;
        public Vector3 V;
        public Vector3 Spin;
        public float Life;
        public float Age;
        public bool Glow;
    }
}
