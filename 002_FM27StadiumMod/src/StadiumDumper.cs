/*
 * Writes a text report of the stadium scene to a new file under the plugin data folder and logs
 * the path. DumpAll drives everything: it lists the instances of four stadium component types with
 * their properties, then walks the object tree down from each root, and finally prints every
 * material the walk found. One StringBuilder collects all the output. A dictionary of materials is
 * filled during the tree walk and read only after it ends. Plugin.MaxDepth caps how deep the walk
 * goes.
 */
using System.Text;
using BepInEx.Logging;
using FM.Graphics.StadiumBuilder;
using FM.Match.Stadium;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace FM27StadiumMod;

/// <summary>
/// Diagnostic dump tool for stadium natives. Captures the full hierarchy:
/// component layout, transforms, materials and shader properties (colors,
/// floats, textures, vectors).
///
/// Dumps are written to the plugin data folder under dumps\. No state is
/// changed: this is read-only.
/// </summary>
internal static class StadiumDumper
{
    /// <summary>
    /// Typed wrapper, so callers get back a plain T[] that they can index, count and loop over.
    /// </summary>
    private static T[] FindObjectsByType<T>(FindObjectsSortMode m) where T : Object
        => (T[])Object.FindObjectsByType<T>(m);

    /// <summary>
    /// Full dump. Lists the instances of the stadium component types first,
    /// then dumps the live hierarchy and every material it uses.
    /// </summary>
    public static void DumpAll(string reason)
    {
        var sb = new StringBuilder();
        // Keyed by instance ID, so a material shared by many renderers is stored and printed only
        // once.
        var mats = new Dictionary<int, Material>();

        sb.AppendLine($"# FM27StadiumMod hierarchy dump ({reason}) {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"# Unity {Application.unityVersion}, game {Application.version}");

        // The component listings come before the hierarchy, and a failed lookup for one type does
        // not stop the others.
        DumpComponents<StadiumAPI>(sb, "StadiumAPI");
        DumpComponents<StadiumBuilder>(sb, "StadiumBuilder");
        DumpComponents<Stadium>(sb, "Stadium");
        DumpComponents<DynamicPitch>(sb, "DynamicPitch");

        // Roots: walk up from every Stadium instance to its root; if none
        // exist, fall back to the active scene's roots so a hierarchy dump is
        // still useful (e.g. to find what exists at all).
        var stadiums = FindObjectsByType<Stadium>(FindObjectsSortMode.None);
        var roots = new List<Transform>();
        foreach (var s in stadiums)
        {
            var t = s.transform;
            while (t.parent != null) t = t.parent;
            // Several Stadium objects under the same top-level parent give a single root entry.
            // For example, two stadiums under "Arena" produce one "Arena" section.
            if (!roots.Contains(t)) roots.Add(t);
        }
        // No Stadium instance was found, so every root of the active scene is walked instead.
        if (roots.Count == 0)
        {
            var scene = SceneManager.GetActiveScene();
            foreach (var go in scene.GetRootGameObjects()) roots.Add(go.transform);
        }

        foreach (var root in roots)
        {
            sb.AppendLine();
            sb.AppendLine($"## Hierarchy root: {root.name} (scene '{root.gameObject.scene.name}')");
            // The walk starts at depth 0 and adds each renderer's materials into mats as it goes.
            DumpTransform(sb, root, 0, mats);
        }

        sb.AppendLine();
        sb.AppendLine($"## Materials ({mats.Count} unique instances)");
        // Sorting by name groups related materials together; two instances with the same name both
        // appear, told apart by their #id suffix.
        foreach (var m in mats.Values.OrderBy(m => m.name))
            DumpMaterial(sb, m);

        var dir = Path.Combine(Plugin.DataDir, "dumps");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, $"stadium_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
        File.WriteAllText(path, sb.ToString());
        Plugin.Logger.LogInfo($"Stadium dump written: {path} ({mats.Count} materials)");
    }

    /// <summary>Dump every instance of a component type with its public properties.</summary>
    private static void DumpComponents<T>(StringBuilder sb, string label) where T : Component
    {
        T[] comps;
        // The lookup is wrapped so that a failure writes one header line with the message and
        // returns, letting DumpAll carry on.
        try { comps = FindObjectsByType<T>(FindObjectsSortMode.None); }
        catch (Exception ex) { sb.AppendLine($"## {label}: lookup failed: {ex.Message}"); return; }

        sb.AppendLine();
        sb.AppendLine($"## {label}: {comps.Length} instance(s)");
        foreach (var c in comps)
        {
            // The full slash-separated path from the scene root shows where each instance sits.
            sb.AppendLine($"- on '{HierPath(c.transform)}'");
            DumpProperties(sb, c, "    ");
        }
    }

    /// <summary>
    /// Public instance properties with readable scalar-ish values (skips
    /// delegates/actions and anything that throws). Covers every Stadium/
    /// DynamicPitch property as-is; for materials and renderers the richer
    /// DumpMaterial/DumpTransform paths below apply instead.
    /// </summary>
    private static void DumpProperties(StringBuilder sb, object obj, string indent)
    {
        // DeclaredOnly keeps only properties declared on the object's own runtime type, so
        // inherited ones such as name or transform are left out. The results are sorted by name.
        var props = obj.GetType()
            .GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly)
            .OrderBy(p => p.Name);
        foreach (var p in props)
        {
            // Indexers are skipped because GetValue with no index arguments cannot read them.
            if (!p.CanRead || p.GetIndexParameters().Length > 0) continue;
            var pt = p.PropertyType;
            // The name check also drops Action- and Func-named types that the Delegate
            // assignability test would miss.
            if (typeof(Delegate).IsAssignableFrom(pt) || pt.Name.StartsWith("Action") || pt.Name.StartsWith("Func")) continue;
            string val;
            try
            {
                var v = p.GetValue(obj);
                // Unity objects are checked before the general Il2Cpp case. Unity's overloaded ==
                // reports a destroyed object as null even though the reference is not null. A live
                // value prints as, for example, Material:'Pitch'.
                if (v == null) val = "null";
                else if (v is Object o) val = o == null ? "null(destroyed)" : $"{o.GetIl2CppType().Name}:'{o.name}'";
                else if (v is Il2CppSystem.Object i) val = $"{i.GetIl2CppType().FullName}: {SafeToString(i)}";
                else val = v.ToString()!;
            }
            catch (Exception ex) { val = $"<err {ex.GetBaseException().GetType().Name}>"; }
            // Long values are cut to their first 300 characters plus "...", so a 500-character
            // value becomes 303 characters.
            if (val.Length > 300) val = val[..300] + "...";
            sb.AppendLine($"{indent}{p.Name} ({pt.Name}) = {val}");
        }
    }

