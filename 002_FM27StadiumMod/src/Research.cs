/*
 * Builds a one-time text report about a stadium and saves it as research_<id>.txt in
 * Plugin.DataDir. Dump appends sections to one StringBuilder: lights, the pitch material,
 * pitchside objects, the stadium's children, scene roots, matching behaviour types, crowd
 * materials, and head/face transforms and textures. Tree, Props and Path format entries for those
 * sections. A static set of stadium IDs is the only shared state, so each ID is reported at most
 * once per process. A failure while collecting is written into the report, and the file is still
 * saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using FM.Graphics.StadiumBuilder;
using UnityEngine;

namespace FM27StadiumMod;

/// <summary>
/// Dumps the loaded stadium's relevant hierarchy, materials and behaviours
/// once per stadium per game session.
/// </summary>
internal static class Research
{
    /// <summary>
    /// Stadium IDs already dumped. The set is never cleared and has no locking.
    /// </summary>
    private static readonly HashSet<int> _done = new();

    public static void Dump(Stadium s)
    {
        // HashSet.Add returns false for a repeated ID, so the check and the marking happen in one
        // step. The ID is marked before collecting, so a dump that later fails is not retried.
        if (s == null || !_done.Add(s.StadiumID)) return;
        var sb = new StringBuilder();
        // An exception here ends collection early but keeps the text gathered so far. An ERROR
        // line is added, and the file is still written below.
        try
        {
            sb.AppendLine($"# research dump stadium {s.StadiumID} {DateTime.Now:yyyy-MM-dd HH:mm}");

            sb.AppendLine("\n## lights");
            // FindObjectsByType searches every loaded scene, so lights outside the stadium are
            // listed too.
            foreach (var l in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                sb.AppendLine($"{Path(l.transform)} type={l.type} col={ColorUtility.ToHtmlStringRGB(l.color)} int={l.intensity:0.00} range={l.range:0} layer={l.gameObject.layer} enabled={l.enabled}");
            }

            sb.AppendLine("\n## pitch material");
            // Passing true also finds a pitch on an inactive object. With no pitch or no material,
            // the section stays empty.
            var pitch = s.GetComponentInChildren<DynamicPitch>(true);
            var pm = pitch != null ? pitch.PitchMaterial : null;
            if (pm != null)
                sb.AppendLine($"shader={pm.shader.name} props: {Props(pm)} keywords: {string.Join(",", pm.shaderKeywords)}");

            sb.AppendLine("\n## pitch surrounds (dugouts, boards)");
            // Find with a plain name matches only a direct child.
            var ps = s.transform.Find("PitchSurrounds[Holder]");
            // The cap of 3 prints four levels: depths 0 through 3.
            if (ps != null) Tree(sb, ps, 0, 3);

            sb.AppendLine("\n## stadium children");
            for (int i = 0; i < s.transform.childCount; i++)
            {
                var c = s.transform.GetChild(i);
                sb.AppendLine($"{c.name} ({c.childCount}) active={c.gameObject.activeSelf}");
            }

            sb.AppendLine("\n## scene roots");
            var scene = s.gameObject.scene;
            foreach (var go in scene.GetRootGameObjects())
                sb.AppendLine($"{go.name} ({go.transform.childCount}) active={go.activeSelf}");

            sb.AppendLine("\n## behaviour types (crowd / outside / player / face)");
            var types = new Dictionary<string, int>();
            foreach (var mb in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            {
                if (mb == null) continue;
                // The Il2Cpp runtime type is used, so the name tested is the object's real class
                // rather than the interop wrapper's.
                var fn = mb.GetIl2CppType().FullName;
                // Matches are case-insensitive substrings, so "Light" also catches a name like
                // "Highlight".
                if (fn.IndexOf("Crowd", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    fn.IndexOf("Outside", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    fn.IndexOf("Environment", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    fn.IndexOf("Player", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    fn.IndexOf("Face", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    fn.IndexOf("Head", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    fn.IndexOf("Portrait", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    fn.IndexOf("Light", StringComparison.OrdinalIgnoreCase) >= 0)
                    types[fn] = types.TryGetValue(fn, out var n) ? n + 1 : 1;
            }
            // Sorting by name keeps the report's order stable between dumps.
            foreach (var (k, v) in types.OrderBy(x => x.Key)) sb.AppendLine($"{k} x{v}");

            sb.AppendLine("\n## crowd-ish materials");
            var seen = new HashSet<string>();
            foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                foreach (var m in r.sharedMaterials)
                {
                    if (m == null || m.shader == null) continue;
                    var sn = m.shader.name;
                    if (sn.IndexOf("Crowd", StringComparison.OrdinalIgnoreCase) < 0 &&
                        m.name.IndexOf("Crowd", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // Each shader-and-material pair is listed only once, at the first renderer
                    // that uses it.
                    if (!seen.Add(sn + m.name)) continue;
                    sb.AppendLine($"{m.name} shader={sn} on {Path(r.transform)} props: {Props(m)}");
                }
            }

            sb.AppendLine("\n## head / face objects (first 40)");
            int headObjects = 0;
            foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
            {
                var nm = t.name;
                if (nm.IndexOf("Head", StringComparison.OrdinalIgnoreCase) < 0 &&
                    nm.IndexOf("Face", StringComparison.OrdinalIgnoreCase) < 0) continue;
                // headObjects counts every match but only the first 40 are printed. For example, 55 matches
                // give 40 paths and "total 55".
                if (headObjects++ < 40) sb.AppendLine(Path(t));
            }
            sb.AppendLine($"total {headObjects}");

            sb.AppendLine("\n## textures with face/portrait/photo in the name (first 40)");
            int faceTextures = 0;
            // FindObjectsOfTypeAll also returns loaded textures that are not in any scene.
            foreach (var tex in Resources.FindObjectsOfTypeAll<Texture2D>())
            {
                var nm = tex?.name ?? "";
                if (nm.IndexOf("face", StringComparison.OrdinalIgnoreCase) < 0 &&
                    nm.IndexOf("portrait", StringComparison.OrdinalIgnoreCase) < 0 &&
                    nm.IndexOf("photo", StringComparison.OrdinalIgnoreCase) < 0 &&
                    nm.IndexOf("headshot", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (faceTextures++ < 40) sb.AppendLine($"{nm} {tex.width}x{tex.height} readable={tex.isReadable}");
            }
            sb.AppendLine($"total {faceTextures}");
        }
        catch (Exception ex) { sb.AppendLine("ERROR " + ex); }

        try
        {
            // System.IO is spelled out because the class's own Path method hides System.IO.Path
            // here.
            var file = System.IO.Path.Combine(Plugin.DataDir, $"research_{s.StadiumID}.txt");
            // A file left by an earlier process for the same ID is overwritten.
            File.WriteAllText(file, sb.ToString());
            Plugin.Logger.LogInfo($"Research dump written: {file}");
        }
        catch (Exception ex) { Plugin.Logger.LogWarning("Research dump: " + ex.Message); }
    }

    private static void Tree(StringBuilder sb, Transform t, int depth, int max)
    {
        var r = t.GetComponent<Renderer>();
        // Null materials are skipped. A null shader leaves empty angle brackets after the material
        // name.
        string mats = r != null ? string.Join(",", r.sharedMaterials.Where(m => m != null).Select(m => m.name + "<" + m.shader?.name + ">")) : "";
        sb.AppendLine($"{new string(' ', depth * 2)}{t.name}{(mats.Length > 0 ? "  [" + mats + "]" : "")}");
        if (depth >= max) return;
        for (int i = 0; i < t.childCount; i++) Tree(sb, t.GetChild(i), depth + 1, max);
    }

    private static string Props(Material m)
    {
        var list = new List<string>();
        try
        {
            // Only property names are listed, capped at 80. If the shader throws, the names
            // collected so far are returned.
            for (int i = 0; i < m.shader.GetPropertyCount() && list.Count < 80; i++)
                list.Add(m.shader.GetPropertyName(i));
        }
        catch { }
        return string.Join(",", list);
    }

    private static string Path(Transform t)
    {
        var parts = new List<string>();
        // The loop climbs at most six levels and inserts each name at the front, so the output
        // reads from root toward the object. An object nine levels deep shows only its nearest six
        // names.
        for (int k = 0; t != null && k < 6; k++, t = t.parent) parts.Insert(0, t.name);
        return string.Join("/", parts);
    }
}
