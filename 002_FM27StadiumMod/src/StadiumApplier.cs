/*
 * Pushes a stadium config onto the live stadium's materials and objects, and can undo it later.
 * Apply passes each section of the config to its own routine in a fixed order: pitch, stand
 * colours, seat globals, hidden stands, dugouts, then extras. Each routine returns how many values
 * it changed, and the totals feed one summary log line. Before any material value is overwritten,
 * the first value seen for that material and property is recorded in _saved, and stands that get
 * hidden are recorded in _hidden. RestoreAll writes those values back, while Forget only drops the
 * records. The built pitch texture and the key it was built from persist across calls, so the
 * texture is rebuilt only when its settings change.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using FM.Graphics.StadiumBuilder;
using BepInEx.Logging;

namespace FM27StadiumMod;

/// <summary>
/// Applies a StadiumConfig to the live stadium.
/// Pitch: pattern overlay + intensity on the pitch material.
/// Stands: the PrimerColor of their instanced materials (which show seat colours).
/// Everything is remembered so toggling off returns the game's defaults.
/// </summary>
internal static class StadiumApplier
{
    /// <summary>
    /// Property names are turned into integer IDs once; these IDs are also the keys inside each
    /// Saved record.
    /// </summary>
    private static readonly int PrimerColor    = Shader.PropertyToID("_PrimerColor");
    private static readonly int PrimerStrength = Shader.PropertyToID("_PrimerStrength");

    private static readonly int PatternOverlay   = Shader.PropertyToID("_PitchPatternOverlay");
    private static readonly int PatternIntensity = Shader.PropertyToID("_PitchPatternIntensity");

    /// <summary>
    /// Indexed in step with DugoutConfig.SeatColors: config entry k colours property k, so at most
    /// three seat colours are ever used.
    /// </summary>
    private static readonly int[] SeatColorIds =
    {
        Shader.PropertyToID("_ColorA"), Shader.PropertyToID("_ColorB"), Shader.PropertyToID("_ColorC"),
    };

    /// <summary>
    /// Original values of one material, each stored only on its first change, so repeated Apply
    /// calls keep the game's value rather than an earlier mod value.
    /// </summary>
    private sealed class Saved
    {
        public Material Mat;
        public readonly Dictionary<int, Color> Colors = new();
        public readonly Dictionary<int, float> Floats = new();
        public readonly Dictionary<int, Texture> Textures = new();
    }

    /// <summary>
    /// Keyed by instance ID, so a material shared by many renderers gets one record.
    /// </summary>
    private static readonly Dictionary<int, Saved> _saved = new();
    /// <summary>
    /// Stands this class switched off, keyed by instance ID so a stand is stored once.
    /// </summary>
    private static readonly Dictionary<int, GameObject> _hidden = new();
    /// <summary>
    /// _patternTex is the texture last built for the pitch and _patternKey the settings string it
    /// came from; both live across Apply calls.
    /// </summary>
    private static Texture2D _patternTex;
    private static string _patternKey;

    // ------------------------------------------------------------------

    public static void Apply(Stadium stadium, StadiumConfig cfg, bool verbose)
    {
        if (cfg is null) return;

        int changed = 0;
        // Each section runs only if present, and the counts add up to the number logged below.
        if (cfg.Pitch is { } p) changed += ApplyPitch(stadium, p, verbose);
        if (cfg.Stands is { } s) changed += ApplyStands(stadium, s);
        // Seat globals are applied whenever Stands exists and add nothing to the count.
        if (cfg.Stands is { } sg) LiveRebuild.ApplySeatGlobals(sg);
        // ApplyHidden looks sides up in Slots directly, so it runs only when that map exists.
        if (cfg.Stands?.Slots != null) changed += ApplyHidden(stadium, cfg.Stands);
        if (cfg.Dugouts is { } d) changed += ApplyDugouts(stadium, d);
        StadiumExtras.Apply(stadium, cfg);

        // Quiet unless something changed or verbose is set, so repeating the same config logs
        // nothing.
        if (verbose || changed > 0)
            Plugin.Logger.LogInfo($"Applied config to stadium {stadium.StadiumID}: {changed} value(s) changed");
    }

    /// <summary>Puts every touched material back to the game's values.</summary>
    public static void RestoreAll()
    {
        int n = 0;
        // Each record holds the first value seen per property, so writing them back returns the
        // game's value even after several Apply calls.
        foreach (var s in _saved.Values)
        {
            // Unity's null comparison also matches materials destroyed since they were saved;
            // those are skipped.
            if (s.Mat == null) continue;
            foreach (var kv in s.Colors) s.Mat.SetColor(kv.Key, kv.Value);
            foreach (var kv in s.Floats) s.Mat.SetFloat(kv.Key, kv.Value);
            foreach (var kv in s.Textures) s.Mat.SetTexture(kv.Key, kv.Value);
            n++;
        }
        // Clearing means the next Apply records fresh originals.
        _saved.Clear();
        RestoreHidden();
        StadiumExtras.Restore();
        if (n > 0) Plugin.Logger.LogInfo($"Restored {n} material(s) to game defaults");
    }

    /// <summary>New scene object, but the OLD materials are dead: forget the references
    /// without calling SetColor on destroyed materials.</summary>
    public static void Forget()
    {
        _saved.Clear();
        _hidden.Clear();  // scene objects - dead with the scene
        StadiumExtras.Restore();
    }

    // ------------------------------------------------------------------
    //  Pitch
    // ------------------------------------------------------------------

    private static int ApplyPitch(Stadium stadium, PitchConfig cfg, bool verbose)
    {
        // The true argument includes inactive children, so a pitch that is switched off is still
        // found.
        var dp = stadium.GetComponentInChildren<DynamicPitch>(true);
        var mat = dp != null ? dp.PitchMaterial : null;
        // Returns 0 when there is no pitch material, and nothing is recorded; a later Apply can
        // try again.
        if (mat == null)
        {
            if (verbose) Plugin.Logger.LogWarning("Pitch material not found yet");
            return 0;
        }

        int n = 0;
        // A null pattern counts as "game", and case and surrounding spaces are ignored, so " Game
        // " also leaves the overlay untouched.
        string pattern = (cfg.Pattern ?? "game").Trim().ToLowerInvariant();

        if (pattern != "game" && mat.HasProperty(PatternOverlay))
        {
            // All six settings that shape the texture go into the key; if any of them changes, the
            // key differs and the texture is rebuilt, otherwise the existing texture is reused.
            string key = $"{pattern}|{cfg.Count}|{cfg.CountAcross}|{cfg.Direction}|{cfg.Strength}|{cfg.Image}";
            if (_patternKey != key)
            {
                // The previous texture is destroyed before rebuilding, so each settings change
                // leaves no extra texture behind; the pitch first gets back its saved original (or
                // none), so a build that gives nothing leaves no destroyed texture on it.
                if (_patternTex != null && mat.GetTexture(PatternOverlay) == _patternTex)
                    mat.SetTexture(PatternOverlay, _saved.TryGetValue(mat.GetInstanceID(), out var was) ? was.Textures.GetValueOrDefault(PatternOverlay) : null);
                if (_patternTex != null) UnityEngine.Object.Destroy(_patternTex);
                _patternTex = null;
                // The key is stored before building, so a build that throws is not retried until
                // the settings change, and _patternTex stays null in the meantime.
                _patternKey = key;
                try
                {
                    // Build can report a problem through err; whatever texture it returns is still
                    // kept.
                    _patternTex = PitchPatterns.Build(cfg, out string err);
                    if (err != null) Plugin.Logger.LogError($"Pitch pattern: {err}");
                    else Plugin.Logger.LogInfo($"Pitch pattern built: {pattern} (count {cfg.Count}, {cfg.Direction})");
                }
                catch (Exception e)
                {
                    Plugin.Logger.LogError($"Pitch pattern: {e.Message}");
                }
            }
            // Comparing with the material's current texture means a repeated Apply changes and
            // counts nothing.
            if (_patternTex != null && mat.GetTexture(PatternOverlay) != _patternTex)
            {
                // TryAdd keeps only the first original, so the game's texture survives later
                // swaps.
                Save(mat).Textures.TryAdd(PatternOverlay, mat.GetTexture(PatternOverlay));
                mat.SetTexture(PatternOverlay, _patternTex);
                n++;
            }
        }

        if (cfg.Intensity is { } intensity && mat.HasProperty(PatternIntensity))
        {
            // Intensity is clamped to 0.5–4 before comparing and setting: a config value of 6 is
            // written as 4, and a material already at 4 counts as unchanged.
            if (!Mathf.Approximately(mat.GetFloat(PatternIntensity), Mathf.Clamp(intensity, PitchPatterns.MinIntensity, PitchPatterns.MaxIntensity)))
            {
                Save(mat).Floats.TryAdd(PatternIntensity, mat.GetFloat(PatternIntensity));
                mat.SetFloat(PatternIntensity, Mathf.Clamp(intensity, PitchPatterns.MinIntensity, PitchPatterns.MaxIntensity));
                n++;
            }
        }
        return n;
    }

    // ------------------------------------------------------------------
    //  Stands
    // ------------------------------------------------------------------

    private static int ApplyStands(Stadium stadium, StandsConfig cfg)
    {
        // The result of TryColor is not checked here; haveAll instead requires a non-empty string
        // and an alpha above 0, so a fully transparent colour counts as no shared colour.
        ConfigStore.TryColor(cfg.Color, out Color all);
        bool haveAll = !string.IsNullOrEmpty(cfg.Color) && all.a > 0;

        int changed = 0;
        foreach (var (side, slot) in Slots(stadium))
        {
            if (slot == null) continue;

            // A per-side colour from Sides overrides the shared one; a side entry that does not
            // parse falls back to the shared colour.
            Color c = all;
            bool have = haveAll;
            if (cfg.Sides != null && cfg.Sides.TryGetValue(side, out var sc)
                && ConfigStore.TryColor(sc, out var specific)) { c = specific; have = true; }
            // A stand with neither colour is skipped entirely, Strength included.
            if (!have) continue;

            var renderers = slot.GetComponentsInChildren<Renderer>(true);
            foreach (var ren in renderers)
            {
                // Only materials whose names carry Unity's "(Instance)" suffix are edited, so the
                // shared source materials keep their values.
                var mats = ren.sharedMaterials;
                foreach (var mat in mats)
                {
                    if (mat == null || !mat.name.Contains("(Instance)")) continue;
                    if (!mat.HasProperty(PrimerColor)) continue;
                    changed += SetColor(mat, PrimerColor, c);
                    // Strength is written only on materials that also have PrimerColor, and it is
                    // counted separately from the colour.
                    if (cfg.Strength is { } st && mat.HasProperty(PrimerStrength)
                        && !Mathf.Approximately(mat.GetFloat(PrimerStrength), st))
                    {
                        Save(mat).Floats.TryAdd(PrimerStrength, mat.GetFloat(PrimerStrength));
                        mat.SetFloat(PrimerStrength, st);
                        changed++;
                    }
                }
            }
        }
        return changed;
    }

    private static int ApplyHidden(Stadium stadium, StandsConfig cfg)
    {
        int n = 0;
        foreach (var (side, slot) in Slots(stadium))
        {
            if (slot == null) continue;
            // A side that is missing from Slots or has a null entry is not hidden.
            bool hide = cfg.Slots.TryGetValue(side, out var ss) && ss?.Hidden == true;
            var go = slot.gameObject;
            // Only stands this call actually switches off are recorded, so RestoreHidden never
            // activates a stand the game itself had hidden.
            if (hide && go.activeSelf)
            {
                go.SetActive(false);
                _hidden[go.GetInstanceID()] = go;
                n++;
            }
        }
        return n;
    }

    private static void RestoreHidden()
    {
        // Destroyed objects compare equal to null in Unity and are skipped.
        foreach (var go in _hidden.Values)
            if (go != null) go.SetActive(true);
        _hidden.Clear();
    }

    /// <summary>
    /// These side names are the keys looked up in StandsConfig.Sides and Slots; a stand the stadium
    /// lacks comes out as null and is skipped by callers.
    /// </summary>
    private static IEnumerable<(string side, Transform slot)> Slots(Stadium s)
    {
        yield return ("top", s.TopStand);
        yield return ("bottom", s.BottomStand);
        yield return ("left", s.LeftStand);
        yield return ("right", s.RightStand);
        yield return ("topLeft", s.TopLeftStand);
        yield return ("topRight", s.TopRightStand);
        yield return ("bottomLeft", s.BottomLeftStand);
        yield return ("bottomRight", s.BottomRightStand);
    }

    // ------------------------------------------------------------------
    //  Dugouts
    // ------------------------------------------------------------------

    private static int ApplyDugouts(Stadium stadium, DugoutConfig cfg)
    {
        if (cfg.SeatColors == null || cfg.SeatColors.Length == 0) return 0;

        // Dugouts are found by name: a direct child of the stadium with this exact name, then its
        // children whose names start with "Dugout" in any case.
        var holder = stadium.transform.Find("PitchSurrounds[Holder]");
        if (holder == null) return 0;

        int n = 0;
        for (int i = 0; i < holder.childCount; i++)
        {
            var dugout = holder.GetChild(i);
            if (!dugout.name.StartsWith("Dugout", StringComparison.OrdinalIgnoreCase)) continue;

            foreach (var ren in dugout.GetComponentsInChildren<Renderer>(true))
                foreach (var mat in ren.sharedMaterials)
                {
                    // Only instanced materials whose names start with DugoutChair are recoloured.
                    if (mat == null || !mat.name.StartsWith("DugoutChair", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!mat.name.Contains("(Instance)")) continue;
                    // The loop stops at the shorter of the property list and the config list: two
                    // colours set _ColorA and _ColorB, and a fourth colour is ignored. An entry
                    // that does not parse skips only its own property.
                    for (int k = 0; k < SeatColorIds.Length && k < cfg.SeatColors.Length; k++)
                    {
                        if (!ConfigStore.TryColor(cfg.SeatColors[k], out var c)) continue;
                        if (!mat.HasProperty(SeatColorIds[k])) continue;
                        n += SetColor(mat, SeatColorIds[k], c);
                    }
                }
        }
        return n;
    }

    // ------------------------------------------------------------------

    private static Saved Save(Material m)
    {
        // Returns the record for m and creates it on first use; callers TryAdd the original before
        // writing, so Save must come before the Set.
        int id = m.GetInstanceID();
        if (!_saved.TryGetValue(id, out var s)) _saved[id] = s = new Saved { Mat = m };
        return s;
    }

    private static int SetColor(Material m, int prop, Color c)
    {
        var old = m.GetColor(prop);
        // Each channel must differ by 0.002 or more to count as a change: red 0.500 against 0.501
        // is treated as equal, so nothing is saved or written.
        if (Mathf.Abs(old.r - c.r) < 0.002f && Mathf.Abs(old.g - c.g) < 0.002f
            && Mathf.Abs(old.b - c.b) < 0.002f && Mathf.Abs(old.a - c.a) < 0.002f)
            return 0;
        // TryAdd keeps the first original, so the game's colour survives later changes.
        Save(m).Colors.TryAdd(prop, old);
        m.SetColor(prop, c);
        return 1;
    }
}