    /// <summary>ToString() with a fallback; Il2Cpp wrappers can throw when the managed type won't resolve.</summary>
    private static string SafeToString(Il2CppSystem.Object o)
    {
        // Any exception gives "?", so one bad value never breaks the property line.
        try { return o.ToString()!; }
        catch { return "?"; }
    }

    /// <summary>
    /// Hierarchy line per transform: name, active flag, local pos, components
    /// (skipped: the always-present Transform), renderer materials.
    /// </summary>
    private static void DumpTransform(StringBuilder sb, Transform t, int depth, Dictionary<int, Material> mats)
    {
        var go = t.gameObject;
        // Two spaces per level, so depth 3 gives six spaces.
        var indent = new string(' ', depth * 2);

        var comps = go.GetComponents<Component>();
        var names = new List<string>();
        foreach (var c in comps)
        {
            // A null entry is shown as <missing> rather than dropped, so the gap stays visible in
            // the list.
            if (c == null) { names.Add("<missing>"); continue; }
            var tn = c.GetIl2CppType().FullName;
            if (tn == "UnityEngine.Transform") continue; // every transform has one
            names.Add(tn);
        }

        sb.Append(indent).Append("- ").Append(go.name);
        if (!go.activeSelf) sb.Append(" (inactive)");
        if (names.Count > 0) sb.Append(" [").Append(string.Join(", ", names)).Append(']');

        var pos = t.localPosition;
        // The 0.## format keeps up to two decimals: 12.3456 prints as 12.35 and 3 prints as 3.
        sb.Append($" pos=({pos.x:0.##},{pos.y:0.##},{pos.z:0.##})");

        var renderer = go.GetComponent<Renderer>();
        if (renderer != null)
        {
            // sharedMaterials reads the assigned assets without creating per-renderer copies,
            // which reading materials would do.
            var matsArr = renderer.sharedMaterials;
            var matNames = new List<string>();
            for (int i = 0; i < matsArr.Length; i++)
            {
                var m = matsArr[i];
                if (m == null) { matNames.Add("null"); continue; }
                // Assigning through the indexer makes a repeated ID overwrite the same entry
                // instead of throwing.
                mats[m.GetInstanceID()] = m;
                // The name#id tag matches the line for this material in the Materials section.
                matNames.Add($"{m.name}#{m.GetInstanceID()}");
            }
            sb.Append(" mats=[").Append(string.Join(", ", matNames)).Append(']');
        }

        sb.AppendLine();

        // A node at the limit is still printed, but its children are only counted. With MaxDepth
        // 2, nodes at depth 2 appear and their children show as "... N children".
        if (depth >= Plugin.MaxDepth.Value)
        {
            if (t.childCount > 0) sb.Append(indent).AppendLine($"  ... {t.childCount} children (max depth)");
            return;
        }
        for (int i = 0; i < t.childCount; i++)
            DumpTransform(sb, t.GetChild(i), depth + 1, mats);
    }

