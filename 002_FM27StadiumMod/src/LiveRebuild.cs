/*
 * Shows seat-colour edits in the running stadium without waiting for a new match. The game only
 * takes the seat colours at setup (SeatColorOverride), so ApplySeatGlobals just records the wanted
 * primary and secondary colour for the stadium in the scene and marks them pending. Tick, run every
 * frame from the menu as well as in a match, finds that stadium and writes the colours into its seat
 * materials: every material named *Seat* (the dugout chairs are DugoutChair* and belong to
 * StadiumApplier) gets the primary colour in _ColorA and the secondary in _ColorB, the colour slots
 * the game's chair materials use, or the primary in _BaseColor when it has no _ColorA. The first
 * value of each slot is kept, so clearing a colour writes the game's back; they are also written
 * back when the stadium goes, because seat materials may be shared assets that outlive the scene.
 * Tick rescans every 3 s, since the crowd seats can appear after the first pass.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FM27StadiumMod
{
    /// <summary>Live seat colours for the running stadium.</summary>
    internal static class LiveRebuild
    {
        private static readonly int ColorA = Shader.PropertyToID("_ColorA");
        private static readonly int ColorB = Shader.PropertyToID("_ColorB");
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

        /// <summary>Wanted colours; null keeps the game's.</summary>
        private static Color? _seat, _seat2;
        private static bool _pending;
        private static float _nextScan;
        /// <summary>Instance id of the stadium whose originals are in _orig.</summary>
        private static int _stadium;
        private static readonly Dictionary<(Material m, int prop), Color> _orig = new();

        /// <summary>Instance id of the stadium the wanted colours were given for.</summary>
        private static int _for;

        /// <summary>Records the seat colours of the config for the stadium in the scene; Tick applies them.</summary>
        public static void ApplySeatGlobals(StandsConfig st)
        {
            Color? a = ConfigStore.TryColor(st?.SeatColor, out var c1) ? c1 : null;
            Color? b = ConfigStore.TryColor(st?.SeatSecondaryColor, out var c2) ? c2 : null;
            var s = UnityEngine.Object.FindFirstObjectByType<FM.Graphics.StadiumBuilder.Stadium>();
            int f = s != null ? s.GetInstanceID() : 0;
            if (a == _seat && b == _seat2 && f == _for) return;
            _seat = a;
            _seat2 = b;
            _for = f;
            _pending = true;
        }

        public static void Tick()
        {
            // Nothing wanted and nothing to give back: no scan at all.
            if (_seat == null && _seat2 == null && _orig.Count == 0) return;
            if (!_pending && Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + 3f;
            try
            {
                var s = UnityEngine.Object.FindFirstObjectByType<FM.Graphics.StadiumBuilder.Stadium>();
                int id = s != null ? s.GetInstanceID() : 0;
                if (id != _stadium) { Restore(); _stadium = id; }
                // The colours belong to the stadium whose config gave them; a later stadium, whose
                // config may have none, keeps the colours it was built with.
                if (s == null || id != _for) return;
                _pending = false;
                int n = 0;
                foreach (var r in s.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null) continue;
                    foreach (var m in r.sharedMaterials)
                    {
                        if (m == null || m.name.IndexOf("Seat", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        if (m.HasProperty(ColorA))
                        {
                            n += Set(m, ColorA, _seat);
                            if (m.HasProperty(ColorB)) n += Set(m, ColorB, _seat2);
                        }
                        else if (m.HasProperty(BaseColor)) n += Set(m, BaseColor, _seat);
                    }
                }
                if (n > 0) Plugin.Logger.LogInfo($"Live seat colours: {n} value(s) changed");
            }
            catch (Exception e) { Plugin.Logger.LogWarning($"Live seat colours: {e.Message}"); }
        }

        /// <summary>Writes want (saving the first original), or gives the original back for null.</summary>
        private static int Set(Material m, int prop, Color? want)
        {
            var key = (m, prop);
            if (want is Color c)
            {
                if (!_orig.ContainsKey(key)) _orig[key] = m.GetColor(prop);
                if (m.GetColor(prop) == c) return 0;
                m.SetColor(prop, c);
                return 1;
            }
            if (!_orig.TryGetValue(key, out var o)) return 0;
            m.SetColor(prop, o);
            _orig.Remove(key);
            return 1;
        }

        private static void Restore()
        {
            foreach (var ((m, prop), c) in _orig)
                if (m != null) m.SetColor(prop, c);
            _orig.Clear();
        }
    }
}
