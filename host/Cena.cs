/*
 * The host's "scene" command: the match scene's hierarchy with active flags, the crowd on each
 * stand, and every material value that differs from what the game made.
 */
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host;

/// <summary>
/// Text dump for the host's "scene" command, built from the current match's scene tree, the main
/// camera and the crowd per stand.
/// </summary>
public static class Cena
{
    /// <summary>
    /// Formats values for the dump: colours as #RRGGBBAA hex, floats with at most three decimals in
    /// invariant culture, textures by name and size, Vector4 with two decimals.
    /// </summary>
    private static string V(object? v) => v switch
    {
        null => "null",
        Color c => "#" + ColorUtility.ToHtmlStringRGBA(c),
        float f => f.ToString("0.###", CultureInfo.InvariantCulture),
        Texture t => $"tex '{t.name}' {t.width}x{t.height}",
        Vector4 x => x.ToString("F2"),
        _ => v.ToString() ?? "",
    };

    /// <summary>
    /// With no current match, only "(sem partida)" is returned. Otherwise the result is the tree,
    /// then one camera line, then one crowd line.
    /// </summary>
    public static string Descrever()
    {
        var sb = new StringBuilder();
        var p = global::Jogo.Partida.Atual;
        if (p == null) { sb.AppendLine("(sem partida)"); return sb.ToString(); }
        // Each root starts at level 0; No walks its children depth-first.
        foreach (var raiz in p.Cena.GetRootGameObjects()) No(sb, raiz.transform, 0);
        var camera = Camera.main;
        sb.AppendLine($"camera: {(camera != null ? $"{camera.name} pos={camera.transform.position} fov={camera.fieldOfView:0.#} far={camera.farClipPlane:0}" : "nenhuma")}");
        var t = p.Torcida;
        // Each stand appears as name=people/capacity, after the total.
        if (t != null) sb.AppendLine($"torcida: {t.Pessoas} pessoa(s) " + string.Join(" ", t.Tribunas.Select(s => $"{s.Root?.name}={s.Pessoas}/{s.m_capacity}")));
        return sb.ToString();
    }

    /// <summary>
    /// One line per object, indented two spaces per level, with "+" when the object itself is
    /// active and "-" when not, then its children.
    /// </summary>
    private static void No(StringBuilder sb, Transform t, int nivel)
    {
        var go = t.gameObject;
        var extra = new List<string>();
        var r = go.GetComponent<Renderer>();
        if (r != null)
        {
            if (!r.enabled) extra.Add("renderer=off");
            if (r.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.On) extra.Add($"sombra={r.shadowCastingMode}");
            foreach (var m in r.sharedMaterials)
            {
                if (m == null) continue;
                var orig = m.ValoresOriginais;
                // A value counts as changed when there is no original record, its key is missing
                // from it, or Equals says the values differ.
                var mud = m.ValoresAtuais.Where(kv => orig == null || !orig.TryGetValue(kv.Key, out var o) || !Equals(o, kv.Value)).Select(kv => $"{kv.Key}={V(kv.Value)}").ToList();
                // A material without original values is marked "(novo)" and listed even with no
                // changed values.
                if (mud.Count > 0 || orig == null) extra.Add($"mat '{m.name}'{(orig == null ? " (novo)" : "")} {string.Join(" ", mud)}");
            }
            if (r.BlocoAtual is { Count: > 0 } b) extra.Add("bloco " + string.Join(" ", b.Select(kv => $"{kv.Key}={V(kv.Value)}")));
        }
        var l = go.GetComponent<Light>();
        if (l != null) extra.Add($"luz {l.type} {l.intensity:0.##} {(l.useColorTemperature ? l.colorTemperature + "K" : V(l.color))}");
        sb.Append(' ', nivel * 2).Append(go.activeSelf ? "+ " : "- ").Append(go.name);
        // A zero local position is left out to keep lines short.
        if (t.localPosition != Vector3.zero) sb.Append(' ').Append(t.localPosition.ToString("F1"));
        if (extra.Count > 0) sb.Append("  [").Append(string.Join("; ", extra)).Append(']');
        sb.AppendLine();
        foreach (Transform f in t) No(sb, f, nivel + 1);
    }
}