    /// <summary>Shader keywords + every shader property's current value.</summary>
    private static void DumpMaterial(StringBuilder sb, Material m)
    {
        var shader = m.shader;
        // Keywords are joined with spaces. A missing shader is printed as null, and the method
        // then returns because there are no properties to read.
        sb.AppendLine($"- {m.name}#{m.GetInstanceID()} shader='{(shader != null ? shader.name : "null")}' keywords=[{string.Join(" ", m.shaderKeywords)}]");
        if (shader == null) return;

        int n = shader.GetPropertyCount();
        for (int i = 0; i < n; i++)
        {
            var pname = shader.GetPropertyName(i);
            var ptype = shader.GetPropertyType(i);
            // Each property has its own try with an empty catch, so one failing read only drops
            // that line and the rest are still printed.
            try
            {
                switch (ptype)
                {
                    case UnityEngine.Rendering.ShaderPropertyType.Color:
                        var c = m.GetColor(pname);
                        sb.AppendLine($"    {pname} color=({c.r:0.###},{c.g:0.###},{c.b:0.###},{c.a:0.###})");
                        break;
                    case UnityEngine.Rendering.ShaderPropertyType.Texture:
                        var tex = m.GetTexture(pname);
                        // A texture slot with nothing assigned prints no line at all.
                        if (tex != null) sb.AppendLine($"    {pname} tex='{tex.name}' {tex.width}x{tex.height}");
                        break;
                    case UnityEngine.Rendering.ShaderPropertyType.Float:
                    // Range properties are stored as floats, so both types are read with GetFloat.
                    case UnityEngine.Rendering.ShaderPropertyType.Range:
                        sb.AppendLine($"    {pname} = {m.GetFloat(pname):0.###}");
                        break;
                    case UnityEngine.Rendering.ShaderPropertyType.Vector:
                        sb.AppendLine($"    {pname} vec={m.GetVector(pname)}");
                        break;
                }
            }
            catch { }
        }
    }

    private static string HierPath(Transform t)
    {
        var parts = new List<string>();
        // The path is collected from leaf to root and then reversed, giving for example
        // Arena/Stands/Seat.
        while (t != null) { parts.Add(t.name); t = t.parent; }
        parts.Reverse();
        return string.Join("/", parts);
    }
}
